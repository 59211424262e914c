/*
 * The agent's watchdog cycle: keeps the remote-access program's service installed and running and
 * keeps the program on the server port that the network lets through, as Administrador.AjustarPorta
 * does for the technician's PC. A switch needs the same port to come out three cycles in a row,
 * counted in porta.cfg, unless the agent is being installed; none happens during a remote session.
 * What it changes is logged to guardiao.log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;

namespace RalriLor {
  static class Guardiao {
    ///Anota uma linha no guardiao.log. Nunca falha.
    public static void L(string texto) {
      try {
        Directory.CreateDirectory(Sis.Dir);
        File.AppendAllText(Path.Combine(Sis.Dir, "guardiao.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " " + texto + Environment.NewLine);
      } catch (Exception) { }
    }

    ///A porta do servidor aceita conexão em até 5 s.
    public static bool PortaAbre(string servidor, int porta) {
      try {
        using (TcpClient c = new TcpClient()) {
          IAsyncResult r = c.BeginConnect(servidor, porta, null, null);
          if (!r.AsyncWaitHandle.WaitOne(5000)) return false;
          c.EndConnect(r); return true;
        }
      } catch (Exception) { return false; }
    }

    ///Há sessão remota passando pelo relay (porta 21117) agora. Sem a consulta: não.
    public static bool EmAtendimento() {
      try {
        foreach (TcpConnectionInformation c in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
          if (c.State == TcpState.Established && c.RemoteEndPoint.Port == 21117) return true;
      } catch (Exception) { }
      return false;
    }

    ///A porta para onde trocar, ou "" para ficar na atual. prop guarda Alvo e Vezes entre os ciclos.
    public static string DecidirPorta(string atual, bool simples, bool direta, bool instalando, bool atendendo, Dictionary<string, string> prop) {
      string boa = simples ? "21116" : direta ? "443" : "";
      if (boa == "" || boa == atual) { prop["Alvo"] = ""; prop["Vezes"] = "0"; return ""; }
      // Trocar reinicia o serviço do programa de acesso e derrubaria o atendimento.
      if (atendendo) return "";
      if (instalando) return boa;
      string alvo, texto; int vezes;
      prop.TryGetValue("Alvo", out alvo); prop.TryGetValue("Vezes", out texto);
      if (alvo != boa || !int.TryParse(texto, out vezes)) vezes = 0;
      vezes++;
      prop["Alvo"] = boa; prop["Vezes"] = vezes.ToString();
      return vezes >= 3 ? boa : "";
    }

    ///`rustdesk --option X` devolve o valor; `--option X Y` grava.
    public static string Opcao(string nome) { int c; return Sis.Rodar(Sis.Exe, "--option " + nome, 30, out c); }
    public static void Definir(string nome, string valor) { Sis.Rodar(Sis.Exe, "--option " + nome + " " + Sis.Q(valor), 30); }

    ///Instala o serviço do programa de acesso se falta e o liga; `parar` o para antes.
    static void Ligar(bool parar) {
      ServiceController s = Sis.Servico("RustDesk");
      if (s == null) { Sis.Rodar(Sis.Exe, "--install-service", 60); Thread.Sleep(10000); s = Sis.Servico("RustDesk"); }
      if (s == null) throw new InvalidOperationException("o serviço RustDesk não existe");
      using (s) {
        if (parar && s.Status != ServiceControllerStatus.Stopped) { s.Stop(); s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60)); }
        s.Refresh();
        if (s.Status == ServiceControllerStatus.Stopped) { s.Start(); s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60)); }
      }
    }

    public static void Ciclo(bool reiniciar) {
      if (!File.Exists(Sis.Exe)) { L("sem o programa de acesso: nada a fazer"); return; }
      Ligar(reiniciar);
      string servidor = Opcao("custom-rendezvous-server");
      if (servidor == "") return;
      string cfg = Path.Combine(Sis.Dir, "porta.cfg");
      Dictionary<string, string> prop = Sis.LerCfg(cfg);
      string atual = Opcao("allow-websocket") == "Y" ? "443" : "21116";
      bool simples = PortaAbre(servidor, 21116) && PortaAbre(servidor, 21117);
      bool direta = !simples && PortaAbre(servidor, 443);
      string preferida = DecidirPorta(atual, simples, direta, reiniciar, EmAtendimento(), prop);
      if (preferida != "") {
        Definir("allow-websocket", preferida == "443" ? "Y" : "N");
        Ligar(true);
        L("porta de acesso -> " + preferida);
        prop["Alvo"] = ""; prop["Vezes"] = "0";
      }
      Directory.CreateDirectory(Sis.Dir);
      File.WriteAllLines(cfg, new string[] { "Alvo=" + Sis.V(prop, "Alvo"), "Vezes=" + Sis.V(prop, "Vezes") });
    }
  }
}
