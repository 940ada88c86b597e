/*
 * The one window that holds the held-mail pane. A second ShowOrFocus brings it forward instead of
 * opening another; it can be resized and comes back at the size it was closed at.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Gauntlet.OutlookAddIn
{
    internal sealed class HeldMailWindow : Form
    {
        private static HeldMailWindow _open;

        internal static HeldMailWindow ShowOrFocus()
        {
            if (_open == null || _open.IsDisposed)
            {
                _open = new HeldMailWindow();
                _open.Show();
            }
            else
            {
                if (_open.WindowState == FormWindowState.Minimized) _open.WindowState = FormWindowState.Normal;
                _open.Activate();
            }
            return _open;
        }

        private HeldMailWindow()
        {
            Settings s = Settings.Load();
            Text = "Mail Gauntlet is holding";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(320, 400);
            Size = new Size(s.WindowWidth > 0 ? s.WindowWidth : 900, s.WindowHeight > 0 ? s.WindowHeight : 600);
            Controls.Add(new QuarantinePane());
            FormClosed += (o, e) =>
            {
                Size size = WindowState == FormWindowState.Normal ? Size : RestoreBounds.Size;
                Settings saved = Settings.Load();
                saved.WindowWidth = size.Width;
                saved.WindowHeight = size.Height;
                saved.Save();
                _open = null;
            };
        }
    }
}
