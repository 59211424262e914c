/*
 * Installs and configures a remote-access program from a hash-checked zip, then keeps it on
 * whichever server port the network lets through. Instalar extracts the package, installs the
 * program and its Windows service, and writes the server, relay, key and API options through the
 * program's own `--option` command line. It then copies the running executable into its own folder
 * and registers it as a service. That service's ServicoPorta loop calls AjustarPorta on a timer.
 * AjustarPorta tests ports 21116/21117 and 443 and may switch the program, unless a support
 * session appears to be active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;

namespace RalriLorTecnico
{
    // O que o administrador faz: instala o programa de acesso, grava o servidor e
    // a chave e mantem o programa na porta que a rede deixa passar.
    public static class Administrador
    {
        private const string TarefaAntiga = "CYLARIA Remoto Tecnico Porta";
        static readonly string ProgramFiles =
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        static readonly string Exe = Path.Combine(ProgramFiles, @"RustDesk\rustdesk.exe");
        static readonly string Dados = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CYLARIA-Remoto-Tecnico");

        /// <summary>
        /// Starts a hidden process and waits up to `segundos`; returns its exit code, or -1 when it
        /// is still running at the timeout, in which case it is left running.
        /// </summary>
        static int Rodar(string arquivo, string argumentos, int segundos)
        {
            var p = Process.Start(new ProcessStartInfo(arquivo, argumentos)
                {UseShellExecute = false, CreateNoWindow = true});
            try { return p.WaitForExit(segundos * 1000) ? p.ExitCode : -1; }
            finally { if (p != null) p.Dispose(); }
        }

        // `rustdesk --option X` devolve o valor; `--option X Y` grava.
        private static string Opcao(string chave)
        {
            // Output lines arrive on a thread-pool thread through the event, so every access to
            // the builder is locked.
            var saida = new StringBuilder();
            var psi = new ProcessStartInfo(Exe, "--option " + chave)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true
            };

            using (var p = Process.Start(psi))
            {
                p.OutputDataReceived += delegate(object o, DataReceivedEventArgs a)
                {
                    if (a.Data != null) lock (saida) saida.AppendLine(a.Data);
                };
                p.BeginOutputReadLine();
                // The extra 200 ms lets the last asynchronous output lines arrive after exit. On a
                // 30 s timeout the process is killed and whatever was read so far is returned.
                if (p.WaitForExit(30000)) System.Threading.Thread.Sleep(200);
                else p.Kill();
                lock (saida) return saida.ToString().Trim();
            }
        }

        /// <summary>
        /// Writes one option by running the program with the value quoted as a single argument; the
        /// exit code is ignored, so callers check the result with Opcao.
        /// </summary>
        private static void Definir(string chave, string valor)
        {
            // Aspas pela regra do Windows: barras antes de aspa dobram e a aspa vira \".
            string escapado = Regex.Replace(valor ?? "", @"(\\*)""", "$1$1\\\"");
            // Trailing backslashes are doubled because the closing quote follows them, e.g.
            // `C:\dir\` becomes `C:\dir\\`, and `a\"b` from the step above becomes `a\\\"b`.
            escapado = Regex.Replace(escapado, @"(\\+)$", "$1$1");
            Rodar(Exe, "--option " + chave + " \"" + escapado + "\"", 30);
        }

        static ServiceController Servico()
        {
            foreach (var s in ServiceController.GetServices())
                if (s.ServiceName.Equals("RustDesk", StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        // Reinicia o servico do programa de acesso. `parar` para o servico antes.
        // Devolve se ligou o programa (o chamador espera ele levar o servidor novo).
        static bool Reiniciar(bool parar)
        {
            // Both waits below throw a timeout exception after 60 s, so a service that never
            // reaches the state aborts the caller.
            var s = Servico();
            if (s == null) throw new InvalidOperationException("o serviço da CYLARIA Desk Atende (programa de acesso) não existe");
            if (parar && s.Status != ServiceControllerStatus.Stopped)
            {
                s.Stop(); s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
            }
            s.Refresh();
            // Reached with parar false and the service already running: nothing is started and
            // false is returned, so Instalar skips its extra pause.
            if (s.Status == ServiceControllerStatus.Running) return false;
            // A service already starting is not started again, because Start on it would fail; the
            // method only waits for it.
            if (s.Status != ServiceControllerStatus.StartPending) s.Start();
            s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
            return true;
        }

        /// <summary>
        /// Command-line flags of a client that opens a connection; any process showing one counts
        /// as a session at once.
        /// </summary>
        private static readonly Regex padrao = new Regex(
            @"--(connect|file-transfer|view-camera|port-forward|rdp)\b");
        /// <summary>
        /// Background roles (service, server, tray, connection manager); they need surrounding
        /// whitespace or end of text, so `--server` matches but `--serverx` does not.
        /// </summary>
        private static readonly Regex servicoPadrao = new Regex(
            @"\s--(service|server|tray|cm|cm-no-ui)(?=\s|$)");

        // Processos do VsDesk: [pid, linha de comando, sessao]. `comConexao` e quem
        // tem conexao para fora agora (null: confia so na linha de comando).
        public static bool EmSessao(IEnumerable<Tuple<int, string, int>> processos, ICollection<int> comConexao)
        {
            // Example: pid 900 in session 1 with `rustdesk.exe` and no role flag counts only if
            // 900 has an outside connection, or if comConexao is null. A session-0 process counts
            // only through the connect-style flags.
            foreach (var p in processos)
            {
                var linha = p.Item2 ?? "";
                if (padrao.IsMatch(linha)) return true;
                if (p.Item3 != 0 && !servicoPadrao.IsMatch(linha) &&
                    (comConexao == null || comConexao.Contains(p.Item1))) return true;
            }
            return false;
        }

        // Quem tem conexao TCP estabelecida para fora; null se a consulta falhar.
        public static HashSet<int> ComConexaoParaFora()
        {
            try
            {
                var ids = new HashSet<int>();
                using (var cx = new ManagementObjectSearcher(@"root\StandardCimv2",
                    "SELECT OwningProcess, RemoteAddress FROM MSFT_NetTCPConnection WHERE State=5"))
                foreach (var o in cx.Get())
                {
                    // 127.* e ::1 sao conexoes locais: nao contam.
                    var remoto = Convert.ToString(o["RemoteAddress"]);
                    // Only the local addresses tested here are skipped; every other remote address
                    // marks the owning process.
                    if (!remoto.StartsWith("127.") && remoto != "::1")
                        ids.Add(Convert.ToInt32(o["OwningProcess"]));
                }
                return ids;
            }
            catch (Exception) { return null; } // sem a classe: confia so na linha de comando
        }

        // Maquina com o cliente CYLARIA Remoto instalado.
        static bool TemClienteVS()
        {
            return File.Exists(Path.Combine(ProgramFiles, @"CYLARIA-Remoto\vs-agente.exe")) ||
                   File.Exists(Path.Combine(ProgramFiles, @"CYLARIA-Remoto\guardiao.ps1"));
        }

        // Comandos do sc.exe que criam (ou reconfiguram) o servico da porta.
        public static string[] ComandosServico(string exe, bool jaExiste)
        {
            // Returns the sc.exe arguments in a fixed order: create/config, description, failure
            // actions. InstalarServicoVS checks only the first command's exit code.
            const string Nome = "RalriLorTecnico";
            // The sc.exe syntax needs the space after each `=`; binPath passes the `servico`
            // argument so the copy starts as the service.
            return new[]
            {
                (jaExiste ? "config " : "create ") + Nome + " binPath= "
                    + RalriLor.Sis.Q("\"" + exe + "\" servico")
                    + " start= auto DisplayName= " + RalriLor.Sis.Q("CYLARIA Remoto Tecnico"),
                "description " + Nome + " " + RalriLor.Sis.Q(
                    "CYLARIA Solutions: mantem o VsDesk do tecnico na porta que a rede deixa passar (21116 ou 443)."),
                "failure " + Nome + " reset= 86400 actions= restart/60000/restart/60000/restart/60000"
            };
        }

        // O servico da porta, se existir.
        static ServiceController ServicoVS()
        {
            foreach (var s in ServiceController.GetServices())
                if (s.ServiceName.Equals("RalriLorTecnico", StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        // Para o servico da porta e encerra as outras copias do `vs-porta.exe`,
        // para que o arquivo possa ser trocado.
        private static void PararServicoVS()
        {
            var s = ServicoVS();
            if (s != null && s.Status != ServiceControllerStatus.Stopped)
            {
                try
                {
                    if (s.Status != ServiceControllerStatus.StopPending) s.Stop();
                    s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                }
                catch (Exception) { }
            }
            // The current process is excluded so that an installer launched from the service's
            // copy does not end itself.
            foreach (var p in Processos.Listar("vs-porta.exe"))
                if (p.Item1 != Process.GetCurrentProcess().Id) Processos.Encerrar(p.Item1);
        }

        private static bool InstalarServicoVS(string exe, Action<string> log)
        {
            string sc = Path.Combine(Environment.SystemDirectory, "sc.exe");
            // `config` is used when the service exists, so reinstalling reconfigures it instead of
            // failing on create.
            string[] cmd = ComandosServico(exe, ServicoVS() != null);
            int c0 = Rodar(sc, cmd[0], 60);
            if (c0 != 0) { log("[!] Nao consegui criar o servico CYLARIA Remoto Tecnico (codigo " + c0 + ")."); return false; }
            Rodar(sc, cmd[1], 60);
            Rodar(sc, cmd[2], 60);

            var s = ServicoVS();
            if (s == null) { log("[!] O servico CYLARIA Remoto Tecnico nao apareceu."); return false; }
            if (s.Status != ServiceControllerStatus.Running)
            {
                s.Start();
                s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
            }
            log("Servico CYLARIA Remoto Tecnico rodando (porta 21116 ou 443).");
            return true;
        }

        /// <summary>
        /// Appends a timestamped line to porta.log; any I/O error is swallowed so logging never
        /// stops the caller.
        /// </summary>
        public static void Anotar(string texto)
        {
            try
            {
                Directory.CreateDirectory(Dados);
                File.AppendAllText(Path.Combine(Dados, "porta.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " " + texto + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Key prefixes of the two lines written to porta.cfg, in the order AjustarPorta writes
        /// them.
        /// </summary>
        static readonly string[] chavesCfg = { "Alvo=", "Vezes=" };

        // A porta desta maquina: a que o servidor deste PC usa com a rede atual, testada.
        // `instalando`: a operacao queria esta maquina ligada - troca na hora.
        public static string AjustarPorta(bool instalando)
        {
            // Sem o programa de acesso nao ha o que ajustar; com o cliente CYLARIA Remoto
            // a porta ja e ajustada por ele.
            if (!File.Exists(Exe) || TemClienteVS()) return "";
            // Returns "" (no adjustment) when no server is set or the API server is not HTTPS.
            var servidor = Opcao("custom-rendezvous-server");
            if (servidor == "" || !Opcao("api-server").StartsWith("https://",
                StringComparison.OrdinalIgnoreCase)) return "";
            Directory.CreateDirectory(Dados);
            string cfg = Path.Combine(Dados, "porta.cfg");
            var prop = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Reads `key=value` lines from the previous run. Lines without `=` or starting with it
            // are ignored, and a repeated key keeps its last value.
            if (File.Exists(cfg))
                foreach (var l in File.ReadAllLines(cfg))
                {
                    int i = l.IndexOf('=');
                    if (i > 0) prop[l.Substring(0, i)] = l.Substring(i + 1);
                }
            // The current port follows the websocket option: "Y" means 443, anything else,
            // including empty output, means 21116.
            string atual = Opcao("allow-websocket") == "Y" ? "443" : "21116";

            // The direct mode needs both 21116 and 21117 open. Port 443 is only tested when that
            // fails, because `&&` short-circuits.
            bool simples = RalriLor.Guardiao.PortaAbre(servidor, 21116) &&
                RalriLor.Guardiao.PortaAbre(servidor, 21117);
            bool direta = !simples && RalriLor.Guardiao.PortaAbre(servidor, 443);

            // A session is assumed when either the other check or the process scan reports one.
            // The scan falls back to command lines when the connection query returns null.
            bool atendendo = RalriLor.Guardiao.EmAtendimento() ||
                             Administrador.EmSessao(Processos.Listar("rustdesk.exe"),
                                                    Administrador.ComConexaoParaFora());
            // An empty result keeps the current port; prop carries the Alvo/Vezes counters in and
            // may be changed by the call.
            string preferida = RalriLor.Guardiao.DecidirPorta(atual, simples, direta, instalando,
                atendendo, prop);
            if (preferida != "")
            {
                // Switching restarts the program's service so it reconnects with the new option,
                // and resets the counters.
                Definir("allow-websocket", preferida == "443" ? "Y" : "N");
                Reiniciar(true);
                atual = preferida;
                prop["Alvo"] = ""; prop["Vezes"] = "0";
                Anotar("porta de acesso -> " + preferida);
            }

            string alvo, vezes;
            prop.TryGetValue("Alvo", out alvo);
            prop.TryGetValue("Vezes", out vezes);
            // porta.cfg is rewritten on every call; a missing key is written as an empty value,
            // e.g. `Vezes=`.
            File.WriteAllLines(cfg, new[] {chavesCfg[0] + alvo, chavesCfg[1] + vezes});
            return atual;
        }

        public static void Instalar(string zip, Action<string> log)
        {
            // A GUID-named folder keeps concurrent runs apart; the finally block below removes it
            // even on failure.
            var pasta = Path.Combine(Environment.GetEnvironmentVariable("windir"),
                              "Temp\\VSTec-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var fs = new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The whole package is hashed before anything is extracted; a mismatch aborts
                    // before any change to the machine.
                    if (Nucleo.Sha256(fs) != "e7100404f263129c8e49960e210768b479f4fde725a3f1fcbcbbfd89ecd38f68")
                        throw new InvalidOperationException("o pacote nao confere com este instalador (SHA-256)");
                    // Hashing read the stream to its end, so it is rewound. The archive leaves the
                    // stream open, and the outer using disposes it.
                    fs.Position = 0;
                    using (var pacote = new ZipArchive(fs, ZipArchiveMode.Read, true))
                        Nucleo.Extrair(pacote, pasta);
                }

                var cfg = Config.Ler(File.ReadAllLines(Path.Combine(pasta, "CONFIG-CLIENTE.txt")));
                if (cfg.Servidor == "" || cfg.Chave == "") throw new InvalidOperationException("pacote sem servidor/chave");
                var perfil = Perfil.DoUsuario();
                Usuario.ApagarIconesVsDesk(new[] { perfil.DesktopPublico, perfil.ProgramsPublico }, log);

                if (!File.Exists(Exe))
                {
                    var msis = Directory.GetFiles(pasta, "rustdesk-*.msi");
                    if (msis.Length == 0) throw new InvalidOperationException("o pacote não tem o instalador do programa de acesso");
                    int c = Rodar(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i \"" + msis[0] + "\" /qn /norestart", 600);
                    // msiexec may return before the executable exists, so this polls up to 90 s;
                    // the failure message includes msiexec's code.
                    for (int i = 0; i < 90 && !File.Exists(Exe); i++) System.Threading.Thread.Sleep(1000);
                    if (!File.Exists(Exe)) throw new InvalidOperationException("a instalação do programa de acesso não terminou (codigo " + c + ")");
                    System.Threading.Thread.Sleep(8000);
                }
                if (Servico() == null) { Rodar(Exe, "--install-service", 60); System.Threading.Thread.Sleep(10000); }
                if (Reiniciar(false)) System.Threading.Thread.Sleep(5000);
                log("Programa de acesso da CYLARIA Desk Atende instalado e serviço rodando.");

                // Server and relay get the same host; the options only apply after the restart
                // below.
                Definir("custom-rendezvous-server", cfg.Servidor);
                Definir("relay-server", cfg.Servidor);
                Definir("key", cfg.Chave);
                Definir("api-server", cfg.Api);
                Definir("allow-auto-update", "Y");
                Reiniciar(true);
                System.Threading.Thread.Sleep(5000);
                // The server option is read back after 5 s to confirm the write took effect; a
                // mismatch is only logged.
                string confere = Opcao("custom-rendezvous-server");
                log(confere == cfg.Servidor ? "Servidor CYLARIA configurado." : "[!] Confira em Configuracoes > Rede.");

                // Este programa e copiado para a pasta do servico da porta; a tarefa
                // agendada antiga e removida.
                string euMesmo = Assembly.GetExecutingAssembly().Location;
                string pastaPorta = Path.Combine(ProgramFiles, @"CYLARIA-Remoto-Tecnico");
                string copia = Path.Combine(pastaPorta, "vs-porta.exe");
                Directory.CreateDirectory(pastaPorta);
                string schtasks = Path.Combine(Environment.SystemDirectory, "schtasks.exe");
                // The old scheduled task is ended and deleted; results are ignored, so a missing
                // task is not an error.
                Rodar(schtasks, "/End /TN \"" + TarefaAntiga + "\"", 60);
                Rodar(schtasks, "/Delete /F /TN \"" + TarefaAntiga + "\"", 60);
                // Stops the existing service and other copies before the file below is
                // overwritten.
                PararServicoVS();

                if (TemClienteVS())
                {
                    // O cliente CYLARIA Remoto ja ajusta a porta: remove o servico da porta, se houver.
                    if (ServicoVS() != null) Rodar(Path.Combine(Environment.SystemDirectory, "sc.exe"), "delete RalriLorTecnico", 60);
                    log("Este PC tem o cliente CYLARIA Remoto: a porta ja e ajustada por ele.");
                    return;
                }

                // The copy overwrites the previous one; AjustarPorta runs once with
                // instalando=true before the service starts its own cycles.
                File.Copy(euMesmo, copia, true);
                Usuario.SemMarca(copia);
                string pronto = AjustarPorta(true);
                InstalarServicoVS(copia, log);
                if (pronto != "") log("Porta de acesso deste PC: " + pronto);
            }
            finally { try { Directory.Delete(pasta, true); } catch (Exception) { } }
        }
    }

    // O loop da porta como servico do Windows.
    public sealed class ServicoPorta : System.ServiceProcess.ServiceBase
    {
        public const string Nome = "RalriLorTecnico";
        private readonly Action ciclo;
        private readonly Action<string> anotar;
        private readonly TimeSpan espera, intervalo;
        /// <summary>
        /// Worker thread running Trabalhar; set by Ligar, joined by Desligar.
        /// </summary>
        private System.Threading.Thread linha;
        private readonly System.Threading.ManualResetEvent parar = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Service defaults: first cycle 60 s after start, then every 10 minutes, with errors
        /// logged to porta.log.
        /// </summary>
        public ServicoPorta() : this(() => Administrador.AjustarPorta(false),
            Administrador.Anotar, TimeSpan.FromSeconds(60), TimeSpan.FromMinutes(10))
        { }

        /// <summary>
        /// Lets the cycle, logger and timings be supplied, so the loop can be run without the port
        /// logic.
        /// </summary>
        public ServicoPorta(Action ciclo, Action<string> anotar, TimeSpan espera, TimeSpan intervalo)
        {
            this.ciclo = ciclo; this.anotar = anotar;
            this.espera = espera; this.intervalo = intervalo;
            ServiceName = Nome;
            CanStop = true; CanShutdown = true;
        }

        public void Ligar()
        {
            // Reset lets Ligar run again after Desligar on the same instance.
            parar.Reset();
            linha = new System.Threading.Thread(Trabalhar) { IsBackground = true };
            linha.Start();
        }

        public void Desligar()
        {
            parar.Set();
            // Waits at most 15 s for a cycle in progress. The thread is a background thread, so it
            // cannot keep the process alive.
            if (linha != null) linha.Join(TimeSpan.FromSeconds(15));
        }

        static Action at;

        protected override void OnStart(string[] args) { Ligar(); }
        protected override void OnStop() { Desligar(); }
        protected override void OnShutdown() { Desligar(); }

        private void Trabalhar()
        {
            // WaitOne returns true once parar is set, ending the loop. The first wait uses espera
            // and later ones use intervalo, e.g. 60 s, then every 10 minutes.
            for (TimeSpan wait = espera; !parar.WaitOne(wait); wait = intervalo)
            {
                // An exception in one cycle is logged and the loop keeps running.
                try { ciclo(); }
                catch (Exception e) { anotar("erro no ciclo da porta: " + e.Message); }
            }
        }
    }
}
