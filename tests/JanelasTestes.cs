/*
 * Shows and hides a real Form with a remote-session title and checks that Janelas.Sessoes counts
 * it only while it is visible, after DoEvents.
 */
using System.Windows.Forms;
using RalriLorTecnico;
using Xunit;

namespace Testes {
  public class JanelasTestes {
    [Fact]
    public void SessoesContaAsJanelasDeAtendimentoAbertas() {
      Assert.Equal(0, Janelas.Sessoes());
      using (Form f = new Form { Text = "Cliente - Remote Desktop - RustDesk" }) {
        f.Show();
        Application.DoEvents();
        Assert.Equal(1, Janelas.Sessoes());
        f.Hide();
        Application.DoEvents();
        Assert.Equal(0, Janelas.Sessoes());
      }
    }
  }
}
