/*
 * Holds one SHA-256 value as a 64-digit hexadecimal constant.
 */
namespace RalriLorTecnico
{
    public static class Pacote
    {
        public const string Sha256 = "e7100404f263129c8e49960e210768b479f4fde725a3f1fcbcbbfd89ecd38f68";
    }
}
