/*
 * Installs and removes the agent on a client PC. Instalar reads the server, key and optional API
 * address from a key=value file, installs the remote-access program when it is missing, writes its
 * options, copies this executable to Program Files\CYLARIA-Remoto and registers it as the agent's
 * service, then runs one watchdog cycle. Remover undoes the service and the folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace RalriLor {
  static class Instalacao {
    static string Pasta { get { return Path.Combine(Sis.ProgramFiles, "CYLARIA-Remoto"); } }

    ///O código de saída de `instalar -Dados ARQ`: 0 instalado.
    public static int Instalar(string dados) {
      Dictionary<string, string> d = Sis.LerCfg(dados);
      string servidor = Sis.V(d, "servidor"), chave = Sis.V(d, "chave"), api = Sis.V(d, "api");
      if (servidor == "" || chave == "") { Guardiao.L("instalar: faltam servidor e chave em '" + dados + "'"); return 2; }
      if (api == "") api = "http://" + servidor + ":21114";
      if (!File.Exists(Sis.Exe)) {
        string instalador = Sis.ArquivoRustDesk();
        if (instalador == null) { Guardiao.L("instalar: falta o instalador do programa de acesso (rustdesk-*.exe)"); return 3; }
        Sis.Executar(instalador, "--silent-install", 600);
        for (int i = 0; i < 90 && !File.Exists(Sis.Exe); i++) Thread.Sleep(1000);
        if (!File.Exists(Sis.Exe)) { Guardiao.L("instalar: o programa de acesso não ficou instalado"); return 3; }
      }
      Guardiao.Definir("custom-rendezvous-server", servidor);
      Guardiao.Definir("relay-server", servidor);
      Guardiao.Definir("key", chave);
      Guardiao.Definir("api-server", api);

      // O serviço para antes, para o exe poder ser trocado.
      ServiceController s = Sis.Servico(Programa.NomeServico);
      if (s != null && s.Status != ServiceControllerStatus.Stopped) { s.Stop(); s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60)); }
      string exe = Path.Combine(Pasta, "vs-agente.exe");
      Directory.CreateDirectory(Pasta);
      File.Copy(Assembly.GetExecutingAssembly().Location, exe, true);
      Sis.Sc((s != null ? "config " : "create ") + Programa.NomeServico + " binPath= " + Sis.Q("\"" + exe + "\" servico") + " start= auto");
      Sis.Sc("start " + Programa.NomeServico);
      Guardiao.Ciclo(true);
      Guardiao.L("instalado: servidor " + servidor);
      return 0;
    }

    public static void Remover() {
      Sis.Sc("stop " + Programa.NomeServico);
      Sis.Sc("delete " + Programa.NomeServico);
      Sis.Apagar(Pasta);
      Sis.Apagar(Sis.Dir);
    }
  }
}
