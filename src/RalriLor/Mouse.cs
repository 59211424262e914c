/*
 * On a PC where Windows sees no mouse (a remote-only machine), Windows hides the pointer. Corrigir
 * turns Mouse Keys on in that case, which makes Windows show the pointer again; with a mouse
 * present it does nothing.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RalriLor {
  static class Mouse {
    const int SPI_SETMOUSEKEYS = 0x0037, MKF_MOUSEKEYSON = 0x1, MKF_AVAILABLE = 0x2;
    // SPIF_UPDATEINIFILE | SPIF_SENDCHANGE: vale também depois de reiniciar.
    const int Gravar = 0x3;

    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEKEYS { public int cbSize, dwFlags, iMaxSpeed, iTimeToMaxSpeed, iCtrlSpeed, dwReserved1, dwReserved2; }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SystemParametersInfo(int acao, int parametro, ref MOUSEKEYS valor, int gravar);

    ///Sem mouse o Windows esconde o ponteiro; as Teclas do Mouse o trazem de volta.
    public static void Corrigir() {
      if (SystemInformation.MousePresent) return;
      MOUSEKEYS mk = new MOUSEKEYS { cbSize = Marshal.SizeOf(typeof(MOUSEKEYS)), dwFlags = MKF_MOUSEKEYSON | MKF_AVAILABLE, iMaxSpeed = 40, iTimeToMaxSpeed = 3000 };
      if (!SystemParametersInfo(SPI_SETMOUSEKEYS, mk.cbSize, ref mk, Gravar)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
  }
}
