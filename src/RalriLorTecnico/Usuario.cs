/*
 * Prepares a Windows user's profile for the helper and then installs it, with each public step
 * taking a Perfil that supplies every folder path. Preparar runs first: it can end old helper
 * script windows and pointer processes, drops the helper's saved login unless the user signed in
 * with an account, strips the login from the remote-desktop tool's local config and removes old
 * desktop shortcuts aimed at that tool. Preferencias then writes the tool's viewing settings, and
 * SalvarLogin stores the new login under DPAPI. InstalarTelaNova and IniciarComOWindows place the
 * helper, its launcher and the pointer program, and create their shortcuts. Failures while
 * deleting are logged and skipped, while a missing helper or launcher is raised as
 * InvalidOperationException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RalriLorTecnico
{
    public static class Usuario
    {
        private static Action<string> aoRegistrar;

        /// <summary>
        /// Called through kernel32 so the path can name an alternate data stream; SemMarca, its
        /// only caller, ignores the returned bool.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFile(string nome);
        /// <summary>
        /// Resets attributes to Normal on a folder and everything below it, depth first by
        /// recursion, so that a recursive Directory.Delete does not fail on a read-only entry.
        /// </summary>
        private static void Liberar(DirectoryInfo pasta)
        {
            // Um ponto de reanalise nao passa da fronteira: a parte de fora a gente
            // apaga como esta, sem se meter com o que esta na outra ponta.
            if ((pasta.Attributes & FileAttributes.ReparsePoint) != 0) return;
            pasta.Attributes = FileAttributes.Normal;
            foreach (FileInfo f in pasta.GetFiles())
            {
                f.Attributes = FileAttributes.Normal;
            }
            foreach (DirectoryInfo sub in pasta.GetDirectories())
            {
                Liberar(sub);
            }
        }

        /// <summary>
        /// Deletes a folder tree or a single file, whichever the path is; a path that exists as
        /// neither does nothing. Any exception, such as a file held open by another process, is
        /// only reported through log, so callers always continue.
        /// </summary>
        private static void Apagar(string caminho, Action<string> log)
        {
            try
            {
                if (Directory.Exists(caminho))
                {
                    Liberar(new DirectoryInfo(caminho));
                    // Runs only after Liberar, so read-only entries no longer block the recursive
                    // delete.
                    Directory.Delete(caminho, true);
                }
                else if (File.Exists(caminho))
                {
                    // A read-only file would make File.Delete throw, so the attribute is reset
                    // first.
                    File.SetAttributes(caminho, FileAttributes.Normal);
                    File.Delete(caminho);
                }
            }
            catch (Exception e)
            {
                log("[!] Não consegui apagar " + caminho + ": " + e.Message);
            }
        }

        public static void SemMarca(string arquivo)
        {
            // ":Zone.Identifier" é um "fluxo alternativo": uma segunda gaveta ligada ao
            // MESMO arquivo, onde o Windows guarda de onde ele veio (baixado da internet
            // ou de outro PC). Apagar ela poupa o aviso de "Atenção" a cada abertura. É
            // OPCIONAL: se falhar, como em pastas com o Controlled Folder Access, segue.
            DeleteFile(arquivo + ":Zone.Identifier");
        }

        /// <summary>
        /// Decides from a command line whether a process is an old helper screen. For
        /// powershell.exe the script names must carry the .ps1 extension, so "vs-tecnico.ps1"
        /// matches but "vs-tecnico.txt" does not; for any other process name the bare names are
        /// enough. Matching ignores case, and a null command line is treated as empty and never
        /// matches.
        /// </summary>
        public static bool EhTelaAntiga(string processo, string comando)
        {
            string marca = processo.Equals("powershell.exe", StringComparison.OrdinalIgnoreCase)
                ? @"vs-tecnico\.ps1|vs-mouse\.ps1"
                : "vs-tecnico|vs-mouse";
            return System.Text.RegularExpressions.Regex.IsMatch(comando ?? "", marca,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Reads a shortcut's target through the WScript.Shell COM object by late binding; COM
        /// failures propagate to the caller.
        /// </summary>
        private static string AlvoDoAtalho(string lnk)
        {
            object sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            object a = sh.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
            return (string)a.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, a, new object[0]);
        }

        /// <summary>
        /// Removes VsDesk.lnk from each given folder only when its target ends with the tool's
        /// executable name, so a shortcut with the same name that points elsewhere is kept. Null or
        /// empty folders are skipped, and an error on one shortcut is swallowed so the remaining
        /// folders are still checked.
        /// </summary>
        public static void ApagarIconesVsDesk(System.Collections.Generic.IEnumerable<string> pastas, Action<string> log)
        {
            foreach (string p in pastas)
            {
                if (string.IsNullOrEmpty(p)) continue;
                string lnk = Path.Combine(p, "VsDesk.lnk");
                try
                {
                    if (File.Exists(lnk) && AlvoDoAtalho(lnk).EndsWith("RustDesk.exe", StringComparison.OrdinalIgnoreCase))
                        Apagar(lnk, log);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// mexerEmProcessos gates every process kill and the pauses after them; when it is false,
        /// only files are touched. entrouComConta keeps login.dat when the user signed in with an
        /// account.
        /// </summary>
        public static void Preparar(Perfil p, bool mexerEmProcessos, bool entrouComConta, Action<string> log)
        {
            if (mexerEmProcessos)
            {
                foreach (string nome in new string[] { "powershell.exe", "wscript.exe" })
                {
                    foreach (Tuple<int, string, int> c in Processos.Listar(nome))
                    {
                        // Item2 is the command line checked by EhTelaAntiga, and Item1 is the id
                        // passed to Processos.Encerrar.
                        if (EhTelaAntiga(nome, c.Item2)) Processos.Encerrar(c.Item1);
                    }
                }
                // Every vs-ponteiro.exe is ended without a command-line check, so the later copy
                // to that name in InstalarTelaNova is less likely to meet a file in use.
                foreach (Tuple<int, string, int> c in Processos.Listar("vs-ponteiro.exe"))
                    Processos.Encerrar(c.Item1);
                // Gives the ended processes time to exit before their files are touched.
                Thread.Sleep(1000);
            }

            if (!entrouComConta) Apagar(Path.Combine(p.Dados, "login.dat"), log);
            string configLocal = Path.Combine(p.ConfigRustDesk, "RustDesk_local.toml");
            if (File.Exists(configLocal))
            {
                // While Janelas.Sessoes reports more than zero, the tool's config is left alone.
                // When mexerEmProcessos is false, this check is skipped and the file is edited
                // anyway.
                if (mexerEmProcessos && Janelas.Sessoes() > 0)
                {
                    log("[!] Atendimento aberto: o login antigo do programa de acesso NÃO foi tirado.");
                }
                else
                {
                    if (mexerEmProcessos)
                    {
                        foreach (Tuple<int, string, int> rd in Processos.Listar("rustdesk.exe"))
                        {
                            // Only instances for which Processos.SemPrograma returns an empty
                            // string are ended.
                            if (Processos.SemPrograma(rd.Item2) == "") Processos.Encerrar(rd.Item1);
                        }
                        Thread.Sleep(800);
                    }
                    try
                    {
                        // The whole file is read, filtered by Toml.SemLogin and rewritten as UTF-8
                        // without a byte-order mark. A failure at either end is logged, and the
                        // method goes on.
                        File.WriteAllLines(configLocal, Toml.SemLogin(File.ReadAllLines(configLocal)), new UTF8Encoding(false));
                        log("Login antigo do programa de acesso removido.");
                    }
                    catch (Exception e)
                    {
                        log("[!] Não consegui tirar o login antigo do programa de acesso: " + e.Message);
                    }
                }
            }

            string[] pastas = new string[] { p.Desktop, p.DesktopPublico, p.Programs, p.ProgramsPublico };
            // The empty lambda discards shortcut-removal messages here.
            ApagarIconesVsDesk(pastas, s => { });
        }

        /// <summary>
        /// Ends the tool only where Item3 equals this process's SessionId, so instances in other
        /// users' sessions keep running, then writes the viewing settings. The two Toml.Gravar
        /// calls differ in their boolean argument: false for the default file and true for the
        /// local one.
        /// </summary>
        public static void Preferencias(Perfil p, bool mexerEmProcessos)
        {
            if (mexerEmProcessos)
            {
                int sessao = Process.GetCurrentProcess().SessionId;
                foreach (Tuple<int, string, int> rd in Processos.Listar("rustdesk.exe"))
                {
                    if (rd.Item3 == sessao) Processos.Encerrar(rd.Item1);
                }
                Thread.Sleep(1000);
            }
            Toml.Gravar(Path.Combine(p.ConfigRustDesk, "RustDesk_default.toml"), false,
                "view_style", "adaptive",
                "image_quality", "balanced",
                "codec-preference", "auto");
            Toml.Gravar(Path.Combine(p.ConfigRustDesk, "RustDesk_local.toml"), true,
                "enable-open-new-connections-in-tabs", "N");
        }

        /// <summary>
        /// Joins user name and password with a newline, encodes them as UTF-8 and writes the DPAPI
        /// blob to login.dat, replacing any earlier one. This is the same file Preparar deletes
        /// when the user did not sign in with an account.
        /// </summary>
        public static void SalvarLogin(Perfil p, Conta c)
        {
            Directory.CreateDirectory(p.Dados);
            // O CurrentUser amarra a proteção ao perfil deste Windows.
            byte[] blob = System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(c.Usuario + "\n" + c.Senha), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            File.WriteAllBytes(Path.Combine(p.Dados, "login.dat"), blob);
        }

        /// <summary>
        /// Creates or overwrites a shortcut through WScript.Shell, creating its parent folder
        /// first. A given icon uses index 0 of that file. janela is the shell window style; callers
        /// pass 1 for a normal window and 7 for minimized.
        /// </summary>
        private static void Atalho(string lnk, string alvo, string argumentos, string pasta, string icone, string descricao, int janela)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            object sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            object a = sh.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
            a.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, a, new object[] { alvo });
            a.GetType().InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, a, new object[] { argumentos });
            a.GetType().InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, a, new object[] { pasta });
            if (icone != null) a.GetType().InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, a, new object[] { icone + ",0" });
            a.GetType().InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, a, new object[] { descricao });
            a.GetType().InvokeMember("WindowStyle", System.Reflection.BindingFlags.SetProperty, null, a, new object[] { janela });
            a.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, a, new object[0]);
        }

        /// <summary>
        /// Opens the file read-only while letting other readers share it, and leaves the hashing to
        /// Nucleo.Sha256; the stream is closed even if hashing throws.
        /// </summary>
        public static string Sha256Arquivo(string arquivo)
        {
            using (FileStream fs = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read))
                return Nucleo.Sha256(fs);
        }

        public static void InstalarTelaNova(Perfil p, TelaBaixada tela, string esteExe, Action<string> log)
        {
            string nova = p.TelaNova;
            Directory.CreateDirectory(nova);

            RalriLor.Atualiza.Instalacao instalacao = new RalriLor.Atualiza.Instalacao(
                nova, Nucleo.ChavePublica, "desk-atende");
            RalriLor.Atualiza.Estado estado = instalacao.Carregar();
            // The installed version is kept only when it is present, passes Integra, and Comparar
            // against the downloaded version returns zero or more.
            if (estado.Atual != "" && instalacao.Integra(estado.Atual)
                && RalriLor.Atualiza.Versoes.Comparar(estado.Atual, tela.Versao) >= 0)
            {
                log("A CYLARIA Desk Atende " + estado.Atual + " já estava instalada e íntegra: foi mantida.");
            }
            else
            {
                // A Recusado from Receber is rethrown as InvalidOperationException carrying its
                // message.
                try { instalacao.Receber(tela.Pasta); }
                catch (RalriLor.Atualiza.Recusado e) { throw new InvalidOperationException("Não consegui instalar a tela da CYLARIA Desk Atende: " + e.Message); }
                // Reloading the state tells whether the received version became current now or
                // waits for the next start.
                log(instalacao.Carregar().Atual == tela.Versao
                    ? "CYLARIA Desk Atende " + tela.Versao + " instalada."
                    : "CYLARIA Desk Atende " + tela.Versao + " recebida: ela entra na próxima vez que você abrir.");
            }

            string ligador = Path.Combine(nova, "CYLARIA-Ligador.exe");
            byte[] bytes = Nucleo.Ligador.Invoke();
            // No bytes, or fewer than 1024, is treated as the launcher missing from this
            // installer.
            if (bytes == null || bytes.Length < 1024)
                throw new InvalidOperationException("Este instalador veio sem o CYLARIA-Ligador.exe. Baixe o instalador de novo.");
            // Comparing hashes skips the rewrite when the launcher on disk already matches the
            // embedded bytes.
            bool atual = File.Exists(ligador) && Sha256Arquivo(ligador) == Nucleo.Sha256(new MemoryStream(bytes));
            if (!atual)
            {
                try
                {
                    // Writing to a .novo file first means the old launcher is removed only after
                    // the new bytes are fully on disk.
                    string novo = ligador + ".novo";
                    File.WriteAllBytes(novo, bytes);
                    if (File.Exists(ligador)) File.Delete(ligador);
                    File.Move(novo, ligador);
                }
                catch (IOException e)
                {
                    // If the write fails but a launcher already exists, the old one is kept and
                    // only logged; with no launcher at all, the install stops.
                    if (!File.Exists(ligador)) throw new InvalidOperationException("Não consegui gravar o CYLARIA-Ligador.exe: " + e.Message);
                    log("[!] O CYLARIA-Ligador.exe está em uso: foi mantido o que já estava aí.");
                }
            }
            string ponteiro = Path.Combine(nova, "vs-ponteiro.exe");
            // Copies this running program as the pointer program, replacing any earlier copy, and
            // strips its download mark. An IOException is fatal only when no copy exists yet.
            try { File.Copy(esteExe, ponteiro, true); SemMarca(ponteiro); }
            catch (IOException e)
            {
                if (!File.Exists(ponteiro)) throw new InvalidOperationException("Não consegui gravar o programa do ponteiro: " + e.Message);
            }

            // The desktop shortcut opens the launcher in a normal window; the startup shortcut
            // runs the pointer minimized, with the argument mouse.
            Atalho(Path.Combine(p.Desktop, "CYLARIA Desk Atende.lnk"), ligador, "",
                nova, ligador, "CYLARIA Solutions - CYLARIA Desk Atende", 1);
            Atalho(Path.Combine(p.Startup, "CYLARIA Ponteiro.lnk"), ponteiro, "mouse",
                nova, null, "CYLARIA Solutions - ponteiro do mouse (só age se o Windows não vê mouse)", 7);
            log("Atalho \"CYLARIA Desk Atende\" criado na área de trabalho.");
        }

        /// <summary>
        /// Adds a minimized startup shortcut to the launcher at the path InstalarTelaNova uses,
        /// without checking that the launcher exists, then removes the older helper's startup
        /// shortcut if present.
        /// </summary>
        public static void IniciarComOWindows(Perfil p, Action<string> log)
        {
            string ligador = Path.Combine(p.TelaNova, "CYLARIA-Ligador.exe");
            Atalho(Path.Combine(p.Startup, "CYLARIA Desk Atende.lnk"), ligador, "",
                p.TelaNova, ligador, "CYLARIA Solutions - CYLARIA Desk Atende (inicia com o Windows)", 7);
            string antigo = Path.Combine(p.Startup, "CYLARIA Tecnico.lnk");
            if (File.Exists(antigo))
            {
                Apagar(antigo, log);
                // Only the startup shortcut goes away. This message is logged even when Apagar
                // failed and logged an error.
                log("A CYLARIA Técnico continua instalada, mas não abre mais junto com o Windows.");
            }
        }
    }
}
