/*
 * Launcher entry point: it parses its own options, exits if the program is already running, and
 * calls Ligador.Abrir on its own folder. A small progress window appears only while a new version
 * is on trial. Refusals become a message box and exit code 1; a dropped version is reported but
 * the run still exits with 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using RalriLor.Atualiza;

namespace RalriLor.Atualiza
{
    internal static class ProgramaLigador
    {
        static readonly TimeSpan Prazo = TimeSpan.FromSeconds(60);

        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();

            List<string> encaminhar = new List<string>();
            int aguardar = 0;
            int indice = 0;
            // Only "--depois-de <pid>" in the first two positions is consumed. With a non-numeric
            // pid TryParse fails and every argument, including "--depois-de", is forwarded.
            // Example: --depois-de 1234 -- --teste-a x waits for process 1234 and forwards
            // --teste-a and x.
            if (args.Length >= 2 && args[0] == "--depois-de"
                && int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out aguardar))
                indice = 2;
            // Quem chama pode marcar com "--" onde a lista de argumentos começa.
            if (indice < args.Length && args[indice] == "--") indice++;
            while (indice < args.Length) encaminhar.Add(args[indice++]);

            // Com --depois-de, espera o processo indicado sair (até 30 s)
            // antes de seguir.
            if (aguardar > 0)
                try { using (Process antes = Process.GetProcessById(aguardar)) antes.WaitForExit(30000); }
                catch (ArgumentException) { }

            // Any forwarded argument starting with --teste- switches the check to a different
            // mutex name.
            bool teste = encaminhar.Exists(delegate (string a) { return a.StartsWith("--teste-"); });
            if (Aberto(teste ? "VSDeskAtendeTeste" : "VSDeskAtende")) return 0;

            Instalacao i = new Instalacao(AppDomain.CurrentDomain.BaseDirectory, Publicacao.ChavePublica, "desk-atende");
            try
            {
                Abertura a = Abrir(i, Comando.Linha(encaminhar));
                if (a.Recusada != "")
                    Avisar(a.Motivo == "arquivos diferentes dos assinados"
                        ? "Os arquivos da versão " + a.Recusada + " não conferiram. Abri a versão " + a.Versao + "."
                        : "A versão " + a.Recusada + " não funcionou neste computador (" + a.Motivo + ").\n\nContinuei na versão " + a.Versao + ". A próxima versão chega sozinha.");
                return 0;
            }
            catch (Recusado erro)
            {
                Avisar(erro.Message + "\n\nAvise o suporte.");
                return 1;
            }
        }

        static bool Aberto(string trava)
        {
            // A mutex that exists but cannot be opened for lack of permission still counts as
            // running.
            try { using (Mutex.OpenExisting(trava)) return true; }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return true; }
        }

        // Sem uma versão nova aguardando, fica sem janela.
        static Abertura Abrir(Instalacao i, string argumentos)
        {
            // The state is read here without the lock only to choose between a window and none;
            // Ligador.Abrir reloads it under the lock.
            if (Estado.Ler(i.Pasta).Nova == "")
                return Ligador.Abrir(i, "CYLARIA-Desk-Atende.exe", argumentos, Prazo);

            Abertura a = null;
            Exception erro = null;
            using (Form f = new Form())
            {
                f.Text = "CYLARIA Desk Atende";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.ControlBox = false;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.ClientSize = new Size(380, 90);
                Label t = new Label();
                t.Dock = DockStyle.Fill;
                t.TextAlign = ContentAlignment.MiddleCenter;
                t.Font = new Font("Segoe UI", 11F);
                t.Text = "Abrindo a versão nova…";
                f.Controls.Add(t);

                BackgroundWorker trabalho = new BackgroundWorker();
                // Ligador.Abrir runs on a worker thread so the window stays responsive during the
                // trial wait. It starts on Shown so the window is visible first, and completion
                // closes the form, which ends Application.Run. Worker exceptions come back through
                // e.Error and are rethrown as Recusado.
                trabalho.DoWork += delegate { a = Ligador.Abrir(i, "CYLARIA-Desk-Atende.exe", argumentos, Prazo); };
                trabalho.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e) { erro = e.Error; f.Close(); };
                f.Shown += delegate { trabalho.RunWorkerAsync(); };
                Application.Run(f);
            }
            if (erro is Recusado) throw new Recusado(erro.Message);
            if (erro != null) throw new Recusado("Não consegui abrir: " + erro.Message);
            return a;
        }

        static void Avisar(string texto)
        {
            // The hidden TopMost owner keeps the message box above other windows.
            using (Form dono = new Form())
            {
                dono.TopMost = true;
                MessageBox.Show(dono, texto, "CYLARIA Desk Atende", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
