/*
 * Routes command-line verbs to the fixed-port, mouse, service and admin-install modes, each ending
 * with an exit code. With no verb it opens a dialog, seeded with a code derived from the
 * executable's own file name. The dialog offers three modes: install code, login with an optional
 * six-digit phone code, and first access with an invite. It validates the chosen fields on the UI
 * thread, then runs the install on a worker STA thread. The worker sends progress back through
 * Mostrar and asks Perguntar, which blocks on the UI thread, whether to go ahead over open
 * sessions. The ocupado flag and Travar keep the form locked and impossible to close until the
 * worker posts its final state back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RalriLorTecnico {
  static class Programa {
    [STAThread]
    static int Main(string[] args) {
      Nucleo.Servidor = Environment.GetEnvironmentVariable("CYLARIA_SERVIDOR") ?? Nucleo.Servidor;
      // Only the first argument picks the mode, compared case-insensitively; with no arguments the
      // string is empty and control falls through to the dialog.
      string a = args.Length > 0 ? args[0].ToLowerInvariant() : "";
      if (a == "mouse") {
        // A failure becomes exit code 1 instead of an unhandled exception, so the caller can read
        // the result from the exit code.
        try { RalriLor.Mouse.Corrigir(); return 0; } catch (Exception) { return 1; }
      }
      if (a == "porta") {
        try { Administrador.AjustarPorta(false); return 0; } catch (Exception) { return 1; }
      }
      // Blocks while the service runs under the service control manager; the code after it always
      // returns 0.
      if (a == "servico") { ServiceBase.Run(new ServicoPorta()); return 0; }
      if (a == "admin") {
        // Needs a value in args[1] and a report file path in args[2]; with fewer arguments it
        // exits with 2 before doing anything.
        if (args.Length < 3) return 2;
        List<string> linhas = new List<string>(); int codigo = 0;
        // Every progress line is collected, and an exception is appended as an ERRO line with exit
        // code 1, so the report holds both the steps reached and the failure.
        try { Administrador.Instalar(args[1], delegate(string t) { linhas.Add(t); }); }
        catch (Exception e) { linhas.Add("ERRO: " + e.Message); codigo = 1; }
        // A failure to write the report is swallowed; the exit code still tells success from
        // failure.
        try { File.WriteAllLines(args[2], linhas.ToArray()); } catch (Exception) { }
        return codigo;
      }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new Janela(Nucleo.CodigoDoNome(Path.GetFileName(Assembly.GetExecutingAssembly().Location))));
      return 0;
    }
  }

  ///O diálogo do instalador.
  public sealed class Janela : Form {
    readonly RadioButton comCodigo, comLogin, comConvite;
    readonly Panel painelCodigo, painelLogin, painelConvite;
    readonly TextBox codigo, usuario, senha, celular, usuarioNovo, convite, nova, repita;
    readonly Button instalar;
    readonly TextBox saida;
    /// <summary>
    /// True while the worker thread runs; the FormClosing handler refuses to close the window while
    /// it is set.
    /// </summary>
    bool ocupado;

    /// <summary>
    /// Adds a label and text box on row linha, with rows 34 pixels apart, so row 2 starts at y=68;
    /// the box defaults to 72 characters.
    /// </summary>
    static TextBox Linha(Panel painel, int linha, string rotulo, bool segredo) {
      Label l = new Label() { Text = rotulo, TextAlign = ContentAlignment.MiddleLeft };
      l.SetBounds(0, linha * 34, 150, 28);
      TextBox t = new TextBox() { UseSystemPasswordChar = segredo, MaxLength = 72, Font = new Font("Segoe UI", 11F) };
      t.SetBounds(155, linha * 34, 285, 28);
      painel.Controls.Add(l); painel.Controls.Add(t);
      return t;
    }

    /// <summary>
    /// All three panels share the same bounds, so only the panel of the checked radio button shows.
    /// </summary>
    void Escolher() {
      painelCodigo.Visible = comCodigo.Checked;
      painelLogin.Visible = comLogin.Checked;
      painelConvite.Visible = comConvite.Checked;
    }

    public Janela(string codigoInicial) {
      comCodigo = new RadioButton(); comLogin = new RadioButton(); comConvite = new RadioButton();
      painelCodigo = new Panel(); painelLogin = new Panel(); painelConvite = new Panel();
      instalar = new Button(); saida = new TextBox();
      Color escuro = Color.FromArgb(16, 28, 45), vela = Color.FromArgb(245, 199, 107), papel = Color.FromArgb(244, 246, 250);
      Text = "CYLARIA Desk Atende - Instalar"; Font = new Font("Segoe UI", 10F);
      AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
      ClientSize = new Size(480, 524); FormBorderStyle = FormBorderStyle.FixedSingle;
      MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
      BackColor = Color.White; ForeColor = escuro;
      try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch (Exception) { }

      Label marca = new Label() { Text = "CYLARIA SOLUTIONS  ·  CYLARIA Desk Atende", BackColor = escuro, ForeColor = Color.White,
        Font = new Font("Segoe UI", 13F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0) };
      marca.SetBounds(0, 0, 480, 52);
      Panel ouro = new Panel() { BackColor = vela }; ouro.SetBounds(0, 52, 480, 4);

      comLogin.Text = "Entrar com usuário e senha";
      comConvite.Text = "Primeiro acesso (tenho um código de convite)";
      comCodigo.Text = "Tenho um código de instalação";
      RadioButton[] modos = { comLogin, comConvite, comCodigo };
      for (int i = 0; i < modos.Length; i++) {
        modos[i].SetBounds(20, 62 + i * 25, 440, 24);
        // CheckedChanged also fires on the button being unchecked, which does no harm because
        // Escolher only reads the current states.
        modos[i].CheckedChanged += delegate { Escolher(); };
      }
      Panel[] paineis = { painelCodigo, painelLogin, painelConvite };
      foreach (Panel p in paineis) p.SetBounds(20, 144, 440, 136);

      codigo = Linha(painelCodigo, 0, "Código", false);
      // The install code is uppercased as it is typed and capped at 12 characters, overriding the
      // default of 72.
      codigo.CharacterCasing = CharacterCasing.Upper; codigo.MaxLength = 12; codigo.Font = new Font("Consolas", 12F, FontStyle.Bold);
      codigo.Text = codigoInicial;

      usuario = Linha(painelLogin, 0, "Usuário", false);
      senha = Linha(painelLogin, 1, "Senha", true);
      celular = Linha(painelLogin, 2, "Código do celular (se a sua conta usa)", false);
      celular.MaxLength = 7; celular.Font = new Font("Consolas", 12F, FontStyle.Bold);
      // The phone-code label is the second-to-last control added; it moves up to y=62 and grows to
      // 40 pixels tall so its long text wraps onto two lines.
      painelLogin.Controls[painelLogin.Controls.Count - 2].SetBounds(0, 62, 150, 40);

      usuarioNovo = Linha(painelConvite, 0, "Usuário", false);
      convite = Linha(painelConvite, 1, "Código do convite", false);
      convite.CharacterCasing = CharacterCasing.Upper; convite.MaxLength = 12;
      nova = Linha(painelConvite, 2, "Escolha sua senha", true);
      repita = Linha(painelConvite, 3, "Repita a senha", true);

      // A non-empty initial code selects install-code mode; the explicit Escolher call below
      // settles panel visibility from the final radio state.
      if (codigoInicial != "") comCodigo.Checked = true; else comLogin.Checked = true;
      Escolher();

      instalar.Text = "Instalar a CYLARIA Desk Atende neste PC";
      instalar.SetBounds(20, 286, 440, 40);
      instalar.FlatStyle = FlatStyle.Flat; instalar.FlatAppearance.BorderSize = 0;
      instalar.BackColor = vela; instalar.ForeColor = escuro;
      instalar.FlatAppearance.MouseOverBackColor = Color.FromArgb(250, 214, 140);
      instalar.FlatAppearance.MouseDownBackColor = Color.FromArgb(232, 180, 75);
      instalar.UseVisualStyleBackColor = false; instalar.Font = new Font("Segoe UI", 11.5F, FontStyle.Bold);
      instalar.Click += delegate { Comecar(); };
      // Pressing Enter on the form triggers the install.
      AcceptButton = instalar;

      saida.Multiline = true; saida.ReadOnly = true; saida.ScrollBars = ScrollBars.Vertical;
      saida.BackColor = papel; saida.ForeColor = escuro; saida.BorderStyle = BorderStyle.FixedSingle;
      saida.SetBounds(20, 338, 440, 172); saida.TabStop = false;
      saida.Text = "Não instale no PC de um cliente.";

      Controls.AddRange(new Control[] { marca, ouro, comLogin, comConvite, comCodigo,
        painelCodigo, painelLogin, painelConvite, instalar, saida });
      ActiveControl = codigoInicial != "" ? (Control)instalar : usuario;
      // Closing is refused while ocupado is set, so the window stays open while the worker still
      // calls BeginInvoke on it.
      FormClosing += delegate(object s, FormClosingEventArgs a) { if (ocupado) a.Cancel = true; };
    }

    /// <summary>
    /// Enables or disables the mode choices, all panels and the install button together; the output
    /// box stays active so progress remains readable.
    /// </summary>
    void Travar(bool sim) {
      Control[] todos = { comLogin, comConvite, comCodigo, painelCodigo, painelLogin, painelConvite, instalar };
      foreach (Control c in todos) c.Enabled = !sim;
    }

    /// <summary>
    /// Always returns true, so each check reads as condition &amp;&amp; Falta(...) and writes the
    /// message, focuses the field and returns in one line.
    /// </summary>
    bool Falta(string aviso, Control onde) { saida.Text = aviso; onde.Focus(); return true; }

    /// <summary>
    /// Can be called from the worker thread: BeginInvoke queues the append on the UI thread and
    /// does not wait for it.
    /// </summary>
    void Mostrar(string t) { BeginInvoke(new Action(delegate { saida.AppendText(t + Environment.NewLine); })); }

    ///Pergunta na tela se da para matar os atendimentos e a aberta. True: seguir.
    bool Perguntar(int sessoes, bool telaAberta) {
      // Skips the UI round-trip when nothing is open.
      if (sessoes == 0 && !telaAberta) return true;
      // Invoke blocks the worker until the user answers, so the install waits on this choice.
      return (bool)Invoke(new Func<bool>(delegate {
        // The open window is asked about first and can only be retried or cancelled; sessions
        // alone also offer Ignore, which returns true; after each Retry both are read again, so
        // the box comes back while anything is still open.
        while (telaAberta || sessoes > 0) {
          DialogResult r;
          if (telaAberta) {
            r = MessageBox.Show(this, "A CYLARIA Desk Atende está aberta.\r\n\r\nFeche a janela dela e clique em Repetir.",
              "CYLARIA Desk Atende", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
            if (r != DialogResult.Retry) return false;
          } else {
            r = MessageBox.Show(this, "Há " + sessoes + " atendimento(s) aberto(s).\r\n\r\nFeche-os e clique em Repetir.\r\nIgnorar: instala mesmo assim e DERRUBA os atendimentos.",
              "CYLARIA Desk Atende", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning);
            if (r == DialogResult.Abort) return false;
            if (r == DialogResult.Ignore) return true;
          }
          telaAberta = Nucleo.TelaNovaAberta(); sessoes = Janelas.Sessoes();
        }
        return true;
      }));
    }

    void Comecar() {
      bool porCodigo = comCodigo.Checked;
      bool primeiro = comConvite.Checked;
      // An empty result from Nucleo.Codigo counts as no code entered.
      string cod = Nucleo.Codigo(codigo.Text);
      // First access reads the user and password boxes of the invite panel, login reads those of
      // the login panel.
      string usu = (primeiro ? usuarioNovo : usuario).Text.Trim();
      // The password is not trimmed, so spaces count toward the 8-character minimum and toward the
      // match check.
      string segredo = (primeiro ? nova : senha).Text;
      string conv = convite.Text.Trim();
      // All whitespace is removed, so "123 456" passes the six-digit check as 123456.
      string cel = Regex.Replace(celular.Text, @"\s", "");

      if (porCodigo) {
        if (cod == "" && Falta("Digite o código de instalação (8 letras e números).", codigo)) return;
      } else if (primeiro) {
        if (usu == "" && Falta("Digite o seu usuário.", usuarioNovo)) return;
        if (conv == "" && Falta("Digite o código do convite.", convite)) return;
        if (segredo.Length < 8 && Falta("A senha precisa ter pelo menos 8 caracteres.", nova)) return;
        if (segredo != repita.Text && Falta("As duas senhas não são iguais. Digite de novo.", repita)) return;
      } else {
        if (usu == "" && Falta("Digite o seu usuário.", usuario)) return;
        if (segredo == "" && Falta("Digite a sua senha.", senha)) return;
        // The phone code is optional, but when given it must be exactly six digits; \A and \z also
        // reject a trailing newline.
        if (cel != "" && !Regex.IsMatch(cel, @"\A[0-9]{6}\z") && Falta("O código do celular tem exatamente 6 números.", celular)) return;
      }

      // Output is cleared and the form locked before the worker starts, so a second click or Enter
      // cannot start another run.
      saida.Clear(); ocupado = true; Travar(true);
      Thread t = new Thread(delegate() {
        bool terminou = false;
        try {
          Conta conta = null;
          // In install-code mode local stays the typed code and conta stays null; the other two
          // modes replace local through their out parameter.
          string local = cod;
          if (primeiro) {
            Mostrar("Gravando a sua senha...");
            conta = Nucleo.PrimeiroAcesso(usu, conv, segredo, out local);
            Mostrar("Senha definida para " + conta.Usuario + ".");
            // Fills the login panel with the new credentials and switches to login mode, so if the
            // install below fails the form is left ready to log in with the new password.
            BeginInvoke(new Action(delegate { usuario.Text = conta.Usuario; senha.Text = conta.Senha; comLogin.Checked = true; }));
            // When first access returns no install code, one is fetched by logging in with the new
            // credentials.
            if (local == "") local = Nucleo.CodigoPorLogin(conta.Usuario, conta.Senha, false);
          } else if (!porCodigo) {
            Mostrar(cel != "" ? "Entrando e conferindo o código do celular..." : "Entrando...");
            conta = Nucleo.Entrar(usu, segredo, cel, out local);
            if (conta.Usuario != usu) Mostrar("Conta encontrada: " + conta.Usuario + ".");
          }
          Nucleo.Instalar(local, Perguntar, Mostrar, conta, null, null);
          terminou = true;
        } catch (Exception e) { Mostrar("ERRO: " + e.Message); }
        // On failure the form is unlocked for another attempt; on success it stays locked and only
        // the password boxes are cleared; the phone code is cleared in both cases.
        BeginInvoke(new Action(delegate { ocupado = false; celular.Text = ""; if (!terminou) { Travar(false); } else { senha.Text = nova.Text = repita.Text = ""; } }));
      });
      // Apartment state must be set before Start, since it cannot be changed once the thread is
      // running.
      t.SetApartmentState(ApartmentState.STA); t.Start();
    }
  }
}
