/*
 * Where the user pastes the link from their Gauntlet page, which carries the service address and
 * the key ({Url}/link?key={Key}), and chooses whether to confirm reports and teach Gauntlet. OK
 * saves; Cancel leaves the settings as they were.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Gauntlet.OutlookAddIn
{
    internal sealed class SettingsDialog : Form
    {
        private readonly Settings _settings;
        internal readonly TextBox Link = new TextBox { Location = new Point(12, 32), Width = 456 };
        internal readonly CheckBox ConfirmBox = new CheckBox { Text = "Ask before reporting a message", Location = new Point(12, 66), AutoSize = true };
        internal readonly CheckBox TeachBox = new CheckBox { Text = "Send a copy so Gauntlet's filter learns from it", Location = new Point(12, 92), AutoSize = true };

        public SettingsDialog(Settings settings)
        {
            _settings = settings;
            Text = "Gauntlet settings";
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(480, 166);
            Link.Text = settings.IsConfigured ? settings.Url.TrimEnd('/') + "/link?key=" + Uri.EscapeDataString(settings.Key) : "";
            ConfirmBox.Checked = settings.Confirm;
            TeachBox.Checked = settings.Teach;
            Button ok = new Button { Text = "OK", Location = new Point(300, 126), Width = 80 };
            Button cancel = new Button { Text = "Cancel", Location = new Point(388, 126), Width = 80, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) =>
            {
                if (Apply()) { DialogResult = DialogResult.OK; Close(); }
                else MessageBox.Show("That is not a Gauntlet link. Copy the whole link from your Gauntlet page.", "Gauntlet", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            Controls.AddRange(new Control[] {
                new Label { Text = "Paste the link from your Gauntlet page:", Location = new Point(12, 12), AutoSize = true },
                Link, ConfirmBox, TeachBox, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>Takes what the dialog shows into the settings and saves them; false when the link is not one.</summary>
        internal bool Apply()
        {
            string url = null, key = null;
            if (Link.Text.Trim().Length > 0 && !TryParseLink(Link.Text, out url, out key)) return false;
            if (url != null) _settings.Url = url;
            _settings.Key = key;
            _settings.Confirm = ConfirmBox.Checked;
            _settings.Teach = TeachBox.Checked;
            _settings.Save();
            return true;
        }

        /// <summary>Splits "{Url}/link?key={Key}" into the service address and the key.</summary>
        internal static bool TryParseLink(string link, out string url, out string key)
        {
            url = key = null;
            if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out Uri u) || (u.Scheme != "https" && u.Scheme != "http")) return false;
            int at = u.AbsolutePath.LastIndexOf("/link", StringComparison.Ordinal);
            key = System.Web.HttpUtility.ParseQueryString(u.Query)["key"];
            if (at < 0 || string.IsNullOrEmpty(key)) { key = null; return false; }
            url = u.GetLeftPart(UriPartial.Authority) + u.AbsolutePath.Substring(0, at);
            return true;
        }
    }
}
