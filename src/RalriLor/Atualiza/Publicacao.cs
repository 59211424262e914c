/*
 * Public constants for the product that receives updates: its name, the executable file name, and
 * an RSA public key in .NET XML key format, which holds only the modulus and exponent.
 */
namespace RalriLor.Atualiza
{
    // Os dados públicos do produto que recebe atualização.
    public static class Publicacao
    {
        public const string Produto = "desk-atende";
        public const string Programa = "CYLARIA-Desk-Atende.exe";
        public static readonly string ChavePublica = "<RSAKeyValue><Modulus>tt4hdJz7qSPqCfu4NLAAnGjTCWhn2NZvOjgCkjoB2rIAikvsg64ihKdVIHIDPejzOtptR0pZd9G7fo0Uc/toD6LMjIb8BQXrnhqBKGxSpIZWVg4cmS7e85g/nW5BdVumGqyBXJ6aNcpq2cPScm4qnqepyZZYe4tsLH64ta1eZEJWE1uhCfDZSGXG1vf169U44n/qj82L8d3TOXggNURXW8YFGZxcFX65WlXZRmhEkA168MRkpfOMVXtAjoZK7KZ3qCuMaEKl7vUEj9DGNhdJvfV4Yng1qapIHrii+Coacp4y1Ap6q58v6rM4xwEnwYCp53OXH0et0biSXA35SkFqc8pczBhRnwlBPEZ/1BkcPbUMxLLDA7QB+uq/l80thkPc6KuHYBEodInLv2OO+94ubNyKoPEAUCnVBMuMR8TYEi7cl+tgTxvsf4Clkr1EFUoQ1pGKy/0+Vnax0X3tB7NmaRW1LSLgFRgj/BC45ts6jBntzgYPtjK42t+5lm0d/pB9</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
