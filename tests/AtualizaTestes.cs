/*
 * Tests the RalriLor.Atualiza library on real folders and processes. Instalacao receives, checks
 * and rolls back versions, and Ligador.Abrir keeps a started version only when its program
 * confirms. Buscador fetches from the local server, and the parsers for versions, manifests, saved
 * state and command lines are covered too. Every test takes fresh folders from Apoio, and several
 * write an Estado directly to reach a state without launching anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using RalriLor.Atualiza;
using Xunit;

namespace Testes {
  ///A biblioteca de atualização como o ligador, o instalador e o programa atualizado a usam.
  public class AtualizaTestes {
    /// <summary>
    /// Deadline passed to every Ligador.Abrir call in these tests.
    /// </summary>
    static readonly TimeSpan Prazo = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The first package becomes Atual, while a newer one received later waits as Nova.
    /// </summary>
    [Fact]
    public void ReceberGuardaAAtualEDeixaAMaisNovaEsperando() {
      Instalacao i = Apoio.Instalacao();
      Assert.Equal("1.4.0", i.Receber(Apoio.Pacote("1.4.0")));
      Assert.Equal("1.5.0", i.Receber(Apoio.Pacote("1.5.0")));
      Estado e = i.Carregar();
      Assert.Equal("1.4.0", e.Atual);
      Assert.Equal("1.5.0", e.Nova);
      Assert.True(i.Integra("1.4.0") && i.Integra("1.5.0"));
    }

    [Fact]
    public void AbrirFicaComANovaQueConfirmaERecusaAQueFechaSemConfirmar() {
      Instalacao i = Apoio.Instalacao();
      i.Receber(Apoio.Pacote("1.4.0"));
      i.Receber(Apoio.Pacote("1.5.0"));
      // CYLARIA-Desk-Atende.exe calls Ligador.Confirmar, so 1.5.0 is kept and 1.4.0 moves to
      // Anterior.
      Abertura a = Ligador.Abrir(i, Publicacao.Programa, "", Prazo);
      Assert.Equal("1.5.0", a.Versao);
      Assert.Equal("", a.Recusada);
      Estado e = i.Carregar();
      Assert.Equal("1.5.0", e.Atual);
      Assert.Equal("1.4.0", e.Anterior);
      Assert.Equal("", e.Nova);

      // With servidor.exe packed as the program, the version prints its usage and exits with code
      // 2 without confirming. As a result 1.6.0 is refused, its folder is removed, and 1.5.0 is
      // opened.
      i.Receber(Apoio.Pacote("1.6.0", Apoio.SemConfirmar));
      a = Ligador.Abrir(i, Publicacao.Programa, "", Prazo);
      Assert.Equal("1.6.0", a.Recusada);
      Assert.Equal("fechou sem confirmar", a.Motivo);
      Assert.Equal("1.5.0", a.Versao);
      Assert.NotNull(a.Processo);
      Assert.Contains("1.6.0", i.Carregar().Recusadas);
      Assert.False(Directory.Exists(i.PastaDa("1.6.0")));
    }

    [Fact]
    public void VoltarTiraANovaOuVoltaParaAAnterior() {
      Instalacao i = Apoio.Instalacao();
      i.Receber(Apoio.Pacote("1.4.0"));
      i.Receber(Apoio.Pacote("1.5.0"));
      Assert.True(i.Voltar());
      Estado e = i.Carregar();
      Assert.Equal("1.4.0", e.Atual);
      Assert.Equal("", e.Nova);
      Assert.Contains("1.5.0", e.Recusadas);

      i.Receber(Apoio.Pacote("1.6.0"));
      // Writing Estado here reproduces a confirmed 1.6.0. Voltar returns to Anterior, refuses
      // 1.6.0 and clears Anterior, so the third Voltar has nothing left and gives false.
      new Estado { Atual = "1.6.0", Anterior = "1.4.0", Recusadas = e.Recusadas }.Gravar(i.Pasta);
      Assert.True(i.Voltar());
      e = i.Carregar();
      Assert.Equal("1.4.0", e.Atual);
      Assert.Equal("", e.Anterior);
      Assert.Contains("1.6.0", e.Recusadas);
      Assert.False(Directory.Exists(i.PastaDa("1.6.0")));
      Assert.False(i.Voltar());
    }

    [Fact]
    public void BuscarBaixaAVersaoAnunciadaEDepoisEstaEmDia() {
      // With no Atual yet, the downloaded 1.4.0 becomes Atual at once. A second search then
      // reports EmDia.
      using (Apoio.Central c = new Apoio.Central()) {
        c.Publicar("1.4.0");
        Instalacao i = Apoio.Instalacao();
        Resposta r = Buscador.Buscar(i, c.Endereco + "/vs-atualizacao/");
        Assert.Equal(Achado.Nova, r.Achado);
        Assert.Equal("1.4.0", r.Versao);
        Assert.Equal("1.4.0", i.Carregar().Atual);
        Assert.Equal(Achado.EmDia, Buscador.Buscar(i, c.Endereco + "/vs-atualizacao/").Achado);
      }
    }

    /// <summary>
    /// Each of the three parts is a number without a leading zero; 99999 is accepted and 100000
    /// refused. Comparison is numeric, so 1.10.0 ranks above 1.2.0 although it sorts first as text.
    /// </summary>
    [Fact]
    public void VersoesValidasEComparadasPorNumero() {
      Assert.True(Versoes.Valida("2.0.5"));
      Assert.True(Versoes.Valida("0.99999.0"));
      foreach (string v in new[] { null, "014.0.0", "1.2", "1.2.beta", "1.2.3.4", "100000.0.0", " 1.2.3" })
        Assert.False(Versoes.Valida(v), v);
      Assert.True(Versoes.Comparar("1.10.0", "1.2.0") > 0);
      Assert.True(Versoes.Comparar("1.2.0", "1.2.1") < 0);
      Assert.Equal(0, Versoes.Comparar("1.2.0", "1.2.0"));
    }

    /// <summary>
    /// One manifest file line: 64 characters, the length of a hex SHA-256, then the size and the
    /// name.
    /// </summary>
    static string Linha(string nome, long tamanho = 10) { return "arquivo: " + new string('a', 64) + " " + tamanho + " " + nome + "\n"; }

    [Fact]
    public void ManifestoRecusaOQueFogeDoFormato() {
      string cabeca = "VSATUALIZA 1\nproduto: desk-atende\nversao: 1.4.0\n";
      Manifesto m = Manifesto.Ler(Encoding.ASCII.GetBytes(cabeca + Linha("app.exe")));
      Assert.Equal("app.exe", m.Arquivos.Single().Nome);
      // Each text breaks one rule: header version 2, CRLF line ends, a name with "..", a .txt
      // name, the device name COM1, two names equal apart from case, 101 files (100 pass below), a
      // size over MaximoTamanho, or no file line at all.
      string[] ruins = {
        "VSATUALIZA 2\nproduto: desk-atende\nversao: 1.4.0\n" + Linha("app.exe"),
        (cabeca + Linha("app.exe")).Replace("\n", "\r\n"),
        cabeca + Linha("a..dll"),
        cabeca + Linha("notas.txt"),
        cabeca + Linha("COM1.dll"),
        cabeca + Linha("App.exe") + Linha("app.EXE"),
        cabeca + string.Concat(Enumerable.Range(0, 101).Select(n => Linha("a" + n + ".dll"))),
        cabeca + Linha("app.exe", Manifesto.MaximoTamanho + 1),
        cabeca,
      };
      foreach (string t in ruins) Assert.Throws<Recusado>(() => Manifesto.Ler(Encoding.ASCII.GetBytes(t)));
      Manifesto.Ler(Encoding.ASCII.GetBytes(cabeca + string.Concat(Enumerable.Range(0, 100).Select(n => Linha("a" + n + ".dll")))));
    }

    [Fact]
    public void ConferirRecusaAssinaturaProdutoEArquivos() {
      Func<string, string> motivo = p => Assert.Throws<Recusado>(() => Pacote.Conferir(p, Apoio.ChavePublica, "desk-atende")).Message;
      Assert.Equal("1.4.0", Pacote.Conferir(Apoio.Pacote("1.4.0"), Apoio.ChavePublica, "desk-atende").Versao);
      using (System.Security.Cryptography.RSACryptoServiceProvider outra = new System.Security.Cryptography.RSACryptoServiceProvider(1024))
        Assert.Contains("assinatura não confere", motivo(Apoio.Pacote("1.4.0", null, outra)));
      Assert.Contains("outro programa", motivo(Apoio.Pacote("1.4.0", null, null, "outro-produto")));
      string mudado = Apoio.Pacote("1.4.0");
      File.AppendAllText(Path.Combine(mudado, Publicacao.Programa), "x");
      Assert.Contains("diferente do que foi assinado", motivo(mudado));
      string faltando = Apoio.Pacote("1.4.0");
      File.Delete(Path.Combine(faltando, Publicacao.Programa));
      Assert.Contains("falta " + Publicacao.Programa, motivo(faltando));
      // With both files missing, the message names the signature, so its absence is reported
      // before the program's.
      File.Delete(Path.Combine(faltando, Pacote.ArqAssinatura));
      Assert.Contains("falta " + Pacote.ArqAssinatura, motivo(faltando));
    }

    [Fact]
    public void ReceberRecusaVersoesForaDeOrdemERepoeAAtualQuebrada() {
      Instalacao i = Apoio.Instalacao();
      i.Receber(Apoio.Pacote("1.4.0"));
      i.Receber(Apoio.Pacote("1.6.0"));
      // With Atual 1.4.0 and Nova 1.6.0, a version at or below Atual is not newer, and 1.5.0 sits
      // under the waiting one. After Voltar refuses 1.6.0, receiving it again fails as already
      // failed.
      Assert.Contains("não é mais nova", Assert.Throws<Recusado>(() => i.Receber(Apoio.Pacote("1.4.0"))).Message);
      Assert.Contains("não é mais nova", Assert.Throws<Recusado>(() => i.Receber(Apoio.Pacote("1.3.0"))).Message);
      Assert.Contains("mais nova esperando", Assert.Throws<Recusado>(() => i.Receber(Apoio.Pacote("1.5.0"))).Message);
      i.Voltar();
      Assert.Contains("já falhou", Assert.Throws<Recusado>(() => i.Receber(Apoio.Pacote("1.6.0"))).Message);

      // A broken Atual is the exception: the same 1.4.0 is accepted again, and its folder is
      // intact afterwards.
      File.AppendAllText(Path.Combine(i.PastaDa("1.4.0"), Publicacao.Programa), "x");
      Assert.False(i.Integra("1.4.0"));
      Assert.Equal("1.4.0", i.Receber(Apoio.Pacote("1.4.0")));
      Assert.True(i.Integra("1.4.0"));
      Assert.Equal("1.4.0", i.Carregar().Atual);
    }

    [Fact]
    public void EstadoQuebradoCaiNaCopiaAnterior() {
      string pasta = Apoio.Pasta();
      new Estado { Atual = "1.4.0", Tentativas = 1, Recusadas = { "1.3.0" } }.Gravar(pasta);
      // The second write keeps the first state as Copia. Ler falls back to that copy, with its
      // Tentativas and Recusadas, when the main file is unreadable, and gives an empty state when
      // both are unreadable.
      new Estado { Atual = "1.5.0", Anterior = "1.4.0" }.Gravar(pasta);
      Assert.Equal("1.5.0", Estado.Ler(pasta).Atual);
      File.WriteAllText(Path.Combine(pasta, Estado.Arq), "VSESTADO 1\natual=1.5");
      Estado e = Estado.Ler(pasta);
      Assert.Equal("1.4.0", e.Atual);
      Assert.Equal(1, e.Tentativas);
      Assert.Equal(new[] { "1.3.0" }, e.Recusadas);
      File.WriteAllText(Path.Combine(pasta, Estado.Copia), "lixo");
      Assert.Equal("", Estado.Ler(pasta).Atual);
    }

    [Fact]
    public void AbrirSemTentativasOuSemVersaoIntegra() {
      Instalacao i = Apoio.Instalacao();
      // An empty installation has nothing to open, and a program name that leads out of the
      // version folder is refused.
      Assert.Contains("Nenhuma versão íntegra", Assert.Throws<Recusado>(() => Ligador.Abrir(i, Publicacao.Programa, "", Prazo)).Message);
      Assert.Throws<Recusado>(() => Ligador.Abrir(i, "..\\fora.exe", "", Prazo));

      i.Receber(Apoio.Pacote("1.4.0"));
      i.Receber(Apoio.Pacote("1.5.0"));
      // With Tentativas already at MaximoTentativas, Abrir refuses the waiting 1.5.0 and opens
      // 1.4.0.
      new Estado { Atual = "1.4.0", Nova = "1.5.0", Tentativas = Ligador.MaximoTentativas }.Gravar(i.Pasta);
      Abertura a = Ligador.Abrir(i, Publicacao.Programa, "", Prazo);
      Assert.Equal("1.5.0", a.Recusada);
      Assert.Equal("não confirmou nas tentativas anteriores", a.Motivo);
      Assert.Equal("1.4.0", a.Versao);
      Assert.Contains("1.5.0", i.Carregar().Recusadas);
    }

    [Fact]
    public void BuscarRespondeCadaCasoDoServidor() {
      // Accepted addresses end in a slash, carry no user or query, and use https except for http
      // on 127.0.0.1.
      Assert.True(Buscador.EnderecoValido("https://atualiza.example/x/"));
      Assert.True(Buscador.EnderecoValido("http://127.0.0.1:8080/x/"));
      foreach (string e in new[] { "http://atualiza.example/x/", "https://u@atualiza.example/", "https://atualiza.example/?a=1", "https://atualiza.example/x", "x/" })
        Assert.False(Buscador.EnderecoValido(e), e);
      using (Apoio.Central c = new Apoio.Central()) {
        string endereco = c.Endereco + "/vs-atualizacao/";
        Instalacao i = Apoio.Instalacao();
        // Without the trailing slash the search is refused, while with nothing published yet it
        // reports EmDia.
        Assert.Equal(Achado.Recusada, Buscador.Buscar(i, c.Endereco + "/vs-atualizacao").Achado);
        Assert.Equal(Achado.EmDia, Buscador.Buscar(i, endereco).Achado);

        Directory.CreateDirectory(c.Atualizacao);
        // "1.4" is not a valid version, so the announcement is refused.
        File.WriteAllText(Path.Combine(c.Atualizacao, "ultima.txt"), "1.4");
        Assert.Equal(Achado.Recusada, Buscador.Buscar(i, endereco).Achado);

        string publicada = c.Publicar("1.4.0");
        // A version listed in Recusadas is Descartada, and the empty Estado written next clears
        // that list.
        new Estado { Recusadas = { "1.4.0" } }.Gravar(i.Pasta);
        Assert.Equal(Achado.Descartada, Buscador.Buscar(i, endereco).Achado);

        new Estado().Gravar(i.Pasta);
        // One extra byte makes the program larger than its signed size, and nothing is installed.
        File.AppendAllText(Path.Combine(publicada, Publicacao.Programa), "x");
        Resposta r = Buscador.Buscar(i, endereco);
        Assert.Equal(Achado.Recusada, r.Achado);
        Assert.Contains("maior que o assinado", r.Motivo);
        Assert.Equal("", i.Carregar().Atual);
      }
      Assert.Equal(Achado.SemRede, Buscador.Buscar(Apoio.Instalacao(), "http://127.0.0.1:" + Apoio.PortaLivre() + "/").Achado);
    }

    [Fact]
    public void LinhaDeComandoComAsAspasDoWindows() {
      // Arguments with spaces and empty arguments are quoted, and a quote becomes \". Backslashes
      // before a closing quote are doubled and all others stay, so a\"b becomes a, three
      // backslashes, a quote and b, all inside quotes.
      Assert.Equal(@"a ""b c"" """" ""x\""y"" ""C:\d ir\\"" a\b", Comando.Linha(new[] { "a", "b c", "", "x\"y", @"C:\d ir\", @"a\b" }));
      Assert.Equal(@"""a\\\""b""", Comando.Linha(new[] { "a\\\"b" }));
    }
  }
}
