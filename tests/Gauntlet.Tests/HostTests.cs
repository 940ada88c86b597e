using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Gauntlet.OutlookAddIn;
using OutlookHost;
using Xunit;

namespace Gauntlet.Tests
{
    /// <summary>The add-in as a user runs it: registered, loaded by the stand-in Outlook over the example mailbox.</summary>
    public sealed class HostTests : IDisposable
    {
        private readonly Service _service = new Service();
        private readonly Desktop _desktop = new Desktop();
        private readonly string _mailbox;

        public HostTests()
        {
            _mailbox = Path.Combine(_service.Folder, "mailbox");
            // Climbs from the test output folder to the repository's stubs folder.
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/example/mailbox/Inbox");
            Directory.CreateDirectory(Path.Combine(_mailbox, "Inbox"));
            foreach (string f in Directory.GetFiles(example)) File.Copy(f, Path.Combine(_mailbox, "Inbox", Path.GetFileName(f)));
        }

        public void Dispose()
        {
            // Unregisters here as well, so the registration does not outlive a test that fails
            // partway through.
            Program.Main(new[] { "/unregister" });
            _desktop.Dispose();
            _service.Dispose();
        }

        /// <summary>
        /// Returns null when no button has the text, which lets tests assert that a button is
        /// absent.
        /// </summary>
        private static Button Button(Control root, string text) => Desktop.Find<Button>(root).SingleOrDefault(b => b.Text == text);

        /// <summary>
        /// Gives the latest dialog text that starts with the given prefix, taken from the Desktop's
        /// record.
        /// </summary>
        private string Said(string start) => _desktop.Seen.LastOrDefault(s => s.StartsWith(start));

        [Fact]
        public void Outlook_loads_the_add_in_which_links_reports_and_opens_held_mail()
        {
            Program.Main(new[] { "/unregister" });
            // After unregistering, Load returns null, so there is nothing for the host to load.
            Assert.Null(Program.Load());
            Program.Main(new[] { "/register" });
            MainWindow outlook = new MainWindow(_mailbox, Program.Load());
            outlook.Show();
            // While unlinked, only the link button is offered and no report button appears.
            Assert.NotNull(Button(outlook, "Get my link"));
            Assert.Null(Button(outlook, "Report spam"));

            // Saves a URL but no key. When the settings dialog opens, the answer below fills in
            // alice's link and accepts it. Any other dialog is answered Yes.
            new Settings { Url = _service.Url }.Save();
            _desktop.Answer = f =>
            {
                if (f is SettingsDialog d) { d.Link.Text = _service.Url + "/link?key=alice-key-1"; ((Button)d.AcceptButton).PerformClick(); }
                else f.DialogResult = DialogResult.Yes;
            };
            Button(outlook, "Settings").PerformClick();
            // Linking finishes asynchronously, so the test waits until the tab label shows the
            // held count.
            Desktop.Until(() => Desktop.Find<Label>(outlook).Any(l => l.Text == "Gauntlet (2)"));
            Assert.Null(Button(outlook, "Get my link"));

            outlook.List.Items[0].Selected = true;
            Button(outlook, "Report spam").PerformClick();
            Assert.Equal("Reported. prize@lottery.test is now blocked for your mailbox.\r\nMoved to Junk.\r\nGauntlet's filter learned from it.\r\n" +
                "Public spam services (Razor, Pyzor): queued. Nothing is confirmed until they accept it.", Said("Reported."));
            // Reporting moves the message's file into the Junk folder of the mailbox.
            Assert.True(File.Exists(Path.Combine(_mailbox, "Junk", "1-winner.eml")));
            Assert.Equal(2, outlook.List.Items.Count);

            Desktop.Find<ComboBox>(outlook).Single().SelectedIndex = 1;
            ReadWindow read = outlook.Open(0);
            read.Activate();
            // The test waits until the host reports read as its active inspector before clicking
            // its buttons.
            Desktop.Until(() => outlook.ActiveInspector() == read);
            Button(read, "Undo report").PerformClick();
            Assert.StartsWith("Report undone. prize@lottery.test is no longer blocked.", Said("Report undone."));
            Assert.Empty(_service.Server.State.Block["alice@acme.test"]);
            // Focusing a button can change which window is active, so the test waits again.
            Button(read, "Not spam").Focus();
            Desktop.Until(() => outlook.ActiveInspector() == read);
            Button(read, "Not spam").PerformClick();
            Assert.StartsWith("Marked as not spam. prize@lottery.test is now allowed for your mailbox.\r\nMoved to Inbox.", Said("Marked as not spam."));
            Assert.True(File.Exists(Path.Combine(_mailbox, "Inbox", "1-winner.eml")));
            read.Close();

            Button(outlook, "Held mail (2)").PerformClick();
            // The held-mail button opens exactly one HeldMailWindow.
            Form held = Application.OpenForms.Cast<Form>().Single(f => f is HeldMailWindow);
            held.Close();

            TextWriter stdout = Console.Out;
            StringWriter printed = new StringWriter();
            // Captures the diagnose command's output and restores the console even if Main throws.
            Console.SetOut(printed);
            try { Program.Main(new[] { "--diagnose" }); }
            finally { Console.SetOut(stdout); }
            Assert.Equal("ok: alice@acme.test (acme), 2 address(es)", printed.ToString().Trim());
            outlook.Close();
        }
    }
}
