/*
 * Signs a technician in to the server, downloads and verifies two things, and hands the file work
 * to an elevated copy of this same executable. Entrar or PrimeiroAcesso return a Conta and an
 * install code. Instalar uses that code to download the package zip, checks its SHA-256 against
 * ShaEsperado, fetches the signed new screen through BaixarTela, asks the user to go on, and then
 * calls Aplicar, which runs the profile steps and the admin step through Elevar. Every API call
 * goes through Pedir, which turns any answer into a status, a license reason and a JSON
 * dictionary; Recusa and MensagemDoMotivo turn these into user messages. All network work happens
 * before the question to the user, and the temporary folder is removed in every case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using RalriLor.Atualiza;

namespace RalriLorTecnico
{
    // O instalador do TÉCNICO: instala a CYLARIA DESK ATENDE (a tela nova) e deixa o
    // programa de acesso (a "CYLARIA Técnico") entrando sozinho com o login do técnico.
    // Nada da CYLARIA Técnico é apagado.
    public static class Nucleo
    {
        // Versão MÍNIMA da tela que este instalador aceita.
        public const string VersaoMinima = "1.4.0";

        // As duas mensagens que este instalador dá quando não consegue falar com o
        // servidor — assim o técnico sabe que é queda de conexão, não erro dele.
        public const string SemConexao = "Sem conexão com o servidor. Confira a internet; se ela está boa, o servidor pode estar fora do ar agora. Tente de novo daqui a pouco. Nada foi alterado neste PC.";
        /// <summary>
        /// Used by Recusa for 5xx answers other than 503, and by Liberar for any 5xx, including a
        /// 503 that carries no text of its own.
        /// </summary>
        public const string ServidorComProblema = "O servidor está com problema agora. Tente de novo daqui a pouco. Nada foi alterado neste PC.";

        // Esta tela nova é a "CYLARIA Desk Atende" — um programa separado da CYLARIA Técnico.
        // Pelo nome único da instância o instalador sabe avisar se ela está aberta.
        public static bool TelaNovaAberta()
        {
            // Opening succeeds only if some process created a mutex with this name, and the handle
            // is released at once because only its existence matters. An access-denied error also
            // proves that it exists, so it counts as open; only "cannot be opened" returns false.
            try
            {
                using (Mutex.OpenExisting("VSDeskAtende"))
                {
                }
                return true;
            }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return true; }
        }

        // Servidor do instalador.
        public static string Servidor = "https://remoto.servidor-central.example";

        // A chave pública que confere a assinatura da tela nova.
        public static string ChavePublica = Publicacao.ChavePublica;

        // SHA-256 do pacote que esta geração do instalador espera.
        public static string ShaEsperado = "e7100404f263129c8e49960e210768b479f4fde725a3f1fcbcbbfd89ecd38f68";

        // O ligador embutido neste instalador (null se não estiver embutido).
        public static Func<byte[]> Ligador = () =>
        {
            // Reads the whole embedded resource into memory on every call. A missing resource
            // gives null rather than an exception, so callers must check the result.
            using (Stream r = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("CYLARIA-Ligador.exe"))
            {
                if (r == null)
                {
                    return null;
                }
                MemoryStream m = new MemoryStream();
                r.CopyTo(m);
                return m.ToArray();
            }
        };

        /// <summary>
        /// Uppercases the text, strips everything except A–Z and 0–9, and accepts exactly 8
        /// characters. For example, "ab cd-12 34" becomes "ABCD1234" and then "ABCD-1234". Any
        /// other length, including null input, returns "", which callers treat as "no code".
        /// </summary>
        public static string Codigo(string t)
        {
            string s = Regex.Replace((t ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");
            return s.Length == 8 ? s.Substring(0, 4) + "-" + s.Substring(4) : "";
        }

        // O código do pacote está no nome do arquivo (a página insere "_ABCD-EFGH"
        // antes da extensão).
        public static string CodigoDoNome(string nome)
        {
            // The hyphen is optional, and a trailing " (n)" copy suffix is allowed. For example,
            // "pacote_abcd-efgh (2).exe" gives the group "abcd-efgh", which Codigo turns into
            // "ABCD-EFGH". A name without the suffix gives "".
            Match m = Regex.Match(Path.GetFileNameWithoutExtension(nome ?? ""),
                @"_([A-Za-z0-9]{4}-?[A-Za-z0-9]{4})(?:\s*\(\d+\))?$");
            return m.Success ? Codigo(m.Groups[1].Value) : "";
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and returns 64 lowercase hex
        /// characters with no dashes, the same form as ShaEsperado, so the two can be compared with
        /// a plain string comparison.
        /// </summary>
        public static string Sha256(Stream s)
        {
            using (SHA256 h = SHA256.Create())
            {
                return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Flattens the archive: each entry is written under its bare file name directly in pasta,
        /// and entries whose name is empty (folder entries) are skipped. FileMode.Create means a
        /// later entry with the same file name replaces an earlier one.
        /// </summary>
        public static void Extrair(ZipArchive z, string pasta)
        {
            Directory.CreateDirectory(pasta);
            foreach (ZipArchiveEntry e in z.Entries)
            {
                if (e.Name == "") continue; // pasta
                using (Stream de = e.Open())
                using (FileStream para = new FileStream(
                    Path.Combine(pasta, Path.GetFileName(e.Name)), FileMode.Create, FileAccess.Write))
                {
                    de.CopyTo(para);
                }
            }
        }

        /// <summary>
        /// Streams the package for the given code straight to destino. Only WebException is
        /// translated into a message; every other failure reaches the caller unchanged.
        /// </summary>
        public static void Baixar(string codigo, string destino)
        {
            // .NET 3.5/4.0 do Windows 7 nao usam TLS 1.2 por padrao.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(
                    Servidor + "/vs-cadastro/msi?codigo=" + Uri.EscapeDataString(codigo));
                // Timeout is 30 s for getting the response; ReadWriteTimeout is 60 s per read or
                // write, so a slow but steady download of the package can still finish.
                r.Timeout = 30000;
                r.ReadWriteTimeout = 60000;
                // The file is opened with CreateNew, so an existing destino makes this throw an
                // IOException, which is not caught here.
                using (WebResponse w = r.GetResponse())
                using (Stream responseStream = w.GetResponseStream())
                using (FileStream fileStream = new FileStream(destino, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    responseStream.CopyTo(fileStream);
                }
            }
            catch (WebException e)
            {
                // With no HTTP response, the reason is the WebException status. With a response,
                // the reason is the HTTP code, and it is replaced by the "erro" field when the
                // body is JSON that has one.
                string motivo = "sem conexão com o servidor (" + e.Status + ")";
                HttpWebResponse resp = e.Response as HttpWebResponse;
                if (resp != null)
                {
                    motivo = "resposta " + (int)resp.StatusCode;
                    try
                    {
                        using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                        {
                            Dictionary<string, object> j = new JavaScriptSerializer()
                                .Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                            object erro;
                            if (j != null && j.TryGetValue("erro", out erro))
                            {
                                motivo = Convert.ToString(erro);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // a resposta não era o JSON do erro: fica com o código HTTP.
                    }
                }
                // Every kind of web failure ends up as one InvalidOperationException, with the
                // reason in its text.
                throw new InvalidOperationException("Não foi possível baixar: " + motivo);
            }
        }

        /// <summary>
        /// A POST shortcut for calls that do not need the license reason; the reason is read and
        /// then dropped.
        /// </summary>
        static Dictionary<string, object> Pedir(string caminho, Dictionary<string, object> corpo,
            string autorizacao, out int status)
        {
            string motivo;
            return Pedir("POST", caminho, corpo, autorizacao, out status, out motivo);
        }

        // O motivo de uma recusa (o cabeçalho X-CYLARIA-Licenca) diz se a licença venceu,
        // se a conta foi desativada ou se falta o código do celular.
        static Dictionary<string, object> Pedir(string metodo, string caminho,
            Dictionary<string, object> corpo, string autorizacao, out int status, out string motivo)
        {
            // The reason stays empty unless the server answered with an error status that carries
            // the license header.
            motivo = "";
            // .NET 3.5/4.0 do Windows 7 nao usam TLS 1.2 por padrao.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Servidor + caminho);
            r.Method = metodo;
            r.Timeout = 30000;
            // Redirects are not followed, so a redirect answer reaches the caller with its own
            // status and is treated as a non-200 answer.
            r.AllowAutoRedirect = false;
            // The body goes out together with the headers instead of first waiting for a
            // 100-Continue reply.
            r.ServicePoint.Expect100Continue = false;
            if (autorizacao != null)
            {
                r.Headers["Authorization"] = autorizacao;
            }
            byte[] d = null;
            // Only POST sends a body; with any other method corpo is ignored. A null corpo is sent
            // as "{}".
            if (metodo == "POST")
            {
                r.ContentType = "application/json";
                d = Encoding.UTF8.GetBytes(new JavaScriptSerializer()
                    .Serialize(corpo ?? new Dictionary<string, object>()));
                r.ContentLength = d.Length;
            }
            try
            {
                if (d != null)
                {
                    using (Stream s = r.GetRequestStream())
                    {
                        s.Write(d, 0, d.Length);
                    }
                }
                using (HttpWebResponse w = (HttpWebResponse)r.GetResponse())
                {
                    status = (int)w.StatusCode;
                    return Json(w);
                }
            }
            catch (WebException e)
            {
                // No response object means the request never got an HTTP answer (DNS, TLS,
                // timeout), so the caller sees only the SemConexao text; status is never set on
                // this path.
                HttpWebResponse w = e.Response as HttpWebResponse;
                if (w == null)
                {
                    throw new InvalidOperationException(SemConexao);
                }
                using (w)
                {
                    status = (int)w.StatusCode;
                    // The license reason is read only from error answers, trimmed, and then passed
                    // to MensagemDoMotivo by callers.
                    motivo = (w.Headers["X-CYLARIA-Licenca"] ?? "").Trim();
                    return Json(w);
                }
            }
        }

        /// <summary>
        /// Any read or parse failure, and an empty or null result, gives an empty dictionary, so
        /// callers can always look fields up without checking for null.
        /// </summary>
        static Dictionary<string, object> Json(HttpWebResponse w)
        {
            try
            {
                using (StreamReader r = new StreamReader(w.GetResponseStream(), Encoding.UTF8))
                {
                    return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.ReadToEnd())
                        ?? new Dictionary<string, object>();
                }
            }
            catch (Exception)
            {
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// A missing key gives "", and so does a key whose value is null, because Convert.ToString
        /// of a null object is an empty string.
        /// </summary>
        static string Campo(Dictionary<string, object> d, string nome)
        {
            object v;
            return d.TryGetValue(nome, out v) ? Convert.ToString(v) : "";
        }

        // Resposta 500 e acima (menos 503) é do servidor: fala a mesma língua das
        // mensagens de queda de conexão deste instalador. 429 traz a mensagem
        // própria do freio.
        static InvalidOperationException Recusa(int status, Dictionary<string, object> r)
        {
            // Builds the exception and leaves the throwing to the caller. For example, a 503 with
            // erro "manutenção" gives "O servidor respondeu: manutenção.", while a 502 always
            // gives ServidorComProblema whatever its body says.
            string erro = Campo(r, "erro");
            if (status == 429)
            {
                return new InvalidOperationException(erro != ""
                    ? "O servidor pediu para esperar: " + erro + "."
                    : "Muitas tentativas. Aguarde 10 minutos.");
            }
            if (status >= 500 && status != 503)
            {
                return new InvalidOperationException(ServidorComProblema);
            }
            return new InvalidOperationException("O servidor respondeu: "
                + (erro != "" ? erro : "resposta " + status) + ".");
        }

        // O texto que o técnico merece ver quando o motivo diz qual é o problema.
        public static string MensagemDoMotivo(string motivo)
        {
            // Matches only an exact "vencida YYYY-MM-DD" and prints the date as day/month/year.
            // "desativada" and "codigo" get fixed texts.
            Match v = Regex.Match(motivo ?? "", @"\Avencida ([0-9]{4})-([0-9]{2})-([0-9]{2})\z");
            if (v.Success)
            {
                return "A sua licença venceu em " + v.Groups[3] + "/" + v.Groups[2] + "/" + v.Groups[1]
                    + ". Fale com o administrador para renovar.";
            }
            if (motivo == "desativada")
            {
                return "A sua conta está desativada. Fale com o administrador.";
            }
            if (motivo == "codigo")
            {
                return "Falta o código do celular (2 etapas). Digite os 6 números do aplicativo"
                    + " no campo próprio e tente de novo.";
            }
            // Null tells the caller the reason is unknown, so it falls back to its own generic
            // message.
            return null;
        }

        // O código de instalação do pacote vem no campo "codigo" da resposta do login.
        // Um 401 ali pode ser a conta pedindo o código do celular.
        public static string CodigoPorLogin(string usuario, string senha, bool comCodigoCelular = false)
        {
            // HTTP Basic credentials: UTF-8 of "usuario:senha" in Base64. The body is an empty
            // JSON object.
            string credencial = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(usuario + ":" + senha));
            string autorizacao = "Basic " + credencial;
            int status;
            string motivo;
            Dictionary<string, object> r = Pedir("POST", "/vs-senhas/api/instalador-tecnico",
                new Dictionary<string, object>(), autorizacao, out status, out motivo);
            // A 401 with a known reason shows that reason. Otherwise the text depends on whether a
            // phone code was already sent: with a code, the login itself was refused; without one,
            // the account may need a code.
            if (status == 401)
            {
                string conhecido = MensagemDoMotivo(motivo);
                if (conhecido != null)
                {
                    throw new InvalidOperationException(conhecido);
                }
                throw new InvalidOperationException(comCodigoCelular
                    ? "O servidor não aceitou o login. Confira o usuário e a senha e peça o código"
                      + " do celular de novo."
                    : "Não entrou: usuário ou senha não conferem, ou a sua conta precisa do código do"
                      + " celular (2 etapas). Se ela usa, digite os 6 números no campo \"Código do"
                      + " celular\" e tente de novo.");
            }
            if (status == 429)
            {
                throw new InvalidOperationException("Muitas tentativas neste endereço."
                    + " Aguarde 10 minutos e tente de novo.");
            }
            // Success needs both a 200 and a well-formed code. A 200 whose "codigo" is not 8
            // letters or digits still goes to Recusa, giving for example "O servidor respondeu:
            // resposta 200.".
            string codigo = Codigo(Campo(r, "codigo"));
            if (status != 200 || codigo == "")
            {
                throw Recusa(status, r);
            }
            return codigo;
        }

        // O servidor devolve o nome OFICIAL da conta. Qualquer falha deixa o nome
        // digitado.
        public static string NomeOficial(string usuario, string senha)
        {
            // Any failure, including SemConexao from Pedir or a non-200 answer, keeps the typed
            // name, so this call never stops the sign-in.
            try
            {
                string credencial = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(usuario + ":" + senha));
                int status;
                string motivo;
                Dictionary<string, object> r = Pedir("GET", "/vs-senhas/api/licenca",
                    null, "Basic " + credencial, out status, out motivo);
                return status == 200 ? NomeSeForOMesmo(usuario, Campo(r, "usuario")) : usuario;
            }
            catch (Exception)
            {
                return usuario;
            }
        }

        // O oficial só vale quando os nomes são o MESMO (sem diferenciar maiúsculas);
        // devolve o oficial no lugar do digitado. Qualquer outro caso devolve o digitado.
        public static string NomeSeForOMesmo(string digitado, string oficial)
        {
            // The official name must itself pass the same 1–40 character rule as the typed login
            // before it is used.
            if (string.IsNullOrEmpty(oficial)
                || !Regex.IsMatch(oficial, @"\A[A-Za-z0-9._-]{1,40}\z"))
            {
                return digitado;
            }
            // For example, typed "tec.one" and official "TEC.One" return "TEC.One", while an
            // official "other" returns "tec.one" unchanged.
            if (!string.Equals(oficial, digitado, StringComparison.OrdinalIgnoreCase))
            {
                return digitado;
            }
            return oficial;
        }

        // O caminho normal: devolve a conta — o login que o técnico digitou — e o
        // código de instalação do pacote.
        public static Conta Entrar(string usuario, string senha, string codigoCelular, out string codigoInstalacao)
        {
            // The login is trimmed, but the password is not. All whitespace, including inner
            // spaces, is removed from the phone code, so "123 456" becomes "123456".
            usuario = (usuario ?? "").Trim();
            codigoCelular = Regex.Replace(codigoCelular ?? "", @"\s", "");
            if (!Regex.IsMatch(usuario, @"\A[A-Za-z0-9._-]{1,40}\z"))
            {
                throw new InvalidOperationException("O usuário só tem letras, números, ponto, traço"
                    + " e sublinhado (sem espaço). Confira como digitou.");
            }
            // Liberar throws on any failure, so CodigoPorLogin is reached only after the phone
            // code has been accepted.
            if (codigoCelular != "")
            {
                Liberar(usuario, senha, codigoCelular); // 2 etapas
            }
            codigoInstalacao = CodigoPorLogin(usuario, senha, codigoCelular != "");
            // The install code is fetched before the name lookup; NomeOficial cannot throw, so a
            // Conta is always returned once the code is obtained.
            return new Conta { Usuario = NomeOficial(usuario, senha), Senha = senha };
        }

        // Primeiro acesso: o convite vale só nesta hora.
        public static Conta PrimeiroAcesso(string usuario, string convite, string senha, out string codigo)
        {
            // No Authorization header: the invite code in the body stands in for the credentials.
            int status;
            Dictionary<string, object> r = Pedir("/vs-cadastro/primeiro-acesso",
                new Dictionary<string, object> { { "usuario", usuario }, { "codigo", convite }, { "senha", senha } },
                null, out status);
            if (status == 403)
            {
                throw new InvalidOperationException("Código de convite inválido, já usado ou vencido. "
                    + "Peça um novo ao administrador.");
            }
            if (status != 200)
            {
                throw Recusa(status, r);
            }
            codigo = Codigo(Campo(r, "codigo"));
            string oficial = Campo(r, "usuario");
            // Here the server's name is taken whenever it is non-empty, without the same-name
            // check used by Entrar.
            return new Conta { Usuario = oficial != "" ? oficial : usuario, Senha = senha };
        }

        // Libera o acesso com o código do celular.
        public static void Liberar(string usuario, string senha, string codigoCelular)
        {
            // Success needs status 200 and an "ok" value that equals the boolean true; a 200 with
            // ok false or missing falls through to the last message.
            int status;
            Dictionary<string, object> r = Pedir("/vs-cadastro/liberar",
                new Dictionary<string, object> { { "usuario", usuario }, { "senha", senha }, { "codigo", codigoCelular } },
                null, out status);
            object ok;
            if (status == 200 && r.TryGetValue("ok", out ok) && Equals(ok, true))
            {
                return;
            }
            string erro = Campo(r, "erro");
            // The order of the checks matters: 429 and 503 come first with the server's text, then
            // any other 5xx, then a 403 whose erro starts with "Código" (wrong phone code), then
            // 401 or 403 (credentials), then a generic message.
            if (status == 429 || status == 503)
            {
                // o freio fala a sua própria mensagem; os dois independem da senha.
                throw new InvalidOperationException(erro != "" ? erro
                    : status == 429 ? "Muitas tentativas. Aguarde 10 minutos." : ServidorComProblema);
            }
            if (status >= 500)
            {
                throw new InvalidOperationException(ServidorComProblema);
            }
            if (status == 403 && erro.StartsWith("Código"))
            {
                throw new InvalidOperationException("Código do celular errado ou já usado. Espere o "
                    + "número mudar no aplicativo e digite o novo.");
            }
            if (status == 403 || status == 401)
            {
                throw new InvalidOperationException("Usuário ou senha não conferem. A senha diferencia "
                    + "maiúsculas de minúsculas (o usuário não). Se a senha está certa, a conta pode "
                    + "estar desativada ou vencida: fale com o administrador.");
            }
            throw new InvalidOperationException(erro != "" ? erro : "O servidor não liberou o acesso "
                + "(resposta " + status + ").");
        }

        // Baixa a tela nova (a CYLARIA Desk Atende) pelo esquema assinado de atualização e
        // confere integridade e versão mínima antes de devolvê-la.
        public static TelaBaixada BaixarTela(Perfil perfil, string provisoria, Action<string> log)
        {
            // Without a public key the signature cannot be checked, so the method stops before
            // creating any folder.
            if (string.IsNullOrEmpty(ChavePublica))
            {
                throw new InvalidOperationException("Este instalador foi montado sem a chave de assinatura"
                    + " da tela. Nada foi alterado.");
            }
            log("Baixando a tela da CYLARIA Desk Atende e conferindo a assinatura...");
            Directory.CreateDirectory(provisoria);
            Instalacao instalacao = new Instalacao(provisoria, ChavePublica, "desk-atende");
            // If the installed screen's folder has a "piloto" marker, an empty copy is placed in
            // the temporary folder before the fetch, so the fetch runs with the same marker.
            if (File.Exists(Path.Combine(perfil.TelaNova, "piloto")))
            {
                File.WriteAllText(Path.Combine(provisoria, "piloto"), "");
            }
            Resposta resposta;
            try
            {
                resposta = Buscador.Buscar(instalacao, Servidor.TrimEnd('/') + "/vs-atualizacao/");
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Não consegui baixar a tela da CYLARIA Desk Atende: "
                    + e.Message + " Nada foi alterado.");
            }
            // Only Achado.Nova produces a result; SemRede, Recusada and every other value throw,
            // each with its own text.
            switch (resposta.Achado)
            {
                case Achado.SemRede:
                    throw new InvalidOperationException("Não consegui baixar a tela da CYLARIA Desk Atende (sem"
                        + " conexão com o servidor ou download interrompido). Nada foi alterado neste PC.");
                case Achado.Recusada:
                    throw new InvalidOperationException("A tela da CYLARIA Desk Atende foi recusada: "
                        + resposta.Motivo + " Nada foi alterado neste PC.");
                case Achado.Nova:
                    Estado estado = instalacao.Carregar();
                    // The version must be non-empty, must be the one the local state records as
                    // current after the fetch, and its folder must pass Integra; otherwise the
                    // download counts as broken.
                    if (resposta.Versao == "" || estado.Atual != resposta.Versao
                        || !instalacao.Integra(resposta.Versao))
                    {
                        throw new InvalidOperationException("A tela baixada não ficou íntegra. Nada foi"
                            + " alterado neste PC.");
                    }
                    // A version older than VersaoMinima is refused. For example, "1.3.9" against
                    // "1.4.0" compares below zero and throws.
                    if (Versoes.Comparar(resposta.Versao, VersaoMinima) < 0)
                    {
                        throw new InvalidOperationException("A tela publicada no servidor é a versão "
                            + resposta.Versao + ", mais antiga que a " + VersaoMinima + " que este instalador"
                            + " exige (ela não faz o login do programa de acesso). Nada foi alterado neste PC.");
                    }
                    return new TelaBaixada { Versao = resposta.Versao, Pasta = instalacao.PastaDa(resposta.Versao) };
                // Any other outcome of the fetch is read as nothing published yet.
                default:
                    throw new InvalidOperationException("O servidor ainda não tem a tela da CYLARIA Desk Atende"
                        + " publicada. Nada foi alterado neste PC.");
            }
        }

        // --- Instalação do técnico ---
        // perguntar recebe as sessões abertas e se a tela nova está aberta; devolve
        // se a instalação segue.
        public static void Instalar(string codigo, Func<int, bool, bool> perguntar, Action<string> log,
            Conta conta = null, Perfil perfilDeTeste = null, Func<string> administradorDeTeste = null)
        {
            // A test profile must come with a test admin callback, so a test run never starts the
            // elevated Elevar step.
            bool noPC = perfilDeTeste == null;
            if (!noPC && administradorDeTeste == null)
            {
                throw new InvalidOperationException("Com perfil de teste é preciso um administrador de teste.");
            }
            Perfil perfil = perfilDeTeste ?? Perfil.DoUsuario();
            // A fresh folder named with a 32-hex-digit GUID keeps runs apart and satisfies
            // Baixar's CreateNew.
            string pasta = Path.Combine(Path.GetTempPath(), "VSDeskAtende-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            try
            {
                string zip = Path.Combine(pasta, "pacote.zip");
                log("Baixando o pacote do programa de acesso (uns 26 MB)...");
                // The package is hashed before anything else is fetched or changed; a mismatch
                // stops the run with the PC untouched.
                Baixar(codigo, zip);
                using (FileStream pacote = new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (Sha256(pacote) != ShaEsperado)
                    {
                        throw new InvalidOperationException(
                            "O arquivo baixado não confere com este instalador (SHA-256). Nada foi instalado.");
                    }
                }
                // The screen goes into a subfolder of the same temporary folder, so the finally
                // block removes it as well.
                TelaBaixada tela = BaixarTela(perfil, Path.Combine(pasta, "tela"), log);
                log("Tela da CYLARIA Desk Atende " + tela.Versao + " baixada e conferida.");
                // The user is asked only after both downloads have passed their checks, and is
                // told how many sessions are open and whether the new screen is running; a "no"
                // cancels with nothing changed.
                if (!perguntar(Janelas.Sessoes(), TelaNovaAberta()))
                {
                    throw new InvalidOperationException("Instalação cancelada. Nada foi alterado.");
                }
                string resultado = Path.Combine(pasta, "admin.txt");
                string esteExe = Assembly.GetExecutingAssembly().Location;
                // The admin callback receives the zip path and the result file path, so both must
                // still exist while Aplicar runs; the finally block deletes them only afterwards.
                Aplicar(perfil, tela, esteExe, noPC,
                    administradorDeTeste ?? (() => Elevar(esteExe, zip, resultado, log)),
                    log, conta);
            }
            finally
            {
                // Cleanup runs on success, on failure and on cancel, and any error while deleting
                // is ignored so it cannot hide the real outcome.
                try { Directory.Delete(pasta, true); } catch (Exception) { }
            }
        }

        // A etapa de arquivos/administrador — separada para os testes poderem
        // repetir só esta parte. noPC: o que vale para o perfil desta pessoa.
        public static void Aplicar(Perfil perfil, TelaBaixada tela, string esteExe, bool noPC,
            Func<string> administrador, Action<string> log, Conta conta = null)
        {
            // Applies the changes in a fixed order: profile preparation, preferences, the admin
            // step, the new screen, the saved login, the mouse check, and, only when everything
            // important worked, startup.
            log("Preparando este PC (a CYLARIA Técnico não é apagada)...");
            // Unlike the later steps, a failure in Usuario.Preparar is not caught and stops
            // Aplicar before the admin step.
            Usuario.Preparar(perfil, noPC, conta != null, log);
            try
            {
                Usuario.Preferencias(perfil, noPC);
            }
            catch (Exception e)
            {
                log("[!] Não consegui ajustar as preferências do programa de acesso: " + e.Message);
            }
            log("Pedindo permissão de administrador...");
            // The callback returns null on success or a message text; its failure does not stop
            // the new screen from being installed next.
            string aviso = administrador();
            string avisoSessoes = null;
            try
            {
                // A failure here is kept rather than thrown, so that the login saving and the
                // mouse check still run before the final message.
                Usuario.InstalarTelaNova(perfil, tela, esteExe, log);
            }
            catch (Exception e)
            {
                avisoSessoes = e.Message;
                log("[!] " + e.Message);
            }
            bool logado = false;
            if (conta != null)
            {
                try
                {
                    Usuario.SalvarLogin(perfil, conta);
                    logado = true;
                    log("Seu login ficou guardado neste usuário do Windows.");
                }
                catch (Exception e)
                {
                    // a instalação PRECISA terminar de pé mesmo se só o login guardado falhou.
                    log("[!] Não consegui guardar o login: " + e.Message);
                }
            }
            if (noPC)
            {
                try
                {
                    RalriLor.Mouse.Corrigir();
                }
                catch (Exception e)
                {
                    log("[!] Ponteiro do mouse: não foi possível conferir (" + e.Message + ")");
                }
            }
            // Checks whether the old tool's shortcut or folder is still present, to tell the user
            // it is unchanged.
            bool vsTecnicoRestou = File.Exists(Path.Combine(perfil.Desktop, "CYLARIA Tecnico.lnk"))
                || Directory.Exists(perfil.Tela);
            // A screen failure takes priority over an admin failure and includes its text; either
            // one throws before startup is configured.
            if (avisoSessoes != null)
            {
                throw new InvalidOperationException((aviso != null ? aviso + " " : "")
                    + "A CYLARIA Desk Atende NÃO ficou instalada: " + avisoSessoes
                    + (vsTecnicoRestou ? " A CYLARIA Técnico continua como estava." : "")
                    + " Clique em Instalar de novo.");
            }
            if (aviso != null)
            {
                throw new InvalidOperationException(aviso + " A CYLARIA Desk Atende foi instalada, mas o"
                    + " programa de acesso NÃO ficou pronto: clique em Instalar de novo."
                    + (vsTecnicoRestou ? " A CYLARIA Técnico continua abrindo com o Windows, como antes." : ""));
            }
            // Startup is configured only when both the admin step and the screen succeeded; a
            // failure here is only logged.
            try
            {
                Usuario.IniciarComOWindows(perfil, log);
            }
            catch (Exception e)
            {
                log("[!] Não consegui ajustar o início com o Windows: " + e.Message);
            }
            log("");
            log(logado
                ? "PRONTO! Abra a \"CYLARIA Desk Atende\" (atalho na área de trabalho): ela já entra"
                  + " com o seu login e o programa de acesso entra sozinho."
                : "PRONTO! Abra a \"CYLARIA Desk Atende\" e entre com o seu usuário e senha (o programa"
                  + " de acesso entra sozinho).");
        }

        // Segundo passo: este mesmo EXE, já como administrador.
        static string Elevar(string meu, string zip, string resultado, Action<string> log)
        {
            // Starts this same executable with the "runas" verb and the arguments admin "zip"
            // "resultado", quoted for paths with spaces, and waits for it to finish.
            int codigo;
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo(meu, "admin \"" + zip + "\" \"" + resultado + "\"")
                {
                    UseShellExecute = true,
                    Verb = "runas"
                }))
                {
                    p.WaitForExit();
                    codigo = p.ExitCode;
                }
            }
            catch (Win32Exception)
            {
                // A Win32Exception here, such as a declined elevation prompt, becomes the refusal
                // text instead of an exception.
                return "O pedido de administrador foi recusado.";
            }
            // Lines the elevated process wrote to the result file are replayed into this log, so
            // its progress shows in the same window.
            if (File.Exists(resultado))
            {
                foreach (string linha in File.ReadAllLines(resultado))
                {
                    log(linha);
                }
            }
            // Exit code 0 gives null (success); any other code becomes a message that includes
            // that code.
            return codigo == 0 ? null : "A parte de administrador não terminou (código " + codigo + ").";
        }
    }

    // --- A tela nova (a CYLARIA Desk Atende) baixada do servidor e conferida antes ---

    public sealed class TelaBaixada
    {
        /// <summary>
        /// The published version that passed the signature, integrity and VersaoMinima checks in
        /// BaixarTela.
        /// </summary>
        public string Versao;
        /// <summary>
        /// Because it sits under Instalar's temporary folder, it is deleted by Instalar's finally
        /// block, so Aplicar must finish using it before Instalar returns.
        /// </summary>
        public string Pasta; // onde a tela nova mora, dentro da pasta provisória
    }
}
