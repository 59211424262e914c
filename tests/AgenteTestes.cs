/*
 * Exercises parts of the agent through Guardiao and the built vs-agente.exe. It covers how
 * DecidirPorta rewrites the Alvo and Vezes entries of the dictionary it is given, whether
 * PortaAbre sees a real TCP listener, and the exit codes the agent returns for its arguments.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using RalriLor;
using Xunit;

namespace Testes {
  ///As partes do agente que o instalador também usa.
  public class AgenteTestes {
    /// <summary>
    /// Builds the dictionary that DecidirPorta reads and rewrites in place, with both values kept
    /// as strings.
    /// </summary>
    static Dictionary<string, string> Prop(string alvo, string vezes) { return new Dictionary<string, string> { { "Alvo", alvo }, { "Vezes", vezes } }; }

    [Fact]
    public void DecidirPortaFicaTrocaNaHoraOuDepoisDeTresCiclos() {
      Dictionary<string, string> prop = Prop("443", "2");
      Assert.Equal("", Guardiao.DecidirPorta("21116", false, false, false, false, prop));
      Assert.Equal(Prop("", "0"), prop);
      prop = Prop("443", "2");
      Assert.Equal("", Guardiao.DecidirPorta("21116", true, true, true, false, prop));
      Assert.Equal(Prop("", "0"), prop);

      prop = Prop("", "0");
      Assert.Equal("", Guardiao.DecidirPorta("21116", false, true, true, true, prop));
      Assert.Equal("443", Guardiao.DecidirPorta("21116", false, true, true, false, prop));
      Assert.Equal("", Guardiao.DecidirPorta("21116", false, true, false, true, prop));

      prop = Prop("", "0");
      // Starting empty on port 443, the first two calls return "" and leave Alvo 21116 with Vezes
      // 2. The third identical call then returns 21116.
      Assert.Equal("", Guardiao.DecidirPorta("443", true, false, false, false, prop));
      Assert.Equal("", Guardiao.DecidirPorta("443", true, true, false, false, prop));
      Assert.Equal(Prop("21116", "2"), prop);
      Assert.Equal("21116", Guardiao.DecidirPorta("443", true, false, false, false, prop));

      // Meeting the other port restarts the count: Alvo 21116 with Vezes 2 becomes 443 with Vezes
      // 1.
      prop = Prop("21116", "2");
      Assert.Equal("", Guardiao.DecidirPorta("21116", false, true, false, false, prop));
      Assert.Equal(Prop("443", "1"), prop);
      // A Vezes that is not a number also ends as 1.
      prop = Prop("443", "lixo");
      Assert.Equal("", Guardiao.DecidirPorta("21116", false, true, false, false, prop));
      Assert.Equal("1", prop["Vezes"]);
    }

    [Fact]
    public void PortaAbreSoQuandoAlguemEscuta() {
      TcpListener t = new TcpListener(IPAddress.Loopback, 0);
      t.Start();
      try { Assert.True(Guardiao.PortaAbre("127.0.0.1", ((IPEndPoint)t.LocalEndpoint).Port)); }
      finally { t.Stop(); }
      // Nothing listens on PortaLivre's port once it returns, so the check must give false.
      Assert.False(Guardiao.PortaAbre("127.0.0.1", Apoio.PortaLivre()));
    }

    [Fact]
    public void MouseDoAgenteComMouseSai0() {
      Assert.Equal(0, Apoio.Rodar(Path.Combine(Apoio.Saida, "vs-agente.exe"), "mouse"));
      Assert.Equal(1, Apoio.Rodar(Path.Combine(Apoio.Saida, "vs-agente.exe"), "outro"));
    }
  }
}
