/*
 * Keeps signed program versions in an update folder and decides which one to launch. A package is
 * a folder whose manifesto.txt is RSA-signed in manifesto.sig and lists each file's size and
 * SHA-256. Pacote verifies a package, Instalacao copies it under versoes and records the chosen
 * versions in estado.txt through Estado, and Ligador launches a pending version on trial, waiting
 * for it to call Confirmar before a deadline. Every state change runs under the lock from
 * Instalacao.Travar: load with Carregar, save with Estado.Gravar, then prune with Limpar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;

namespace RalriLor.Atualiza
{
    // ---------------------------------------------------------------------
    // Versões: três números, como 2.0.5. Nunca 014 nem 1.2.beta.
    // ---------------------------------------------------------------------
    public static class Versoes
    {
        /// <summary>
        /// Each of the three parts is 0 or one to five digits with no leading zero, so a part is at
        /// most 99999 and fits an int. "2.0.5" passes; "014", "1.2" and "1.2.beta" fail. Only
        /// digits and dots get through, so a valid version can be used directly as a folder name.
        /// </summary>
        public static bool Valida(string v)
        {
            return v != null && Regex.IsMatch(v, @"\A(0|[1-9][0-9]{0,4})(\.(0|[1-9][0-9]{0,4})){2}\z");
        }

        /// <summary>
        /// Compares part by part as numbers, so "1.10.0" sorts after "1.2.0". new Version throws on
        /// a malformed string, so both arguments must already have passed Valida.
        /// </summary>
        public static int Comparar(string a, string b)
        {
            return new Version(a).CompareTo(new Version(b));
        }
    }

    // ---------------------------------------------------------------------
    // Linha de comando.
    // ---------------------------------------------------------------------
    public static class Comando
    {
        /// <summary>
        /// Joins arguments into one command line using the usual Windows quoting rules, so the
        /// started program splits it back into the same list. A non-empty argument with no space,
        /// tab or quote is written bare.
        /// </summary>
        public static string Linha(IEnumerable<string> argumentos)
        {
            StringBuilder s = new StringBuilder();
            foreach (string a in argumentos)
            {
                if (s.Length > 0) s.Append(' ');
                // An empty argument falls through to the quoted branch and becomes "" so it is not
                // lost.
                if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0)
                {
                    s.Append(a);
                    continue;
                }

                s.Append('"');
                // Backslashes are counted rather than written, because their meaning depends on
                // what follows them. Before a quote each one is doubled and one more escapes the
                // quote; elsewhere they stay as they are. Example: a\"b becomes "a\\\"b".
                int barras = 0;
                foreach (char c in a)
                {
                    if (c == '\\')
                    {
                        barras++;
                        continue;
                    }
                    if (c == '"')
                        s.Append('\\', barras * 2 + 1);
                    else
                        s.Append('\\', barras);
                    s.Append(c);
                    barras = 0;
                }
                // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\
                // becomes "C:\dir\\".
                s.Append('\\', barras * 2);
                s.Append('"');
            }
            return s.ToString();
        }
    }

    // ---------------------------------------------------------------------
    // Pacote.
    //
    // manifesto.txt              o que ele contém
    // manifesto.sig              a assinatura do manifesto
    // ---------------------------------------------------------------------
    public sealed class Recusado : Exception
    {
        /// <summary>
        /// Used for every refusal in this code; ProgramaLigador shows its message to the user as
        /// is.
        /// </summary>
        public Recusado(string mensagem) : base(mensagem) { }
    }

    public sealed class Arquivo
    {
        public string Nome;
        public long Tamanho;
        public string Sha256;
    }

    /// <summary>
    /// Gravar and Ler share one line format: header, produto, versao, then one "arquivo:
    /// &lt;hash&gt; &lt;size&gt; &lt;name&gt;" line per file, each line ending in \n.
    /// </summary>
    public sealed class Manifesto
    {
        public string Produto = "";
        public string Versao = "";
        public List<Arquivo> Arquivos = new List<Arquivo>();

        public const string Cabecalho = "VSATUALIZA 1";

        // Só o que o instalador grava numa máquina é aceito.
        static readonly string[] Tipos = { ".exe", ".dll", ".ps1", ".vbs", ".ico", ".png", ".config" };

        /// <summary>
        /// Ler counts lines against this, so a manifest lists between 1 and 100 files.
        /// </summary>
        public const int MaximoArquivos = 100;
        /// <summary>
        /// Upper bound for each listed size. Instalacao.Copiar also applies it to every file it
        /// copies from a package.
        /// </summary>
        public const long MaximoTamanho = 209715200; // 200 MB

        /// <summary>
        /// A lowercase letter, then 1 to 30 lowercase letters, digits or hyphens, so 2 to 31
        /// characters in all.
        /// </summary>
        public static bool ProdutoValido(string p)
        {
            return p != null && Regex.IsMatch(p, @"\A[a-z][a-z0-9-]{1,30}\z");
        }

        /// <summary>
        /// Accepts only a plain file name that stays inside the package folder: no separators or
        /// colons, at most 100 characters, starting with a letter or digit. "app.exe" passes;
        /// "a..dll", "x.dll." and "COM1.dll" fail. "notes.txt" fails on its extension, which also
        /// keeps listed names from colliding with manifesto.txt and manifesto.sig.
        /// </summary>
        public static bool NomeValido(string n)
        {
            if (n == null || !Regex.IsMatch(n, @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,99}\z")) return false;
            if (n.Contains("..") || n.EndsWith(".")) return false;
            if (Regex.IsMatch(n, @"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\.|\z)", RegexOptions.IgnoreCase)) return false;
            return Array.IndexOf(Tipos, Path.GetExtension(n).ToLowerInvariant()) >= 0;
        }

        /// <summary>
        /// Writes the fields without checking them, so its output passes Ler only if they are valid
        /// and the list holds 1 to 100 files.
        /// </summary>
        public byte[] Gravar()
        {
            StringBuilder s = new StringBuilder();
            s.Append(Cabecalho + "\n");
            s.Append("produto: " + Produto + "\n");
            s.Append("versao: " + Versao + "\n");
            foreach (Arquivo a in Arquivos)
                s.Append("arquivo: " + a.Sha256 + " " + a.Tamanho.ToString(CultureInfo.InvariantCulture) + " " + a.Nome + "\n");
            return Encoding.ASCII.GetBytes(s.ToString());
        }

        /// <summary>
        /// Parses strictly and raises Recusado through Ruim on any deviation. Lines are split on \n
        /// only, so a CRLF file fails the header comparison. The text must end in \n, which leaves
        /// a final empty element.
        /// </summary>
        public static Manifesto Ler(byte[] dados)
        {
            string[] linhas = Encoding.ASCII.GetString(dados).Split('\n');
            // Five elements is the minimum: header, produto, versao, one file and the empty tail.
            // 104 elements means 100 files.
            if (linhas.Length < 5 || linhas.Length > MaximoArquivos + 4 || linhas[0] != Cabecalho || linhas[linhas.Length - 1] != "")
                throw Ruim();

            Manifesto m = new Manifesto();
            m.Produto = Campo(linhas[1], "produto: ");
            m.Versao = Campo(linhas[2], "versao: ");
            if (!ProdutoValido(m.Produto) || !Versoes.Valida(m.Versao)) throw Ruim();

            // Duplicate names are rejected ignoring case, since Windows file names are
            // case-insensitive and two entries would describe the same file.
            Dictionary<string, bool> nomes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            for (int i = 3; i < linhas.Length - 1; i++)
            {
                // The hash must be exactly 64 lowercase hex digits, the form Pacote.Sha256
                // produces, so Conferir can compare with ==. Twelve digits keep the size within
                // long before MaximoTamanho is checked.
                Match match = Regex.Match(linhas[i], @"\Aarquivo: ([0-9a-f]{64}) ([0-9]{1,12}) ([^ ]+)\z");
                if (!match.Success || !NomeValido(match.Groups[3].Value) || nomes.ContainsKey(match.Groups[3].Value)) throw Ruim();
                Arquivo a = new Arquivo();
                a.Sha256 = match.Groups[1].Value;
                a.Tamanho = long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                a.Nome = match.Groups[3].Value;
                if (a.Tamanho > MaximoTamanho) throw Ruim();
                nomes[a.Nome] = true;
                m.Arquivos.Add(a);
            }
            return m;
        }

        /// <summary>
        /// Returns the rest of the line after the prefix; the caller validates the value itself.
        /// </summary>
        static string Campo(string linha, string nome)
        {
            if (!linha.StartsWith(nome, StringComparison.Ordinal)) throw Ruim();
            return linha.Substring(nome.Length);
        }

        static Recusado Ruim() { return new Recusado("A lista de arquivos do pacote é inválida."); }
    }

    public static class Pacote
    {
        public const string ArqManifesto = "manifesto.txt";
        public const string ArqAssinatura = "manifesto.sig";

        /// <summary>
        /// Caps used by LerPequeno, so an oversized file is refused before it is read whole into
        /// memory.
        /// </summary>
        const int MaximoManifesto = 65536;
        const int MaximoAssinatura = 1024;

        /// <summary>
        /// Loads the public key from XML into a provider that does not persist the key. A malformed
        /// key disposes the provider and becomes Recusado, so callers handle only one exception
        /// type. The caller owns the returned provider and must dispose it.
        /// </summary>
        public static RSACryptoServiceProvider Rsa(string chaveXml)
        {
            CspParameters cp = new CspParameters(24);
            RSACryptoServiceProvider r = new RSACryptoServiceProvider(cp);
            r.PersistKeyInCsp = false;
            try { r.FromXmlString(chaveXml); }
            catch (Exception) { r.Dispose(); throw new Recusado("Chave de assinatura inválida."); }
            return r;
        }

        /// <summary>
        /// Checks existence and size before reading, so a missing or oversized file is refused with
        /// a readable message.
        /// </summary>
        static byte[] LerPequeno(string arquivo, int maximo)
        {
            FileInfo info = new FileInfo(arquivo);
            if (!info.Exists) throw new Recusado("Pacote incompleto: falta " + info.Name + ".");
            if (info.Length > maximo) throw new Recusado("Pacote inválido: " + info.Name + " grande demais.");
            return File.ReadAllBytes(arquivo);
        }

        // SHA-256 em hex minúsculo.
        public static string Sha256(string arquivo)
        {
            // Streams the file through the hash instead of loading it; FileShare.Read lets other
            // readers keep the file open meanwhile.
            using (FileStream f = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        // Assinatura e texto do manifesto. Os arquivos da pasta não entram:
        // quem chama confere os que precisar de novo, na hora de usar.
        public static Manifesto LerAssinado(string pasta, string chavePublica, string produto)
        {
            // The signature is checked over the exact bytes before Manifesto.Ler parses them, so
            // the parser only ever sees signed text. The product must then match, so a package
            // signed for another product is refused. Read and crypto errors become Recusado; a
            // Recusado from Rsa or Ler passes through unchanged.
            try
            {
                byte[] texto = LerPequeno(Path.Combine(pasta, ArqManifesto), MaximoManifesto);
                byte[] sig = LerPequeno(Path.Combine(pasta, ArqAssinatura), MaximoAssinatura);

                bool ok;
                using (RSACryptoServiceProvider rsa = Rsa(chavePublica))
                    ok = rsa.VerifyData(texto, CryptoConfig.MapNameToOID("SHA256"), sig);
                if (!ok) throw new Recusado("A assinatura não confere: este pacote não foi liberado por nós.");

                Manifesto m = Manifesto.Ler(texto);
                if (m.Produto != produto) throw new Recusado("Este pacote é de outro programa.");
                return m;
            }
            catch (IOException) { throw new Recusado("Não consegui ler o pacote."); }
            catch (UnauthorizedAccessException) { throw new Recusado("Sem permissão para ler o pacote."); }
            catch (System.Security.Cryptography.CryptographicException) { throw new Recusado("Não consegui conferir a assinatura."); }
        }

        // Assinatura mais integridade dos arquivos. Usar quando a pasta acaba
        // de ser copiada. Devolve o manifesto.
        public static Manifesto Conferir(string pasta, string chavePublica, string produto)
        {
            Manifesto m = LerAssinado(pasta, chavePublica, produto);
            try
            {
                foreach (Arquivo a in m.Arquivos)
                {
                    FileInfo f = new FileInfo(Path.Combine(pasta, a.Nome));
                    if (!f.Exists) throw new Recusado("Pacote incompleto: falta " + a.Nome + ".");
                    // Each listed file must exist with the exact length and hash. The length test
                    // runs first, so a file of the wrong size is refused without being hashed.
                    if (f.Length != a.Tamanho || Sha256(f.FullName) != a.Sha256)
                        throw new Recusado("O arquivo " + a.Nome + " está diferente do que foi assinado.");
                }
            }
            catch (IOException) { throw new Recusado("Não consegui ler o pacote."); }
            catch (UnauthorizedAccessException) { throw new Recusado("Sem permissão para ler o pacote."); }
            return m;
        }
    }

    // ---------------------------------------------------------------------
    // Estado: estado.txt. A cópia estado.ant guarda a anterior de cada
    // gravação e é lida quando o texto principal chegou pela metade.
    // ---------------------------------------------------------------------
    public sealed class Estado
    {
        public const string Arq = "estado.txt";
        public const string Copia = "estado.ant";

        /// <summary>
        /// Atual is the version launched normally, Anterior the one to return to, and Nova a
        /// received version not yet confirmed. Tentativas counts trial launches of Nova so far, and
        /// Recusadas holds versions never to be accepted again. An empty string means none.
        /// </summary>
        public string Atual = "";
        public string Anterior = "";
        public string Nova = "";
        public int Tentativas;
        public List<string> Recusadas = new List<string>();

        /// <summary>
        /// Writes the whole state to estado.txt.novo first and then swaps it in, so a failure while
        /// writing leaves the previous file in place. The format (header, four key=value lines, one
        /// recusada line each, then fim) is exactly what Interpretar accepts.
        /// </summary>
        public void Gravar(string pasta)
        {
            StringBuilder txt = new StringBuilder("VSESTADO 1\n");
            txt.Append("atual=" + Atual + "\n");
            txt.Append("anterior=" + Anterior + "\n");
            txt.Append("nova=" + Nova + "\n");
            txt.Append("tentativas=" + Tentativas.ToString(CultureInfo.InvariantCulture) + "\n");
            foreach (string r in Recusadas) txt.Append("recusada=" + r + "\n");
            txt.Append("fim\n");

            string arq = Path.Combine(pasta, Arq);
            string temp = arq + ".novo";
            for (int i = 1; ; i++)
            {
                try
                {
                    File.WriteAllText(temp, txt.ToString(), Encoding.ASCII);
                    // There are three cases. With no file yet, the new one is moved in. A readable
                    // file is swapped by File.Replace and kept as estado.ant. An unreadable file
                    // is deleted instead, so a broken estado.txt never overwrites the good backup
                    // in estado.ant.
                    if (!File.Exists(arq)) File.Move(temp, arq);
                    else if (Interpretar(arq) != null) File.Replace(temp, arq, Path.Combine(pasta, Copia));
                    else { File.Delete(arq); File.Move(temp, arq); }
                    break;
                }
                catch (IOException)
                {
                    // Sharing and permission errors are retried for up to 10 attempts with 200 ms
                    // pauses, about 1.8 s of waiting, before giving up with Recusado.
                    if (i >= 10) throw new Recusado("Não consegui anotar o estado da atualização.");
                    Thread.Sleep(200);
                }
                catch (UnauthorizedAccessException)
                {
                    if (i >= 10) throw new Recusado("Sem permissão para anotar o estado da atualização.");
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing for a missing, oversized, unreadable or malformed file,
        /// which lets Ler fall back to the backup.
        /// </summary>
        static Estado Interpretar(string arquivo)
        {
            string[] linhas;
            try
            {
                if (!File.Exists(arquivo) || new FileInfo(arquivo).Length > 65536) return null;
                linhas = File.ReadAllText(arquivo, Encoding.ASCII).Split('\n');
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }

            // Seven elements is the minimum: header, atual, anterior, nova, tentativas, fim, and
            // the empty element after the final \n. Each recusada line adds one.
            if (linhas.Length < 7 || linhas[0] != "VSESTADO 1" || linhas[linhas.Length - 2] != "fim" || linhas[linhas.Length - 1] != "")
                return null;

            Estado e = new Estado();
            // Keys may come in any order. A repeated key keeps its last value, and a missing key
            // keeps its default.
            for (int i = 1; i < linhas.Length - 2; i++)
            {
                int sep = linhas[i].IndexOf('=');
                if (sep < 0) return null;
                string nome = linhas[i].Substring(0, sep);
                string valor = linhas[i].Substring(sep + 1);

                if (nome == "tentativas")
                {
                    // NumberStyles.None admits digits only, so a sign, a space or a value beyond
                    // int's range makes the whole file invalid.
                    if (!int.TryParse(valor, NumberStyles.None, CultureInfo.InvariantCulture, out e.Tentativas)) return null;
                    continue;
                }
                // Every other value must be empty or a valid version, and any unknown key
                // invalidates the file.
                if (valor != "" && !Versoes.Valida(valor)) return null;
                if (nome == "atual") e.Atual = valor;
                else if (nome == "anterior") e.Anterior = valor;
                else if (nome == "nova") e.Nova = valor;
                else if (nome == "recusada" && valor != "") e.Recusadas.Add(valor);
                else return null;
            }
            return e;
        }

        // O principal com problema cai na cópia: é o que justifica ela.
        public static Estado Ler(string pasta)
        {
            // When neither file can be read, the result is an empty Estado, which Carregar then
            // fills by scanning versoes.
            return Interpretar(Path.Combine(pasta, Arq))
                ?? Interpretar(Path.Combine(pasta, Copia))
                ?? new Estado();
        }
    }

    // ---------------------------------------------------------------------
    // A pasta de atualizações: versoes\<versão>\ com os arquivos assinados,
    // estado.txt dizendo o que usar, confirma-<guid> para cada abertura.
    // ---------------------------------------------------------------------
    public sealed class Instalacao
    {
        public readonly string Pasta;
        public readonly string ChavePublica;
        public readonly string Produto;
        /// <summary>
        /// How long Travar keeps retrying before refusing.
        /// </summary>
        public TimeSpan EsperaTrava = TimeSpan.FromSeconds(90);

        public Instalacao(string pasta, string chavePublica, string produto)
        {
            Pasta = Path.GetFullPath(pasta);
            ChavePublica = chavePublica;
            Produto = produto;
        }

        /// <summary>
        /// Does no checking of its own. The versions passed here come from Estado, a signed
        /// manifest or Valida-filtered folder names, all of which have been validated.
        /// </summary>
        public string PastaDa(string versao) { return Path.Combine(Path.Combine(Pasta, "versoes"), versao); }

        // O ligador e o programa aberto usam a mesma pasta: duas gravações ao
        // mesmo tempo desfariam o estado.
        public IDisposable Travar()
        {
            // The lock is an exclusive open of .trava. The returned FileStream holds it until
            // disposed; another process trying to open it gets an IOException and retries every
            // 100 ms until EsperaTrava runs out. The file itself is left in place; only the open
            // handle matters.
            Directory.CreateDirectory(Pasta);
            Stopwatch espera = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    return new FileStream(Path.Combine(Pasta, ".trava"), FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (espera.Elapsed >= EsperaTrava)
                        throw new Recusado("Outra atualização está em andamento.");
                    Thread.Sleep(100);
                }
            }
        }

        // Pasta com assinatura válida, versão igual e arquivos iguais aos assinados.
        public bool Integra(string versao)
        {
            // Rejecting invalid names first keeps the path inside versoes. The manifest version
            // must equal the folder name, so a valid package stored under the wrong version folder
            // counts as not intact.
            if (!Versoes.Valida(versao)) return false;
            try { return Pacote.Conferir(PastaDa(versao), ChavePublica, Produto).Versao == versao; }
            catch (Recusado) { return false; }
        }

        // Sem versão atual no estado, adota a primeira versão íntegra e não
        // recusada em versoes\. Devolve o estado, ainda sem gravar.
        public Estado Carregar()
        {
            // When the state already names an Atual, it is returned as is, without checking that
            // folder. Otherwise candidates are sorted ascending and the oldest intact, unrefused
            // one is adopted. With folders 1.2.0, 1.10.0 and tmp, tmp is skipped and 1.2.0 is
            // tried before 1.10.0. Callers must save with Gravar to keep the change.
            Estado e = Estado.Ler(Pasta);
            if (e.Atual != "") return e;
            string versoes = Path.Combine(Pasta, "versoes");
            if (!Directory.Exists(versoes)) return e;
            List<string> candidatas = new List<string>();
            foreach (string p in Directory.GetDirectories(versoes))
            {
                string v = Path.GetFileName(p);
                if (Versoes.Valida(v) && !e.Recusadas.Contains(v)) candidatas.Add(v);
            }
            candidatas.Sort(Versoes.Comparar);
            foreach (string v in candidatas)
                if (Integra(v)) { e.Atual = v; break; }
            return e;
        }

        // Recebe o pacote assinado. Devolve a versão armazenada. O que fica
        // instalado sai da cópia conferida.
        public string Receber(string pacote)
        {
            using (IDisposable trava = Travar())
            {
                Estado e = Carregar();
                // The source is read here only to learn the version for PodeEntrar; nothing is
                // installed from it without verification.
                string versao = Pacote.LerAssinado(pacote, ChavePublica, Produto).Versao;
                PodeEntrar(e, versao);

                // Receiving the same pending version again does nothing when its folder is still
                // intact, so Tentativas is not reset.
                if (versao == e.Nova && Integra(versao)) return versao;

                string temp = Path.Combine(Pasta, "recebendo-" + Guid.NewGuid().ToString("N"));
                try
                {
                    Directory.CreateDirectory(temp);
                    // The manifest and signature are copied first and verified again inside temp,
                    // because the source may change after the first read. The file list then comes
                    // from that verified copy, and Conferir checks every copied file before
                    // anything moves into versoes.
                    Copiar(pacote, temp, Pacote.ArqManifesto);
                    Copiar(pacote, temp, Pacote.ArqAssinatura);
                    Manifesto m = Pacote.LerAssinado(temp, ChavePublica, Produto);
                    if (m.Versao != versao) throw new Recusado("O pacote mudou durante a cópia.");
                    foreach (Arquivo a in m.Arquivos) Copiar(pacote, temp, a.Nome);
                    Pacote.Conferir(temp, ChavePublica, Produto);

                    Directory.CreateDirectory(Path.Combine(Pasta, "versoes"));
                    string destino = PastaDa(versao);
                    // Any existing folder for this version is deleted first, because
                    // Directory.Move fails when the destination exists.
                    if (Directory.Exists(destino)) Directory.Delete(destino, true);
                    Directory.Move(temp, destino);
                }
                catch (IOException) { throw new Recusado("Não consegui copiar o pacote."); }
                catch (UnauthorizedAccessException) { throw new Recusado("Sem permissão para instalar o pacote."); }
                finally { Apagar(temp); }

                // With no current version, or when repairing the current one, the package becomes
                // Atual directly with no trial. Any other accepted version waits in Nova, with its
                // attempt count reset, for Ligador.Abrir to try it.
                if (e.Atual == "" || e.Atual == versao)
                    e.Atual = versao;
                else
                {
                    e.Nova = versao;
                    e.Tentativas = 0;
                }
                e.Gravar(Pasta);
                // Runs after saving, so a previously pending version displaced by this one, no
                // longer named in the state, has its folder deleted.
                Limpar(e);
                return versao;
            }
        }

        // Não recebe o que já falhou nem o que é igual ou mais antigo. A exceção
        // é repetir uma entrada interrompida: ela não volta a ser experimentada.
        void PodeEntrar(Estado e, string versao)
        {
            // Checks run in order and the first match decides. With Atual 2.0.5 and Nova 2.1.0: an
            // intact 2.0.5 and 2.0.4 are refused as not newer, and 2.0.9 is refused because 2.1.0
            // is waiting. 2.1.0 itself passes, and 2.2.0 passes and will replace 2.1.0.
            if (e.Recusadas.Contains(versao))
                throw new Recusado("A versão " + versao + " já falhou ou foi retirada nesta máquina; é preciso uma versão nova.");
            if (versao == e.Atual && !Integra(versao))
                return; // entrada interrompida: repor
            if (e.Atual != "" && Versoes.Comparar(versao, e.Atual) <= 0)
                throw new Recusado("A versão " + versao + " não é mais nova que a instalada (" + e.Atual + ").");
            if (e.Nova != "" && Versoes.Comparar(versao, e.Nova) < 0)
                throw new Recusado("Já há uma versão mais nova esperando (" + e.Nova + ").");
        }

        /// <summary>
        /// Every copied file is capped at MaximoTamanho, including the manifest and signature.
        /// File.Copy does not overwrite, so a name already present in the destination raises
        /// IOException, which Receber turns into Recusado.
        /// </summary>
        static void Copiar(string de, string para, string nome)
        {
            string origem = Path.Combine(de, nome);
            if (!File.Exists(origem)) throw new Recusado("Pacote incompleto: falta " + nome + ".");
            if (new FileInfo(origem).Length > Manifesto.MaximoTamanho)
                throw new Recusado("Arquivo grande demais: " + nome + ".");
            File.Copy(origem, Path.Combine(para, nome));
        }

        // Recusa a versão que estava sendo testada ou, sem ela, volta para a
        // anterior. Devolve se ainda há uma versão nesta máquina.
        public bool Voltar()
        {
            using (IDisposable trava = Travar())
            {
                Estado e = Carregar();
                if (e.Nova != "")
                {
                    // A atual continua e segue o trabalho sem interromper.
                    string recusada = e.Nova;
                    // Nova is cleared before Recusar so that the Limpar inside it deletes the
                    // refused folder.
                    e.Nova = "";
                    e.Tentativas = 0;
                    Recusar(e, recusada);
                    return true;
                }
                // Only one step back is possible, because Anterior is cleared once used. Returns
                // false without changing anything when nothing is pending and no intact Anterior
                // exists.
                if (e.Anterior == "" || !Integra(e.Anterior)) return false;
                string ruim = e.Atual;
                // Example: with Atual 2.1.0 and an intact Anterior 2.0.5, Atual becomes 2.0.5,
                // Anterior empties, and 2.1.0 is added to Recusadas and its folder deleted.
                e.Atual = e.Anterior;
                e.Anterior = "";
                Recusar(e, ruim);
                return true;
            }
        }

        // Marca, grava e limpa: versões que falham repetido guardam centenas
        // de megabytes em vez de uma.
        internal void Recusar(Estado e, string versao)
        {
            // Empty names and duplicates are not added. Saving comes before Limpar, so folders are
            // deleted only once the saved state no longer needs them.
            if (versao != "" && !e.Recusadas.Contains(versao)) e.Recusadas.Add(versao);
            e.Gravar(Pasta);
            Limpar(e);
        }

        internal void Limpar(Estado e)
        {
            // Deletes every version folder the state does not name, leftover recebendo- folders
            // and all confirma- files; folders whose names are not versions are kept. Errors are
            // swallowed, so a folder in use stays until a later call. Must run under the lock,
            // since a concurrent Receber's temp folder also matches recebendo-.
            string versoes = Path.Combine(Pasta, "versoes");
            if (Directory.Exists(versoes))
                foreach (string p in Directory.GetDirectories(versoes))
                {
                    string v = Path.GetFileName(p);
                    if (!Versoes.Valida(v)) continue;
                    if (v == e.Atual || v == e.Anterior || v == e.Nova) continue;
                    Apagar(p);
                }
            foreach (string p in Directory.GetDirectories(Pasta, "recebendo-*"))
                Apagar(p);
            foreach (string arq in Directory.GetFiles(Pasta, "confirma-*"))
                try { File.Delete(arq); } catch (Exception) { }
        }

        static void Apagar(string pasta)
        {
            try { if (Directory.Exists(pasta)) Directory.Delete(pasta, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    // ---------------------------------------------------------------------
    // Abertura do programa e confirmação dele depois de pronto.
    // ---------------------------------------------------------------------
    public sealed class Abertura
    {
        public Process Processo;
        public string Versao = "";
        public string Recusada = ""; // versão que falhou, se alguma
        /// <summary>
        /// Reason text from Esperar or Abrir. ProgramaLigador compares it literally to pick its
        /// message.
        /// </summary>
        public string Motivo = "";
    }

    public static class Ligador
    {
        public const string VariavelConfirmar = "VS_ATUALIZA_CONFIRMAR";
        /// <summary>
        /// Every trial launch counts, including one where the launcher itself stopped before
        /// recording the result. With 2, a pending version is launched at most twice.
        /// </summary>
        public const int MaximoTentativas = 2;

        // O programa aberto chama isto quando termina de iniciar. O caminho
        // vem pelo ambiente: só quem abriu o processo conhece o caminho.
        public static void Confirmar()
        {
            // Clearing the variable in this process stops programs it starts later from inheriting
            // the path and confirming in its place. Write failures are ignored; Esperar then
            // reports no confirmation, since only the file's existence matters to it.
            string arq = Environment.GetEnvironmentVariable(VariavelConfirmar);
            if (string.IsNullOrEmpty(arq)) return;
            Environment.SetEnvironmentVariable(VariavelConfirmar, null);
            try { File.WriteAllText(arq, "ok"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // Abre a versão que está em uso e, quando há uma nova, tenta a nova.
        public static Abertura Abrir(Instalacao i, string programa, string argumentos, TimeSpan prazo)
        {
            // The program must be a plain .exe name that NomeValido accepts, so the path built in
            // Iniciar stays inside the version folder.
            if (!Manifesto.NomeValido(programa) || !programa.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new Recusado("Programa inválido.");

            // The lock is held through the whole trial, including the wait of up to prazo.
            // Receber, Voltar and another Abrir wait meanwhile, for up to EsperaTrava before
            // refusing.
            using (i.Travar())
            {
                Estado e = i.Carregar();
                Abertura a = new Abertura();

                if (e.Nova != "")
                {
                    string nova = e.Nova;
                    // A pending version whose files no longer match is dropped but not added to
                    // Recusadas, so the same version can be received again.
                    if (!i.Integra(nova))
                    {
                        a.Recusada = nova;
                        a.Motivo = "arquivos diferentes dos assinados";
                        e.Nova = "";
                        e.Tentativas = 0;
                        e.Gravar(i.Pasta);
                        i.Limpar(e);
                    }
                    else
                    {
                        string motivo = "não confirmou nas tentativas anteriores";
                        if (e.Tentativas < MaximoTentativas)
                        {
                            // The attempt is counted and saved before the launch, so if the
                            // launcher dies during the wait the next run still sees it. With
                            // MaximoTentativas 2: run one sets 1 and launches, run two sets 2 and
                            // launches, and a third run skips the launch and refuses the version.
                            e.Tentativas++;
                            e.Gravar(i.Pasta);

                            string confirma = Path.Combine(i.Pasta, "confirma-" + Guid.NewGuid().ToString("N"));
                            Process p = Iniciar(i, nova, programa, argumentos, confirma);
                            motivo = p == null ? "não abriu" : Esperar(p, confirma, prazo);
                            // On confirmation the trial process keeps running and is returned. The
                            // old Atual becomes Anterior so Voltar can return to it.
                            if (motivo == null)
                            {
                                e.Anterior = e.Atual;
                                e.Atual = nova;
                                e.Nova = "";
                                e.Tentativas = 0;
                                e.Gravar(i.Pasta);
                                i.Limpar(e);
                                a.Versao = nova;
                                a.Processo = p;
                                return a;
                            }
                            if (p != null) p.Dispose();
                        }
                        a.Recusada = nova;
                        a.Motivo = motivo;
                        e.Nova = "";
                        e.Tentativas = 0;
                        // A failed trial falls through to launching Atual below, so the user still
                        // gets a working program.
                        i.Recusar(e, nova);
                    }
                }

                // A broken Atual is replaced by an intact Anterior, overwriting any Recusada and
                // Motivo set above. Only one version back is tried before refusing.
                if (e.Atual == "" || !i.Integra(e.Atual))
                {
                    if (e.Anterior == "" || !i.Integra(e.Anterior))
                        throw new Recusado("Nenhuma versão íntegra nesta máquina: é preciso instalar de novo.");
                    a.Recusada = e.Atual;
                    a.Motivo = "arquivos diferentes dos assinados";
                    e.Atual = e.Anterior;
                    e.Anterior = "";
                    e.Gravar(i.Pasta);
                    i.Limpar(e);
                }

                a.Versao = e.Atual;
                // Normal launches get no confirmation path, and Iniciar removes the variable so
                // the child does not inherit one the launcher itself received.
                a.Processo = Iniciar(i, e.Atual, programa, argumentos, null);
                if (a.Processo == null) throw new Recusado("Não consegui abrir a versão " + e.Atual + ".");
                return a;
            }
        }

        /// <summary>
        /// Returns null when the executable is missing or Windows refuses to start it.
        /// UseShellExecute must be false for EnvironmentVariables to reach the child, and the
        /// working folder is the version folder.
        /// </summary>
        static Process Iniciar(Instalacao i, string versao, string programa, string argumentos, string confirma)
        {
            string destino = Path.Combine(i.PastaDa(versao), programa);
            if (!File.Exists(destino)) return null;
            ProcessStartInfo psi = new ProcessStartInfo(destino, argumentos ?? "");
            psi.UseShellExecute = false;
            psi.WorkingDirectory = i.PastaDa(versao);
            if (confirma != null)
                psi.EnvironmentVariables[VariavelConfirmar] = confirma;
            else
                psi.EnvironmentVariables.Remove(VariavelConfirmar);
            try { return Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception) { return null; }
        }

        /// <summary>
        /// Polls every 100 ms and returns null on confirmation, or a reason string otherwise. After
        /// the deadline the process is killed and given up to 10 s to exit; a confirmation that
        /// appears only then is reported as late, not accepted. Kill errors are ignored because the
        /// process may already have ended.
        /// </summary>
        static string Esperar(Process p, string confirma, TimeSpan prazo)
        {
            Stopwatch t = Stopwatch.StartNew();
            while (true)
            {
                if (File.Exists(confirma)) return null;
                if (p.HasExited)
                {
                    // Um último instante para a confirmação que chegou com a saída.
                    if (!File.Exists(confirma)) return "fechou sem confirmar";
                    return null;
                }
                if (t.Elapsed >= prazo) break;
                Thread.Sleep(100);
            }
            try { p.Kill(); p.WaitForExit(10000); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            return File.Exists(confirma) ? "confirmou tarde demais" : "não confirmou no prazo";
        }
    }
}
