/*
 * Exercises the technician installer in two ways: in-process through Nucleo, Usuario,
 * Administrador, Processos, Toml and Config, and as a separate executable run by Apoio.Rodar with
 * command-line verbs. Server-bound tests start an Apoio.Central and point the static
 * Nucleo.Servidor at it, so those tests share that static state. Tests that change
 * Nucleo.ChavePublica or Nucleo.ShaEsperado restore them in finally blocks, so later tests see the
 * original values. Most checks compare exact messages, exit codes or file contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using RalriLorTecnico;
using Xunit;

namespace Testes {
  ///O instalador do técnico contra o substituto do servidor central.
  public class InstaladorTestes {
    /// <summary>
    /// Built installer in Apoio.Saida; it is both run as a process and compared byte for byte with
    /// the copy installed as vs-ponteiro.exe.
    /// </summary>
    static readonly string Instalador = Path.Combine(Apoio.Saida, "RalriLorTecnico.exe");

    /// <summary>
    /// Puts all seven profile folders under one root, so a test works in its own folder tree
    /// instead of the real user folders.
    /// </summary>
    static Perfil NovoPerfil(string raiz) {
      Func<string, string> p = n => Path.Combine(raiz, n);
      return new Perfil { AppData = p("AppData"), LocalAppData = p("Local"), Desktop = p("Desktop"), Startup = p("Startup"),
        Programs = p("Programs"), DesktopPublico = p("DesktopPublico"), ProgramsPublico = p("ProgramsPublico") };
    }

    [Fact]
    public void EntraPorSenhaPorCodigoDoCelularEPorConvite() {
      using (Apoio.Central c = new Apoio.Central()) {
        Nucleo.Servidor = c.Endereco;
        string codigo;
        // The surrounding spaces in " tecnico " are dropped, so the account comes back as
        // "tecnico".
        Conta conta = Nucleo.Entrar(" tecnico ", "senha-do-tecnico", "", out codigo);
        Assert.Equal("ABCD-1234", codigo);
        Assert.Equal("tecnico", conta.Usuario);
        // "123 456" is accepted as a phone code even with the space in it.
        conta = Nucleo.Entrar("Duas-Etapas", "senha-duas", "123 456", out codigo);
        Assert.Equal("ABCD-1234", codigo);
        Assert.Equal("Duas-Etapas", conta.Usuario);
        conta = Nucleo.PrimeiroAcesso("novo", "CONV-0001", "senha-nova-1", out codigo);
        Assert.Equal("ABCD-1234", codigo);
        Assert.Equal("novo", conta.Usuario);
        Assert.Equal("senha-nova-1", conta.Senha);
        // The account created as "novo" is found by "NOVO", so this login lookup does not depend
        // on case.
        Assert.Equal("ABCD-1234", Nucleo.CodigoPorLogin("NOVO", "senha-nova-1"));
      }
    }

    [Fact]
    public void InstalarBaixaConfereEPoeATelaNoPerfil() {
      // Saved so the finally block can put the static key and hash back for other tests.
      string sha = Nucleo.ShaEsperado, chave = Nucleo.ChavePublica;
      using (Apoio.Central c = new Apoio.Central()) {
        try {
          Nucleo.Servidor = c.Endereco;
          Nucleo.ChavePublica = Apoio.ChavePublica;
          // The expected hash is taken from the package the central serves for this code, so the
          // check inside Instalar passes and the later steps run.
          Nucleo.ShaEsperado = Nucleo.Sha256(new MemoryStream(c.Baixar("/vs-cadastro/msi?codigo=ABCD-1234")));
          // Publishes screen version 1.4.0 with the default signing, which BaixarTela accepts in
          // the test further down.
          c.Publicar("1.4.0");
          Perfil p = NovoPerfil(Apoio.Pasta());
          List<string> log = new List<string>();
          bool admin = false;
          // The first callback allows going on only with zero sessions and nothing open; the last
          // one just records that it was invoked and returns null.
          InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => Nucleo.Instalar("ABCD-1234",
            (sessoes, aberta) => sessoes == 0 && !aberta, log.Add, new Conta { Usuario = "tecnico", Senha = "s" }, p,
            () => { admin = true; return null; }));
          // Sem COM no Mono, os atalhos não saem: é a mensagem que esta máquina dá.
          Assert.Equal("A CYLARIA Desk Atende NÃO ficou instalada: Unmanaged activation is not supported Clique em Instalar de novo.", e.Message);
          // The steps asserted below ran before the exception, so their results are still checked
          // after the failure.
          Assert.True(admin);
          Assert.Contains("Tela da CYLARIA Desk Atende 1.4.0 baixada e conferida.", log);
          Assert.Contains("CYLARIA Desk Atende 1.4.0 instalada.", log);
          // Loading the installed copy with the same public key confirms that the stored signed
          // version is 1.4.0.
          Assert.Equal("1.4.0", new RalriLor.Atualiza.Instalacao(p.TelaNova, Apoio.ChavePublica, "desk-atende").Carregar().Atual);
          Assert.Equal(File.ReadAllBytes(Path.Combine(Apoio.Saida, "CYLARIA-Ligador.exe")), File.ReadAllBytes(Path.Combine(p.TelaNova, "CYLARIA-Ligador.exe")));
          Assert.Equal(File.ReadAllBytes(Instalador), File.ReadAllBytes(Path.Combine(p.TelaNova, "vs-ponteiro.exe")));
          // Settings written into the remote-access program's default and local TOML files.
          Assert.Contains("view_style = 'adaptive'", File.ReadAllLines(Path.Combine(p.ConfigRustDesk, "RustDesk_default.toml")));
          Assert.Contains("enable-open-new-connections-in-tabs = 'N'", File.ReadAllLines(Path.Combine(p.ConfigRustDesk, "RustDesk_local.toml")));
          // login.dat holds user and password joined by a newline, encrypted with DPAPI for the
          // current user, so only that user can decrypt it.
          Assert.Equal("tecnico\ns", Encoding.UTF8.GetString(ProtectedData.Unprotect(
            File.ReadAllBytes(Path.Combine(p.Dados, "login.dat")), null, DataProtectionScope.CurrentUser)));
        } finally { Nucleo.ShaEsperado = sha; Nucleo.ChavePublica = chave; }
      }
    }

    [Fact]
    public void InstalarRecusaOPacoteQueNaoConfereSemMexerEmNada() {
      using (Apoio.Central c = new Apoio.Central()) {
        Nucleo.Servidor = c.Endereco;
        string raiz = Apoio.Pasta();
        int provisorias = Directory.GetDirectories(Path.GetTempPath(), "VSDeskAtende-*").Length;
        InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => Nucleo.Instalar("ABCD-1234",
          (s, a) => true, t => { }, null, NovoPerfil(raiz), () => "não devia chegar aqui"));
        Assert.Equal("O arquivo baixado não confere com este instalador (SHA-256). Nada foi instalado.", e.Message);
        // Nothing may be left under the profile root, and the count of VSDeskAtende-* temp folders
        // must not change, so the download folder is cleaned up after the refusal.
        Assert.Empty(Directory.GetFileSystemEntries(raiz));
        Assert.Equal(provisorias, Directory.GetDirectories(Path.GetTempPath(), "VSDeskAtende-*").Length);
        // The overload without the last callback is refused the same way.
        Assert.Throws<InvalidOperationException>(() => Nucleo.Instalar("ABCD-1234", (s, a) => true, t => { }, null, NovoPerfil(raiz)));
      }
    }

    [Fact]
    public void AdminRecusaUmZipQueNaoEOPacoteEsperado() {
      string pasta = Apoio.Pasta(), zip = Path.Combine(pasta, "pacote.zip"), relatorio = Path.Combine(pasta, "admin.txt");
      // A zip with only an empty CONFIG-CLIENTE.txt entry, whose hash cannot match the expected
      // package.
      using (ZipArchive z = new ZipArchive(File.Create(zip), ZipArchiveMode.Create)) z.CreateEntry("CONFIG-CLIENTE.txt");
      // With a report path, the admin verb exits 1 and writes a single ERRO line to it.
      Assert.Equal(1, Apoio.Rodar(Instalador, "admin \"" + zip + "\" \"" + relatorio + "\"", pasta));
      Assert.Equal(new[] { "ERRO: o pacote nao confere com este instalador (SHA-256)" }, File.ReadAllLines(relatorio));
      // Without the report path argument, the verb exits 2 instead.
      Assert.Equal(2, Apoio.Rodar(Instalador, "admin \"" + zip + "\""));
    }

    [Fact]
    public void PortaSemOProgramaDeAcessoNadaAjusta() {
      Assert.Equal(0, Apoio.Rodar(Instalador, "porta"));
    }

    [Fact]
    public void ServicoRepeteOCicloAnotaAFalhaEParaAoDesligar() {
      int ciclos = 0;
      List<string> notas = new List<string>();
      // Interlocked, Volatile and the lock keep the counts correct when they are read and written
      // from different threads.
      ServicoPorta s = new ServicoPorta(() => { if (Interlocked.Increment(ref ciclos) == 2) throw new InvalidOperationException("rede caiu"); },
        t => { lock (notas) notas.Add(t); }, TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(10));
      s.Ligar();
      // Reaching four cycles shows that the loop goes on after the failed one.
      Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref ciclos) >= 4, 10000));
      s.Desligar();
      int feitos = Volatile.Read(ref ciclos);
      // A pause of ten cycle periods; the count must not move once Desligar has returned.
      Thread.Sleep(100);
      Assert.Equal(feitos, Volatile.Read(ref ciclos));
      // Exactly one note is kept, with the thrown message after the "erro no ciclo da porta: "
      // prefix.
      lock (notas) Assert.Equal(new[] { "erro no ciclo da porta: rede caiu" }, notas);
    }

    [Fact]
    public void MouseDoInstaladorComMouseSai0() {
      Assert.Equal(0, Apoio.Rodar(Instalador, "mouse"));
    }

    [Fact]
    public void CodigoDoTextoEDoNomeDoArquivo() {
      Assert.Equal("ABCD-1234", Nucleo.Codigo("ab cd-12 34"));
      foreach (string t in new[] { null, "", "ABCD-123", "ABCD-12345", "ÁBCD-1234" }) Assert.Equal("", Nucleo.Codigo(t));
      // CodigoDoNome takes the code after an underscore before .exe, inserts the missing dash
      // ("abcdefgh" becomes "ABCD-EFGH") and allows a " (2)" suffix. A name with no underscore, an
      // extra digit or other trailing text gives "".
      Assert.Equal("ABCD-1234", Nucleo.CodigoDoNome("instalador_ABCD-1234.exe"));
      Assert.Equal("ABCD-EFGH", Nucleo.CodigoDoNome("pacote_abcdefgh (2).exe"));
      foreach (string n in new[] { null, "RalriLorTecnico.exe", "x_ABCD-12345.exe", "ABCD-1234.exe", "x_ABCD-1234 copia.exe" })
        Assert.Equal("", Nucleo.CodigoDoNome(n));
    }

    [Fact]
    public void MensagemDoMotivoDaLicenca() {
      Assert.Equal("A sua licença venceu em 31/01/2026. Fale com o administrador para renovar.", Nucleo.MensagemDoMotivo("vencida 2026-01-31"));
      Assert.Equal("A sua conta está desativada. Fale com o administrador.", Nucleo.MensagemDoMotivo("desativada"));
      Assert.StartsWith("Falta o código do celular", Nucleo.MensagemDoMotivo("codigo"));
      foreach (string m in new[] { null, "", "vencida 31/01/2026", "vencida 2026-01-31 ", "Desativada" }) Assert.Null(Nucleo.MensagemDoMotivo(m));
    }

    /// <summary>
    /// Requires the action to throw InvalidOperationException and returns its message, so the tests
    /// can compare wording.
    /// </summary>
    static string Erro(Action a) { return Assert.Throws<InvalidOperationException>(a).Message; }

    [Fact]
    public void MensagensDeCadaRecusaDoServidor() {
      using (Apoio.Central c = new Apoio.Central()) {
        Nucleo.Servidor = c.Endereco;
        string codigo;
        Assert.Equal(Nucleo.MensagemDoMotivo("vencida 2026-01-31"), Erro(() => Nucleo.CodigoPorLogin("vencida", "senha-vencida")));
        Assert.Equal(Nucleo.MensagemDoMotivo("desativada"), Erro(() => Nucleo.CodigoPorLogin("parada", "senha-parada")));
        Assert.Equal(Nucleo.MensagemDoMotivo("codigo"), Erro(() => Nucleo.Entrar("duas-etapas", "senha-duas", "", out codigo)));
        Assert.StartsWith("Não entrou: usuário ou senha não conferem", Erro(() => Nucleo.CodigoPorLogin("tecnico", "errada")));
        // Passing true as the third argument words the same wrong password differently.
        Assert.StartsWith("O servidor não aceitou o login", Erro(() => Nucleo.CodigoPorLogin("tecnico", "errada", true)));
        Assert.StartsWith("Código do celular errado ou já usado", Erro(() => Nucleo.Entrar("duas-etapas", "senha-duas", "111111", out codigo)));
        Assert.StartsWith("Usuário ou senha não conferem", Erro(() => Nucleo.Liberar("duas-etapas", "errada", "123456")));
        Assert.StartsWith("O usuário só tem letras", Erro(() => Nucleo.Entrar("tec nico", "x", "", out codigo)));
        Nucleo.PrimeiroAcesso("novo", "CONV-0001", "senha-nova-1", out codigo);
        // The invite was used by the call just above, so a second use is refused.
        Assert.StartsWith("Código de convite inválido, já usado ou vencido", Erro(() => Nucleo.PrimeiroAcesso("outro", "CONV-0001", "senha-nova-1", out codigo)));
        Assert.Equal("Não foi possível baixar: código de instalação desconhecido", Erro(() => Nucleo.Baixar("ZZZZ-9999", Path.Combine(Apoio.Pasta(), "p.zip"))));
        Assert.Equal("tecnico", Nucleo.NomeOficial("tecnico", "senha-do-tecnico"));
      }
      // The central is disposed by now and the free port has no listener, which gives
      // Nucleo.SemConexao.
      Nucleo.Servidor = "http://127.0.0.1:" + Apoio.PortaLivre();
      Assert.Equal(Nucleo.SemConexao, Erro(() => Nucleo.CodigoPorLogin("tecnico", "senha-do-tecnico")));
      // NomeOficial still returns "tecnico" with no server reachable.
      Assert.Equal("tecnico", Nucleo.NomeOficial("tecnico", "senha-do-tecnico"));
    }

    [Fact]
    public void BaixarTelaRecusaSemChaveSemPublicacaoAssinadaPorOutroOuAntiga() {
      string chave = Nucleo.ChavePublica;
      using (Apoio.Central c = new Apoio.Central()) {
        try {
          Nucleo.Servidor = c.Endereco;
          Perfil p = NovoPerfil(Apoio.Pasta());
          // Each attempt downloads into a fresh folder from Apoio.Pasta().
          Func<string> baixar = () => Erro(() => Nucleo.BaixarTela(p, Apoio.Pasta(), t => { }));
          Nucleo.ChavePublica = "";
          Assert.StartsWith("Este instalador foi montado sem a chave", baixar());
          Nucleo.ChavePublica = Apoio.ChavePublica;
          Assert.Equal("O servidor ainda não tem a tela da CYLARIA Desk Atende publicada. Nada foi alterado neste PC.", baixar());
          using (RSACryptoServiceProvider outra = new RSACryptoServiceProvider(1024)) c.Publicar("1.4.0", outra);
          Assert.StartsWith("A tela da CYLARIA Desk Atende foi recusada: A assinatura não confere", baixar());
          c.Publicar("1.3.9");
          Assert.StartsWith("A tela publicada no servidor é a versão 1.3.9, mais antiga que a 1.4.0", baixar());
          c.Publicar("1.4.0");
          Assert.Equal("1.4.0", Nucleo.BaixarTela(p, Apoio.Pasta(), t => { }).Versao);
        } finally { Nucleo.ChavePublica = chave; }
      }
    }

    [Fact]
    public void ConfigLeServidorChaveEApi() {
      Config c = Config.Ler(new[] { "Servidor ID: um.example extra", "ID Server = dois.example", "Chave: k1", "key=k2", "Servidor API: ftp://x" });
      Assert.Equal("um.example", c.Servidor);
      Assert.Equal("k2", c.Chave);
      Assert.Equal("http://um.example:21114", c.Api);
      Assert.Equal("https://api.example", Config.Ler(new[] { "servidor api: https://api.example" }).Api);
      Assert.Equal("", Config.Ler(new[] { "Chave: k" }).Api);
    }

    [Fact]
    public void TomlDefineGravaComCopiaETiraOLogin() {
      // With true, a new [options] section gets an empty line before it; with false, it is
      // appended directly after [ui].
      Assert.Equal(new[] { "", "[options]", "a = '1'" }, Toml.Definir(new string[0], "a", "1", true));
      Assert.Equal(new[] { "[ui]", "[options]", "a = '1'" }, Toml.Definir(new[] { "[ui]" }, "a", "1", false));
      string[] linhas = { "[options]", "b = '2'", " a= 'x'", "[ui]", "c = '3'" };
      // The indented " a= 'x'" inside [options] is replaced in place by the tidy "a = '1'".
      Assert.Equal(new[] { "[options]", "b = '2'", "a = '1'", "[ui]", "c = '3'" }, Toml.Definir(linhas, "a", "1", false));
      // A key found only in another section is not touched there; it is inserted right after the
      // [options] header.
      Assert.Equal(new[] { "[options]", "c = '9'", "b = '2'", " a= 'x'", "[ui]", "c = '3'" }, Toml.Definir(linhas, "c", "9", false));

      string arquivo = Path.Combine(Apoio.Pasta(), "config", "RustDesk.toml");
      // The missing folder is created, the unpaired "sobra" is ignored, and no .bak-vs is made
      // when there was no earlier file.
      Toml.Gravar(arquivo, false, "a", "1", "sobra");
      Assert.Equal(new[] { "[options]", "a = '1'" }, File.ReadAllLines(arquivo));
      Assert.False(File.Exists(arquivo + ".bak-vs"));
      // The second write keeps the previous content in .bak-vs and inserts the new key b after the
      // header.
      Toml.Gravar(arquivo, false, "a", "2", "b", "3");
      Assert.Equal(new[] { "[options]", "b = '3'", "a = '2'" }, File.ReadAllLines(arquivo));
      Assert.Equal(new[] { "[options]", "a = '1'" }, File.ReadAllLines(arquivo + ".bak-vs"));

      // access_token and user_info lines are dropped even when indented or under [ui], while
      // access_tokens stays. The Where leaves "[ui]" itself out of the comparison.
      Assert.Equal(new[] { "[options]", "x = 1", "access_tokens = 2" },
        Toml.SemLogin(new[] { "[options]", "access_token = 'a'", "x = 1", "[ui]", "  user_info='b'", "access_tokens = 2" }).Where(l => l != "[ui]"));
    }

    [Fact]
    public void PrepararTiraOLoginAntigo() {
      Perfil p = NovoPerfil(Apoio.Pasta());
      string toml = Path.Combine(p.ConfigRustDesk, "RustDesk_local.toml"), login = Path.Combine(p.Dados, "login.dat");
      Directory.CreateDirectory(p.ConfigRustDesk);
      Directory.CreateDirectory(p.Dados);
      File.WriteAllLines(toml, new[] { "[options]", "access_token = 'a'", "user_info = 'b'", "local-ip-addr = '10.0.0.5'" });
      File.WriteAllText(login, "x");
      List<string> log = new List<string>();
      // With the third argument true, only the TOML login lines go (one log line) and login.dat
      // stays; with false, login.dat is deleted.
      Usuario.Preparar(p, false, true, log.Add);
      Assert.Equal(new[] { "[options]", "local-ip-addr = '10.0.0.5'" }, File.ReadAllLines(toml));
      Assert.True(File.Exists(login));
      Assert.Equal(new[] { "Login antigo do programa de acesso removido." }, log);
      Usuario.Preparar(p, false, false, log.Add);
      Assert.False(File.Exists(login));
    }

    [Fact]
    public void ProcessosDoProgramaDeAcessoPelaLinhaDeComando() {
      Func<int, string, int, Tuple<int, string, int>> p = Tuple.Create;
      // A --connect command line counts as a session. --service, or a bare command line with third
      // value 0, does not.
      Assert.True(Administrador.EmSessao(new[] { p(1, "rustdesk.exe --connect 123", 0) }, new int[0]));
      Assert.False(Administrador.EmSessao(new[] { p(1, "rustdesk.exe --service", 0), p(2, "rustdesk.exe", 0) }, null));
      // With third value 1, pid 900 counts when no pid list is given or when the list holds 900,
      // even with a null command line, but not with a list that lacks it.
      Assert.True(Administrador.EmSessao(new[] { p(900, "rustdesk.exe", 1) }, null));
      Assert.False(Administrador.EmSessao(new[] { p(900, "rustdesk.exe", 1) }, new[] { 901 }));
      Assert.True(Administrador.EmSessao(new[] { p(900, null, 1) }, new[] { 900 }));
      // --server and --cm-no-ui do not count, but "--serverx" does, so options match as whole
      // words.
      Assert.False(Administrador.EmSessao(new[] { p(900, "rustdesk.exe --server", 1), p(901, "rustdesk.exe --cm-no-ui x", 1) }, null));
      Assert.True(Administrador.EmSessao(new[] { p(900, "rustdesk.exe --serverx", 1) }, null));

      // The old screen is recognised by script name in any case (VS-Tecnico.ps1, vs-mouse.vbs);
      // another extension or null arguments do not match.
      Assert.True(Usuario.EhTelaAntiga("PowerShell.exe", "-File C:\\x\\VS-Tecnico.ps1"));
      Assert.False(Usuario.EhTelaAntiga("powershell.exe", "-File vs-tecnico.txt"));
      Assert.True(Usuario.EhTelaAntiga("wscript.exe", "vs-mouse.vbs"));
      Assert.False(Usuario.EhTelaAntiga("wscript.exe", null));

      // SemPrograma drops the quoted or bare program path and trims the spaces; a command line
      // with only the program, or null, gives "".
      Assert.Equal("--tray", Processos.SemPrograma("\"C:\\A B\\rustdesk.exe\"  --tray "));
      Assert.Equal("--cm x", Processos.SemPrograma("  rustdesk.exe --cm x"));
      Assert.Equal("", Processos.SemPrograma("rustdesk.exe"));
      Assert.Equal("", Processos.SemPrograma(null));
    }
  }
}
