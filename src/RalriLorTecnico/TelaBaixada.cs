/*
 * Holds a version string and a folder path, both defaulting to empty.
 */
namespace RalriLorTecnico
{
    public sealed class TelaBaixada
    {
        public string Versao = "";
        public string Pasta = "";
    }
}
