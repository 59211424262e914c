/*
 * Entry point that dispatches install, service, watchdog cycle, removal and mouse fix by the first
 * argument; any exception is logged and becomes exit code 1. Sis gathers the operating-system
 * helpers this side builds on: fixed folder paths computed once at startup, child processes run
 * with a time limit and captured output, Windows command-line quoting, key=value file reading, and
 * best-effort deletion and service lookup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RalriLor {
  static class Programa {
    public const string NomeServico = "RalriLorAgente";

    static int Main(string[] args) {
      string op = args.Length > 0 ? args[0].ToLowerInvariant() : "";
      try {
        switch (op) {
          case "instalar": return Instalacao.Instalar(LerDados(args));
          case "servico":  ServiceBase.Run(new Agente()); return 0;
          // True when --reiniciar appears anywhere after the verb.
          case "guardiao": Guardiao.Ciclo(Array.IndexOf(args, "--reiniciar") > 0); return 0;
          case "remover":  Instalacao.Remover(); return 0;
          case "mouse":    Mouse.Corrigir(); return 0;
          // An unknown or missing verb exits with 1 and logs nothing.
          default: return 1;
        }
      } catch (Exception e) { Guardiao.L("erro em '" + op + "': " + e.Message); return 1; }
    }

    /// <summary>
    /// Returns the argument that follows -Dados, matched case-insensitively, so "instalar -Dados X"
    /// gives X; the loop stops one short of the end, so a trailing -Dados with no value gives an
    /// empty string.
    /// </summary>
    static string LerDados(string[] args) {
      for (int i = 1; i < args.Length - 1; i++)
        if (args[i].Equals("-Dados", StringComparison.OrdinalIgnoreCase)) return args[i + 1];
      return "";
    }
  }

  ///O SO em volta do app: processos, ficheiros e serviços. Nada aqui sabe da rede.
  static class Sis {
    public static readonly string Base = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    public static readonly string ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    public static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    public static readonly string Windows = Environment.GetEnvironmentVariable("windir");
    public static readonly string System32 = Environment.SystemDirectory;
    public static readonly string Disco = Path.GetPathRoot(Environment.SystemDirectory);
    public static readonly string Exe = Path.Combine(ProgramFiles, @"RustDesk\rustdesk.exe");
    public static readonly string Dir = Path.Combine(ProgramData, "CYLARIA-Remoto");
    public static readonly string Publico = Path.Combine(Disco, "CYLARIA-Remoto");
    /// <summary>
    /// Recomputed on every read; falls back to Users\Public on the system drive when PUBLIC is
    /// unset.
    /// </summary>
    public static string DesktopPublico { get { return Path.Combine(Environment.GetEnvironmentVariable("PUBLIC") ?? Path.Combine(Disco, "Users\\Public"), "Desktop"); } }
    /// <summary>
    /// UTF-8 with a byte-order mark.
    /// </summary>
    public static readonly Encoding Utf8 = new UTF8Encoding(true);

    ///Roda e devolve a saída. O teto impede o travamento em ambiente machucado.
    public static string Rodar(string arquivo, string argumentos, int segundos, out int codigo) {
      // The exit code stays -1 when the process times out and is killed.
      codigo = -1; StringBuilder saida = new StringBuilder();
      using (Process p = new Process()) {
        p.StartInfo.FileName = arquivo; p.StartInfo.Arguments = argumentos;
        p.StartInfo.UseShellExecute = false; p.StartInfo.CreateNoWindow = true;
        p.StartInfo.RedirectStandardOutput = true;
        p.OutputDataReceived += delegate(object s, DataReceivedEventArgs a) { if (a.Data != null) lock (saida) saida.AppendLine(a.Data); };
        p.Start(); p.BeginOutputReadLine();
        // The short sleep lets the asynchronous output handler deliver its last lines after the
        // process exits.
        if (p.WaitForExit(segundos * 1000)) { Thread.Sleep(200); codigo = p.ExitCode; }
        else { try { p.Kill(); } catch (Exception) { } }
      }
      // Locked because output events can still arrive on another thread.
      lock (saida) return saida.ToString().Trim();
    }
    public static int Rodar(string arquivo, string argumentos, int segundos) { int c; Rodar(arquivo, argumentos, segundos, out c); return c; }
    public static void Executar(string arquivo, string argumentos, int segundos) {
      // Waits up to the limit, but neither kills the process on timeout nor reads its exit code.
      using (Process p = Process.Start(new ProcessStartInfo(arquivo, argumentos) { UseShellExecute = false, CreateNoWindow = true })) p.WaitForExit(segundos * 1000);
    }

    ///Aspas do jeito do Windows.
    public static string Q(string v) {
      // Doubles any backslashes before a quote and escapes the quote, so a"b becomes "a\"b"; the
      // next step doubles trailing backslashes so C:\dir\ becomes "C:\dir\\" and the closing quote
      // is not escaped.
      v = Regex.Replace(v ?? "", @"(\\*)""", "$1$1\\\"");
      v = Regex.Replace(v, @"(\\+)$", "$1$1");
      return "\"" + v + "\"";
    }
    /// <summary>
    /// Runs with a 30-second limit; the exit code is dropped.
    /// </summary>
    public static string Sc(string argumentos) { int c; return Rodar(Path.Combine(System32, "sc.exe"), argumentos, 30, out c); }

    ///Chave até o primeiro '=', valor depois.
    public static Dictionary<string, string> LerCfg(string arquivo) {
      Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      if (!File.Exists(arquivo)) return h;
      // Lines with no '=' or starting with '=' are skipped, later duplicates overwrite earlier
      // ones, and keys ignore case; "porta=a=b" gives key porta with value a=b.
      foreach (string l in File.ReadAllLines(arquivo)) { int i = l.IndexOf('='); if (i > 0) h[l.Substring(0, i)] = l.Substring(i + 1); }
      return h;
    }
    /// <summary>
    /// Gives an empty string for a missing key.
    /// </summary>
    public static string V(Dictionary<string, string> h, string k) { string v; return h.TryGetValue(k, out v) ? v : ""; }

    public static string PrimeiraLinha(string arquivo) {
      // The trimmed first line, or an empty string when the file is missing, empty or unreadable.
      try { if (File.Exists(arquivo)) using (StreamReader r = new StreamReader(arquivo)) return (r.ReadLine() ?? "").Trim(); } catch (Exception) { }
      return "";
    }

    public static void Apagar(string caminho) {
      // Directories are removed recursively; a file's attributes are reset first so a read-only
      // file can be deleted; all errors are swallowed.
      try { if (Directory.Exists(caminho)) Directory.Delete(caminho, true); else if (File.Exists(caminho)) { File.SetAttributes(caminho, FileAttributes.Normal); File.Delete(caminho); } } catch (Exception) { }
    }
    public static ServiceController Servico(string nome) {
      // Case-insensitive match on the service name; null when no such service exists.
      foreach (ServiceController s in ServiceController.GetServices()) if (s.ServiceName.Equals(nome, StringComparison.OrdinalIgnoreCase)) return s;
      return null;
    }
    public static void ApagarTarefa(string nome) { Rodar(Path.Combine(System32, "schtasks.exe"), "/Delete /F /TN " + Q(nome), 30); }
    /// <summary>
    /// The first match in the program folder, or null; which one comes first among several follows
    /// Directory.GetFiles.
    /// </summary>
    public static string ArquivoRustDesk() { string[] v = Directory.GetFiles(Base, "rustdesk-*.exe"); return v.Length > 0 ? v[0] : null; }
  }
}
