/*
 * Stand-in for CYLARIA-Desk-Atende.exe, the program that receives updates and that the launcher
 * opens; it is not part of this project. Like the real program once it is up, it confirms its start
 * to the launcher through the update library, and then it ends.
 */
namespace RalriLor.Atualiza
{
    static class DeskAtende
    {
        static void Main()
        {
            Ligador.Confirmar();
        }
    }
}
