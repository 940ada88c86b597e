/*
 * The held-mail pane's preview: who sent the held message to whom, when, its score, why Gauntlet
 * held it, and its text.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Gauntlet.Client;

namespace Gauntlet.OutlookAddIn
{
    internal sealed class DetailView : UserControl
    {
        private readonly Label _subject = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 6, 4, 6) };
        internal readonly TextBox Body = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None, BackColor = SystemColors.Window, TabStop = false
        };

        public DetailView()
        {
            BackColor = SystemColors.Window;
            Controls.Add(Body);
            Controls.Add(_subject);
            _subject.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 11f, FontStyle.Bold);
            Clear();
        }

        public void Clear()
        {
            _subject.Text = "";
            Body.Text = "Select a held message to read it.";
        }

        public void ShowMessage(HeldMessage m, string recipient)
        {
            _subject.Text = m.Subject ?? "(no subject)";
            List<string> lines = new List<string>
            {
                "From: " + (m.Sender != null && m.SenderAddress != null ? m.Sender + " <" + m.SenderAddress + ">" : m.Sender ?? m.SenderAddress),
                "To: " + (m.Recipient ?? recipient),
                "Received: " + (m.ReceivedAt.HasValue ? m.ReceivedAt.Value.LocalDateTime.ToString("dddd d MMMM yyyy HH:mm") : "unknown"),
                "Spam score: " + (m.SpamScore.HasValue ? m.SpamScore.Value.ToString("0.0") : "none"),
                "",
                "Why Gauntlet held it:"
            };
            foreach (string reason in m.Reasons) lines.Add("  • " + reason);
            if (m.Reasons.Count == 0) lines.Add("  (no reason given)");
            lines.Add("");
            lines.Add(m.Text ?? "");
            Body.Text = string.Join("\r\n", lines);
        }
    }
}
