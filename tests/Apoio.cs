/*
 * Shares setup across the tests. Each Pasta call gives a new temporary folder, and Pacote signs
 * manifests with one RSA key made per run, so an Instalacao built here accepts them. Rodar starts
 * the built programs under mono, and Central runs the server from Servidor.cs on a free port over
 * its own copy of the data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using RalriLor.Atualiza;

namespace Testes {
  ///O que os testes usam em comum: pastas temporárias, pacotes assinados com uma chave de teste e o substituto do servidor central.
  static class Apoio {
    /// <summary>
    /// Folder of the test assembly, where CYLARIA-Desk-Atende.exe and servidor.exe are found.
    /// </summary>
    public static readonly string Saida = Path.GetDirectoryName(typeof(Apoio).Assembly.Location);
    public static readonly string DeskAtende = Path.Combine(Saida, "CYLARIA-Desk-Atende.exe");
    ///Um programa que fecha sem confirmar: o servidor sem argumentos só mostra o uso.
    public static readonly string SemConfirmar = Path.Combine(Saida, "servidor.exe");
    /// <summary>
    /// Made once per run, so packages only verify against ChavePublica within the same test
    /// process. ChavePublica holds the XML without the private part.
    /// </summary>
    public static readonly RSACryptoServiceProvider Chave = new RSACryptoServiceProvider(2048);
    public static readonly string ChavePublica = Chave.ToXmlString(false);

    public static string Pasta() {
      string p = Path.Combine(Path.GetTempPath(), "ralrilor-teste-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(p);
      return p;
    }

    /// <summary>
    /// Uses the same product name that Pacote uses by default, so default packages pass the product
    /// check.
    /// </summary>
    public static Instalacao Instalacao() { return new Instalacao(Pasta(), ChavePublica, "desk-atende"); }

    ///Um pacote da versão com o programa dado, assinado como Publicar faria.
    public static string Pacote(string versao, string exe = null, RSACryptoServiceProvider chave = null, string produto = "desk-atende", string pasta = null) {
      pasta = pasta ?? Pasta();
      Directory.CreateDirectory(pasta);
      // Whatever exe is copied, it is stored under Publicacao.Programa, overwriting any file
      // already there.
      string arquivo = Path.Combine(pasta, Publicacao.Programa);
      File.Copy(exe ?? DeskAtende, arquivo, true);
      Manifesto m = new Manifesto { Produto = produto, Versao = versao };
      // The manifest lists just this file with its size and SHA-256, and the signature is taken
      // over the exact manifest bytes. The program is therefore covered through its hash.
      m.Arquivos.Add(new Arquivo { Nome = Publicacao.Programa, Tamanho = new FileInfo(arquivo).Length, Sha256 = RalriLor.Atualiza.Pacote.Sha256(arquivo) });
      byte[] texto = m.Gravar();
      File.WriteAllBytes(Path.Combine(pasta, RalriLor.Atualiza.Pacote.ArqManifesto), texto);
      File.WriteAllBytes(Path.Combine(pasta, RalriLor.Atualiza.Pacote.ArqAssinatura), (chave ?? Chave).SignData(texto, "SHA256"));
      return pasta;
    }

    public static int Rodar(string exe, string argumentos, string windir = null) {
      // The exe path is quoted so a path with spaces stays one argument, and windir, when given,
      // is set only for the child process.
      ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + argumentos) { UseShellExecute = false };
      if (windir != null) psi.EnvironmentVariables["windir"] = windir;
      using (Process p = Process.Start(psi)) {
        // A program still running after 60 seconds raises an exception instead of giving an exit
        // code.
        if (!p.WaitForExit(60000)) throw new TimeoutException(exe + " não terminou");
        return p.ExitCode;
      }
    }

    /// <summary>
    /// Binding port 0 lets the system choose a free port, and the listener is stopped before
    /// returning, so nothing listens there.
    /// </summary>
    public static int PortaLivre() {
      TcpListener t = new TcpListener(IPAddress.Loopback, 0);
      t.Start();
      int porta = ((IPEndPoint)t.LocalEndpoint).Port;
      t.Stop();
      return porta;
    }

    ///O substituto do servidor central numa porta livre, com uma cópia dos dados dele.
    public sealed class Central : IDisposable {
      public readonly string Dados = Pasta(), Endereco;
      readonly RalriLor.Servidor.Central servidor;

      public Central() {
        // Climbs parent folders from Saida until one holds stubs, then copies
        // stubs/servidor/dados. Files written later, such as ultima.txt and published versions,
        // stay in this instance's folder.
        string origem = Saida;
        while (!Directory.Exists(Path.Combine(origem, "stubs"))) origem = Path.GetDirectoryName(origem);
        Copiar(Path.Combine(origem, "stubs", "servidor", "dados"), Dados);
        int porta = PortaLivre();
        servidor = RalriLor.Servidor.Central.Iniciar(porta, Dados);
        // Atender loops until the listener closes, so it runs on a background thread. Dispose
        // closes the listener, which makes GetContext throw and Atender return.
        new Thread(servidor.Atender) { IsBackground = true }.Start();
        Endereco = "http://127.0.0.1:" + porta;
      }

      static void Copiar(string de, string para) {
        Directory.CreateDirectory(para);
        foreach (string a in Directory.GetFiles(de)) File.Copy(a, Path.Combine(para, Path.GetFileName(a)));
        foreach (string d in Directory.GetDirectories(de)) Copiar(d, Path.Combine(para, Path.GetFileName(d)));
      }

      /// <summary>
      /// Matches the server route: a GET on /vs-atualizacao/desk-atende/X reads
      /// atualizacao/desk-atende/X under Dados.
      /// </summary>
      public string Atualizacao { get { return Path.Combine(Dados, "atualizacao", "desk-atende"); } }

      ///Publica a versão como a última e devolve a pasta dela no servidor.
      public string Publicar(string versao, RSACryptoServiceProvider chave = null) {
        Pacote(versao, null, chave, "desk-atende", Path.Combine(Atualizacao, versao));
        File.WriteAllText(Path.Combine(Atualizacao, "ultima.txt"), versao);
        return Path.Combine(Atualizacao, versao);
      }

      /// <summary>
      /// WebClient throws a WebException on the 404 the server sends for a missing file.
      /// </summary>
      public byte[] Baixar(string caminho) { using (WebClient w = new WebClient()) return w.DownloadData(Endereco + caminho); }

      public void Dispose() { servidor.Parar(); }
    }
  }
}
