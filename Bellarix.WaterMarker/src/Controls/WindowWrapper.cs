/*
 * Adapts a WPF Window to the Windows Forms IWin32Window interface, so WinForms APIs expecting an
 * owner window can use it.
 */
using System;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows;

namespace Bellarix.WaterMarker.Controls
{
    public class WindowWrapper : System.Windows.Forms.IWin32Window
    {
        private WindowInteropHelper interopHelper;
        public WindowWrapper(Window wpfWindow)
        {
            this.interopHelper = new WindowInteropHelper(wpfWindow);
        }

        IntPtr System.Windows.Forms.IWin32Window.Handle
        {
            get
            {
                // Read on each access, so it stays zero until the native window exists.
                return this.interopHelper.Handle;
            }
        }
    }
}
