/*
 * Stand-in for the central server, not part of the product: a plain HttpListener on 127.0.0.1 that
 * answers the installer's sign-in, first access, package and update calls from a data folder.
 * Accounts and invites come from contas.txt; what changes (released phone codes, used invites,
 * new accounts) lives in memory only. The licence endpoint always refuses.
 * Usage: mono servidor.exe PORT FOLDER
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace RalriLor.Servidor
{
    public sealed class Conta
    {
        public string Usuario, Senha, Codigo, Celular = "", Estado = "";
        public bool Liberada;
    }

    public sealed class Central
    {
        readonly string pasta;
        readonly Dictionary<string, Conta> contas = new Dictionary<string, Conta>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> convites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly HttpListener ouvinte = new HttpListener();

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: mono servidor.exe PORTA PASTA");
                return 2;
            }
            Central c = Iniciar(int.Parse(args[0]), args[1]);
            Console.WriteLine("servidor central (substituto) em http://127.0.0.1:" + args[0] + "/");
            c.Atender();
            return 0;
        }

        Central(string pasta)
        {
            this.pasta = pasta;
            foreach (string linha in File.ReadAllLines(Path.Combine(pasta, "contas.txt")))
            {
                string[] p = linha.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length >= 4 && p[0] == "conta")
                    contas[p[1]] = new Conta
                    {
                        Usuario = p[1], Senha = p[2], Codigo = p[3],
                        Celular = p.Length > 4 && p[4] != "-" ? p[4] : "",
                        Estado = p.Length > 5 ? string.Join(" ", p, 5, p.Length - 5) : ""
                    };
                else if (p.Length >= 3 && p[0] == "convite")
                    convites[p[1]] = p[2];
            }
        }

        // Abre o ouvinte; quem chama atende com Atender, nesta linha ou noutra.
        public static Central Iniciar(int porta, string pasta)
        {
            Central c = new Central(pasta);
            c.ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            c.ouvinte.Start();
            return c;
        }

        public void Atender()
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext x;
                try { x = ouvinte.GetContext(); }
                catch (Exception) { return; }
                try { Responder(x); }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    try { Json(x.Response, 500, new Dictionary<string, object> { { "erro", e.Message } }); }
                    catch (Exception) { }
                }
            }
        }

        public void Parar() { ouvinte.Close(); }

        void Responder(HttpListenerContext x)
        {
            HttpListenerRequest q = x.Request;
            HttpListenerResponse r = x.Response;
            string caminho = q.Url.AbsolutePath;
            if (q.HttpMethod == "POST" && caminho == "/vs-senhas/api/instalador-tecnico")
            {
                Conta c = PorSenha(Basic(q));
                if (c == null) { Json(r, 401, null); return; }
                string motivo = c.Estado != "" ? c.Estado : c.Celular != "" && !c.Liberada ? "codigo" : "";
                if (motivo != "") { r.Headers["X-CYLARIA-Licenca"] = motivo; Json(r, 401, null); return; }
                Json(r, 200, new Dictionary<string, object> { { "codigo", c.Codigo } });
            }
            else if (q.HttpMethod == "POST" && caminho == "/vs-cadastro/liberar")
            {
                Dictionary<string, object> d = Corpo(q);
                Conta c = PorSenha(new[] { Texto(d, "usuario"), Texto(d, "senha") });
                if (c == null) { Json(r, 401, null); return; }
                if (c.Celular == "" || c.Celular != Texto(d, "codigo"))
                {
                    Json(r, 403, new Dictionary<string, object> { { "erro", "Código do celular não confere." } });
                    return;
                }
                c.Liberada = true;
                Json(r, 200, new Dictionary<string, object> { { "ok", true } });
            }
            else if (q.HttpMethod == "POST" && caminho == "/vs-cadastro/primeiro-acesso")
            {
                Dictionary<string, object> d = Corpo(q);
                string convite = Texto(d, "codigo"), codigo;
                if (!convites.TryGetValue(convite, out codigo))
                {
                    Json(r, 403, new Dictionary<string, object> { { "erro", "Convite inválido ou já usado." } });
                    return;
                }
                convites.Remove(convite);
                Conta c = new Conta { Usuario = Texto(d, "usuario"), Senha = Texto(d, "senha"), Codigo = codigo };
                contas[c.Usuario] = c;
                Json(r, 200, new Dictionary<string, object> { { "codigo", c.Codigo }, { "usuario", c.Usuario } });
            }
            else if (caminho == "/vs-senhas/api/licenca")
            {
                // O servidor de licenças não é refeito aqui: sempre recusa.
                Json(r, 401, null);
            }
            else if (q.HttpMethod == "GET" && caminho == "/vs-cadastro/msi")
            {
                if (!CodigoConhecido(q.QueryString["codigo"] ?? ""))
                {
                    Json(r, 404, new Dictionary<string, object> { { "erro", "código de instalação desconhecido" } });
                    return;
                }
                byte[] zip = Zip(Path.Combine(pasta, "pacote"));
                r.ContentType = "application/zip";
                Enviar(r, 200, zip);
            }
            else if (q.HttpMethod == "GET" && caminho.StartsWith("/vs-atualizacao/"))
            {
                string arquivo = Path.Combine(Path.Combine(pasta, "atualizacao"),
                    Uri.UnescapeDataString(caminho.Substring("/vs-atualizacao/".Length)));
                if (File.Exists(arquivo)) Enviar(r, 200, File.ReadAllBytes(arquivo));
                else Enviar(r, 404, new byte[0]);
            }
            else Enviar(r, 404, new byte[0]);
        }

        Conta PorSenha(string[] usuarioSenha)
        {
            Conta c;
            if (usuarioSenha == null || !contas.TryGetValue(usuarioSenha[0], out c) || c.Senha != usuarioSenha[1]) return null;
            return c;
        }

        bool CodigoConhecido(string codigo)
        {
            foreach (Conta c in contas.Values) if (c.Codigo.Equals(codigo, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string c in convites.Values) if (c.Equals(codigo, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static string[] Basic(HttpListenerRequest q)
        {
            string a = q.Headers["Authorization"] ?? "";
            if (!a.StartsWith("Basic ")) return null;
            string t = Encoding.UTF8.GetString(Convert.FromBase64String(a.Substring(6)));
            int i = t.IndexOf(':');
            return i < 0 ? null : new[] { t.Substring(0, i), t.Substring(i + 1) };
        }

        static Dictionary<string, object> Corpo(HttpListenerRequest q)
        {
            using (StreamReader s = new StreamReader(q.InputStream, Encoding.UTF8))
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s.ReadToEnd())
                    ?? new Dictionary<string, object>();
        }

        static string Texto(Dictionary<string, object> d, string nome)
        {
            object v;
            return d.TryGetValue(nome, out v) ? Convert.ToString(v) : "";
        }

        static byte[] Zip(string pasta)
        {
            MemoryStream m = new MemoryStream();
            using (ZipArchive z = new ZipArchive(m, ZipArchiveMode.Create, true))
                foreach (string arquivo in Directory.GetFiles(pasta))
                {
                    // A data do arquivo, e não a hora, deixa o zip igual a cada pedido.
                    ZipArchiveEntry e = z.CreateEntry(Path.GetFileName(arquivo));
                    e.LastWriteTime = File.GetLastWriteTime(arquivo);
                    using (Stream para = e.Open())
                    using (FileStream f = File.OpenRead(arquivo))
                        f.CopyTo(para);
                }
            return m.ToArray();
        }

        static void Json(HttpListenerResponse r, int status, Dictionary<string, object> corpo)
        {
            r.ContentType = "application/json; charset=utf-8";
            Enviar(r, status, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(corpo ?? new Dictionary<string, object>())));
        }

        static void Enviar(HttpListenerResponse r, int status, byte[] corpo)
        {
            r.StatusCode = status;
            r.ContentLength64 = corpo.Length;
            r.OutputStream.Write(corpo, 0, corpo.Length);
            r.Close();
        }
    }
}
