/*
 * Asks the update server which version is announced. When that version is newer and not rejected,
 * it is downloaded into a temporary baixando- folder and handed to Instalacao.Receber. All
 * requests go under endereco/produto/: first ultima.txt, and also piloto.txt when the marker file
 * exists, then the version's manifesto.txt and manifesto.sig, then each listed file, each capped
 * at its signed size. Failures come back as a Resposta, and the temporary folder is always
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace RalriLor.Atualiza
{
    /// <summary>
    /// Nova means a version is now stored or waiting. EmDia means nothing newer. Descartada means
    /// the announced version was rejected here. SemRede covers network or disk errors. Recusada
    /// means a check failed.
    /// </summary>
    public enum Achado { Nova, EmDia, Descartada, SemRede, Recusada }

    public sealed class Resposta
    {
        public Achado Achado;
        public string Versao = "";
        public string Motivo = "";
    }

    // Consulta o servidor de atualização e baixa a versão anunciada.
    public static class Buscador
    {
        /// <summary>
        /// A file with this name in the install folder adds piloto.txt to the announcements that
        /// are read.
        /// </summary>
        public const string MarcaPiloto = "piloto";

        static Resposta R(Achado a, string versao, string motivo)
        {
            return new Resposta { Achado = a, Versao = versao, Motivo = motivo };
        }

        // Só https, ou http para a própria máquina; sem usuário, consulta nem
        // fragmento, e terminado em barra.
        public static bool EnderecoValido(string endereco)
        {
            Uri u;
            if (!Uri.TryCreate(endereco, UriKind.Absolute, out u) || u.UserInfo.Length > 0
                || u.Query.Length > 0 || u.Fragment.Length > 0 || !endereco.EndsWith("/")) return false;
            return u.Scheme == "https" || (u.Scheme == "http" && u.Host == "127.0.0.1");
        }

        // Se tiver atualização íntegra, já fica guardada na instalação.
        public static Resposta Buscar(Instalacao i, string endereco)
        {
            if (!EnderecoValido(endereco)) return R(Achado.Recusada, "", "Endereço de atualização inválido.");
            string pedido = endereco + i.Produto + "/";
            string versao = "";
            string sala = Path.Combine(i.Pasta, "baixando-" + Guid.NewGuid().ToString("N"));
            try {
                // Adds TLS 1.2 to the process-wide set and keeps the protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                Directory.CreateDirectory(sala);
                // Lê o anúncio da última versão e, com a marca de piloto, também
                // o do piloto. Vale a maior versão que não estiver recusada.
                List<string> anun = new List<string>();
                foreach (string anuncio in File.Exists(Path.Combine(i.Pasta, MarcaPiloto))
                    ? new[] { "ultima.txt", "piloto.txt" } : new[] { "ultima.txt" }) {
                    string caminho = Path.Combine(sala, anuncio);
                    // A 404 skips this announcement. Each announcement is capped at 64 bytes.
                    if (!Baixar(pedido + anuncio, caminho, 64)) continue;
                    string v = File.ReadAllText(caminho, System.Text.Encoding.ASCII).Trim();
                    if (!Versoes.Valida(v)) return R(Achado.Recusada, "", "O servidor respondeu de um jeito inesperado.");
                    anun.Add(v);
                }
                Estado e = i.Carregar();
                if (anun.Count == 0) return R(Achado.EmDia, e.Atual, "");
                anun.Sort(Versoes.Comparar);
                anun.Reverse();
                // Takes the highest announced version that is not rejected and not older than
                // Atual, or else the highest one. Example: with Atual 1.2 and announcements 1.3
                // and 1.5, where 1.5 is rejected, 1.3 is chosen.
                versao = anun.Find(delegate(string v) {
                    return !e.Recusadas.Contains(v) && (e.Atual == "" || Versoes.Comparar(v, e.Atual) >= 0);
                }) ?? anun[0];
                if (e.Recusadas.Contains(versao)) return R(Achado.Descartada, versao, "");
                if (versao == e.Nova && i.Integra(versao)) return R(Achado.Nova, versao, "");
                // A version equal to Atual or older counts as up to date, unless it is Atual and
                // its folder fails the check. In that case it is downloaded again as a repair.
                if (e.Atual != "" && Versoes.Comparar(versao, e.Atual) <= 0)
                    if (!(versao == e.Atual && !i.Integra(versao)))
                        return R(Achado.EmDia, e.Atual, "");
                string pasta = Path.Combine(sala, "pacote");
                Directory.CreateDirectory(pasta);
                string enderecoVersao = pedido + versao + "/";
                // The manifest and signature have fixed caps. File sizes are taken from the
                // manifest only after its signature is checked.
                Exigir(enderecoVersao, pasta, "manifesto.txt", 64 * 1024);
                Exigir(enderecoVersao, pasta, "manifesto.sig", 1024);
                Manifesto m = Pacote.LerAssinado(pasta, i.ChavePublica, i.Produto);
                if (m.Versao != versao) return R(Achado.Recusada, versao, "O pacote não é da versão anunciada.");
                foreach (Arquivo f in m.Arquivos) Exigir(enderecoVersao, pasta, f.Nome, f.Tamanho);
                i.Receber(pasta);       // Atômico e conferido: só cai inteira ou nada.
                return R(Achado.Nova, versao, "");
            }
            catch (Recusado ex) { return R(Achado.Recusada, versao, ex.Message); }
            catch (WebException) { return R(Achado.SemRede, versao, ""); }
            catch (IOException) { return R(Achado.SemRede, versao, ""); }
            catch (UnauthorizedAccessException) { return R(Achado.Recusada, versao, "Sem permissão para gravar a atualização."); }
            finally {
                try { if (Directory.Exists(sala)) Directory.Delete(sala, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        // Um arquivo do pacote: o tamanho vem assinado, e passar dele é recusado.
        static void Exigir(string de, string para, string nome, long maximo)
        {
            if (!Baixar(de + nome, Path.Combine(para, nome), maximo))
                throw new Recusado("Pacote incompleto no servidor: falta " + nome + ".");
        }

        /// <summary>
        /// Returns false only for a 404. With redirects turned off, a 3xx reaches the 200 check and
        /// becomes Recusado. Other errors are rethrown.
        /// </summary>
        static bool Baixar(string url, string arquivo, long maximo)
        {
            HttpWebRequest pedido = (HttpWebRequest)WebRequest.Create(url);
            pedido.AllowAutoRedirect = false;
            pedido.Timeout = 30000;
            pedido.ReadWriteTimeout = 60000;
            pedido.UserAgent = "vs-atualiza";
            // Requests to the local machine skip any configured proxy.
            if (pedido.RequestUri.Host == "127.0.0.1") pedido.Proxy = null;
            HttpWebResponse resposta;
            try { resposta = (HttpWebResponse)pedido.GetResponse(); }
            catch (WebException ex) {
                HttpWebResponse falha = ex.Response as HttpWebResponse;
                if (falha != null) {
                    bool naoExiste = falha.StatusCode == HttpStatusCode.NotFound;
                    falha.Close();
                    if (naoExiste) return false;
                }
                throw;
            }
            using (resposta) {
                if (resposta.StatusCode != HttpStatusCode.OK)
                    throw new Recusado("O servidor respondeu de um jeito inesperado.");
                using (Stream origem = resposta.GetResponseStream())
                using (FileStream destino = new FileStream(arquivo, FileMode.CreateNew, FileAccess.Write)) {
                    byte[] t = new byte[65536];
                    long peso = 0;
                    int n;
                    // The count runs during reading, so a body that passes the cap stops before
                    // the block that crosses it is written.
                    while ((n = origem.Read(t, 0, t.Length)) > 0) {
                        peso += n;
                        if (peso > maximo) throw new Recusado("O arquivo veio maior que o assinado.");
                        destino.Write(t, 0, n);
                    }
                }
            }
            return true;
        }
    }
}
