/*
 * Supplies the pieces that install and maintain a remote-support tool. Perfil resolves the current
 * user's and the public shell folders, plus the tool's own folders. Config parses server settings
 * from text lines. Toml rewrites keys in the [options] section of the settings file: Gravar reads
 * and backs up the file, applies each key through Definir and writes it back, and SemLogin drops
 * login keys from a line array. Janelas counts open session windows by title. Processos lists
 * processes by name through WMI, stops them by id and strips the program from a command line.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;

namespace RalriLorTecnico {

    public sealed class Perfil {
        public string AppData, LocalAppData, Desktop, Startup,
                      Programs, DesktopPublico, ProgramsPublico;

        /// <summary>
        /// Reads every folder at call time. The derived paths below need AppData and LocalAppData
        /// set this way, because Path.Combine rejects null.
        /// </summary>
        public static Perfil DoUsuario() {
            return new Perfil {
                AppData         = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                LocalAppData    = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Desktop         = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Startup         = Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Programs        = Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                DesktopPublico  = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                ProgramsPublico = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
            };
        }
        public string Tela         { get { return System.IO.Path.Combine(LocalAppData, "CYLARIA-Remoto-Tecnico"); } }
        public string TelaNova     { get { return System.IO.Path.Combine(LocalAppData, "CYLARIA-Desk-Atende"); } }
        public string Dados        { get { return System.IO.Path.Combine(AppData, "CYLARIA-Remoto-Tecnico"); } }
        public string ConfigRustDesk { get { return System.IO.Path.Combine(AppData, @"RustDesk\config"); } }
    }

    public sealed class Config {
        public string Servidor = "", Chave = "", Api = "";

        /// <summary>
        /// Checks every line against all three patterns. For the ID server the first match wins,
        /// while for key and API URL the last match wins. A value ends at the first whitespace.
        /// </summary>
        public static Config Ler(IEnumerable<string> linhas) {
            var c = new Config();
            foreach (string L in linhas) {
                var m = Regex.Match(L, @"^\s*(Servidor[^:=]*\bID\b|ID Server)[^:=]*[:=]\s*(\S+)", RegexOptions.IgnoreCase);
                if (m.Success && c.Servidor == "") c.Servidor = m.Groups[2].Value;
                m = Regex.Match(L, @"^\s*(Chave|Key)[^:=]*[:=]\s*(\S+)", RegexOptions.IgnoreCase);
                if (m.Success) c.Chave = m.Groups[2].Value;
                m = Regex.Match(L, @"^\s*Servidor API[^:=]*[:=]\s*(http\S+)", RegexOptions.IgnoreCase);
                if (m.Success) c.Api = m.Groups[1].Value;
            }
            if (c.Api == "" && c.Servidor != "") c.Api = "http://" + c.Servidor + ":21114";
            return c;
        }
    }

    public sealed class Conta { public string Usuario = "", Senha = ""; }

    // So as chaves da secao [options] interessam.
    public static class Toml {

        // Escreve/atualiza uma chave em [options]:
        // cria [options] se nao existir,
        // substitui a chave se ja existir, insere no topo da secao se nao.
        public static string[] Definir(string[] linhas, string chave, string valor, bool linhaAntes) {
            // Works on a copy, so the caller's array is never modified.
            var L = new List<string>(linhas);
            string linha = chave + " = '" + valor + "'";
            int opt = L.FindIndex(x => Regex.IsMatch(x, @"^\[options\]\s*$"));
            // linhaAntes adds a blank separator line only when the section has to be created.
            if (opt < 0) { if (linhaAntes) L.Add(""); L.Add("[options]"); opt = L.Count - 1; }
            int fim = opt + 1;
            while (fim < L.Count && !Regex.IsMatch(L[fim], @"^\[.+\]\s*$")) fim++;
            for (int i = opt + 1; i < fim; i++)
                if (Regex.IsMatch(L[i], @"^\s*" + Regex.Escape(chave) + @"\s*=")) { L[i] = linha; return L.ToArray(); }
            // New keys go directly below the header. For example, [options], a = '1', [ui] plus
            // key b with value 2 gives [options], b = '2', a = '1', [ui].
            L.Insert(opt + 1, linha);
            return L.ToArray();
        }

        public static void Gravar(string arquivo, bool linhaAntes, params string[] pares) {
            // Creates the parent folder first, so the write also works on a fresh profile.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(arquivo));
            var ls = new string[0];
            if (System.IO.File.Exists(arquivo)) {
                // backup .bak-vs antes de alterar
                System.IO.File.Copy(arquivo, arquivo + ".bak-vs", true);
                ls = System.IO.File.ReadAllLines(arquivo);
            }
            // Reads pairs as key then value. A trailing key without a value is ignored.
            for (int i = 0; i + 1 < pares.Length; i += 2)
                ls = Definir(ls, pares[i], pares[i + 1], linhaAntes);
            System.IO.File.WriteAllLines(arquivo, ls, new System.Text.UTF8Encoding(false));  // UTF-8 sem BOM
        }

        // access_token e user_info sao as chaves de login; as demais linhas ficam.
        public static string[] SemLogin(string[] linhas) {
            // Filters lines in every section, not only [options], and also matches indented keys.
            return Array.FindAll(linhas,
                delegate(string x) { return !Regex.IsMatch(x, @"^\s*(access_token|user_info)\s*="); });
        }
    }

    internal static class Janelas {
        private delegate bool Cada(IntPtr h, IntPtr l);
        [DllImport("user32.dll")] private static extern bool EnumWindows(Cada cb, IntPtr l);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);

        // Conta as janelas visiveis de sessao do RustDesk (controle remoto e transferencia de arquivos).
        public static int Sessoes() {
            var n = 0;
            // The callback returns true so that enumeration covers all top-level windows. n is
            // updated before EnumWindows returns.
            EnumWindows(delegate(IntPtr h, IntPtr l) {
                if (IsWindowVisible(h)) {
                    var sb = new StringBuilder(300); GetWindowText(h, sb, 300); string t = sb.ToString();
                    if (t.EndsWith(" - Remote Desktop - RustDesk") || t.EndsWith(" - File Transfer - RustDesk")) n++;
                } return true; }, IntPtr.Zero);
            return n;
        }
    }

    internal static class Processos {
        // Listar devolve { pid, linha de comando, sessao }.
        public static List<Tuple<int, string, int>> Listar(string nome) {
            var r = new List<Tuple<int, string, int>>();
            // Escapes backslashes and single quotes for the WQL string literal. A null name is
            // treated as empty.
            string seguro = (nome ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            using (var s = new ManagementObjectSearcher("SELECT ProcessId, CommandLine, SessionId FROM Win32_Process WHERE Name='" + seguro + "'"))
                foreach (ManagementObject p in s.Get())
                    r.Add(Tuple.Create(Convert.ToInt32(p["ProcessId"]), Convert.ToString(p["CommandLine"]), Convert.ToInt32(p["SessionId"])));
            return r;
        }
        public static void Encerrar(int id) {
            // After Kill, waits up to five seconds for exit. Any failure is swallowed, so the
            // caller gets no error.
            try { using (var p = System.Diagnostics.Process.GetProcessById(id)) { p.Kill(); p.WaitForExit(5000); } }
            catch (Exception) { }   // ja encerrado
        }
        public static string SemPrograma(string comando) {
            // Removes the leading program token, quoted or not, and the spaces after it. For
            // example, '"C:\A B\x.exe" --tray' becomes '--tray'. Null gives an empty string.
            return Regex.Replace(comando ?? "", @"^\s*(""[^""]*""|\S+)\s*", "").Trim();
        }
    }

}
