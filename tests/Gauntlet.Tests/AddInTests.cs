using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Extensibility;
using Gauntlet.Client;
using Gauntlet.OutlookAddIn;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Xunit;

namespace Gauntlet.Tests
{
    public sealed class AddInTests : IDisposable
    {
        private readonly Service _service = new Service();
        private readonly Desktop _desktop = new Desktop();

        /// <summary>
        /// The Desktop's timer is stopped and its folder removed before the service is shut down.
        /// </summary>
        public void Dispose() { _desktop.Dispose(); _service.Dispose(); }

        /// <summary>
        /// Saves settings that point at this test's service with alice's key, which is the state
        /// after a user links the add-in.
        /// </summary>
        private void Link() => new Settings { Url = _service.Url, Key = "alice-key-1" }.Save();

        /// <summary>
        /// Only Object is given a body, and the first test asserts that OnConnection sets it to the
        /// Connect instance.
        /// </summary>
        private sealed class AddIn : COMAddIn { public object Object { get; set; } }

        [Fact]
        public void Ribbon_follows_linking_and_the_held_count()
        {
            Connect connect = new Connect();
            AddIn addIn = new AddIn();
            Array custom = new object[0];
            // Connects as Outlook would at startup, with an empty custom array and no application
            // object.
            connect.OnConnection(null, ext_ConnectMode.ext_cm_Startup, addIn, ref custom);
            Assert.Same(connect, addIn.Object);
            // GetCustomUI returns ribbon XML chosen by ribbon ID: the explorer tab takes its label
            // from the GetTabLabel callback, the read window gets its own tab, and a compose
            // window gets null, meaning no custom ribbon.
            Assert.Contains("getLabel='GetTabLabel'", connect.GetCustomUI("Microsoft.Outlook.Explorer"));
            Assert.Contains("gauntletReadTab", connect.GetCustomUI("Microsoft.Outlook.Mail.Read"));
            Assert.Null(connect.GetCustomUI("Microsoft.Outlook.Mail.Compose"));
            connect.OnStartupComplete(ref custom);
            // Before linking, the unlinked group is shown and the linked one hidden, the tab label
            // carries no count, and Diagnose reports the missing setup.
            Assert.True(connect.UnlinkedVisible(null));
            Assert.False(connect.LinkedVisible(null));
            Assert.Equal("Gauntlet", connect.GetTabLabel(null));
            Assert.Equal("not configured", connect.Diagnose());
            Assert.Equal("Version 1.0.0", connect.GetAboutLabel(null));

            Link();
            // RefreshCount fetches the held count in the background, so the test waits for the
            // label rather than asserting at once. The 2 is the number of messages held for alice
            // in the example state.
            connect.RefreshCount();
            Desktop.Until(() => connect.GetTabLabel(null) == "Gauntlet (2)");
            Assert.Equal("Held mail (2)", connect.GetPaneLabel(null));
            Assert.True(connect.LinkedVisible(null));
            Assert.False(connect.UnlinkedVisible(null));
            // Diagnose is reached through the object handed to Outlook, which shows that it is the
            // same Connect and not a wrapper.
            Assert.Equal("ok: alice@acme.test (acme), 2 address(es)", ((Connect)addIn.Object).Diagnose());
            // Shuts down in the order Outlook uses, begin-shutdown before disconnection.
            connect.OnBeginShutdown(ref custom);
            connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }

        [Fact]
        public void Settings_default_parse_the_link_and_save_only_on_OK()
        {
            // The Desktop's folder starts empty, so Load finds no file and returns the defaults.
            Settings fresh = Settings.Load();
            Assert.Equal(Settings.DefaultUrl, fresh.Url);
            Assert.True(fresh.Confirm && fresh.Teach);
            Assert.False(fresh.IsConfigured);

            // The link is trimmed, the base URL is everything before "/link", and the key is
            // URL-decoded, so "k%2B1" becomes "k+1". A link with no key, and text that is not a
            // link, are both rejected.
            Assert.True(SettingsDialog.TryParseLink(" https://g.test/base/link?key=k%2B1 ", out string url, out string key));
            Assert.Equal(("https://g.test/base", "k+1"), (url, key));
            Assert.False(SettingsDialog.TryParseLink("https://g.test/link", out _, out _));
            Assert.False(SettingsDialog.TryParseLink("not a link", out _, out _));

            // A dialog that is disposed without Apply writes nothing, so cancelling leaves no
            // settings file.
            using (SettingsDialog cancelled = new SettingsDialog(fresh)) cancelled.Link.Text = _service.Url + "/link?key=alice-key-1";
            Assert.False(File.Exists(Settings.FilePath));
            using (SettingsDialog dialog = new SettingsDialog(Settings.Load()))
            {
                dialog.Link.Text = "nonsense";
                // Apply refuses an unparseable link and returns false, so the dialog can stay
                // open.
                Assert.False(dialog.Apply());
                dialog.Link.Text = _service.Url + "/link?key=alice-key-1";
                dialog.TeachBox.Checked = false;
                Assert.True(dialog.Apply());
            }
            Settings saved = Settings.Load();
            // Confirm keeps its default of true, while Teach follows the cleared check box.
            Assert.Equal((_service.Url, "alice-key-1", true, false), (saved.Url, saved.Key, saved.Confirm, saved.Teach));
            Assert.True(saved.IsConfigured);
            // A dialog opened on saved settings rebuilds the link text from the URL and key.
            Assert.Equal(_service.Url + "/link?key=alice-key-1", new SettingsDialog(saved).Link.Text);
        }

        [Fact]
        public async Task Describe_tells_what_the_service_did()
        {
            using (GauntletClient client = new GauntletClient(_service.Url, "alice-key-1"))
            {
                // Builds a raw copy with only a From header and a plain body, with no HTML part.
                byte[] raw = RawMessage.Build("From: w@spam.test\r\n", "hi", null);
                ReportResult spam = await client.ReportAsync(ReportKind.Spam, "<m@x>", "alice@acme.test", "w@spam.test", null, raw, true);
                // A spam report with a raw copy and a target folder yields four lines: the block,
                // the move, the learning and the upstream status.
                Assert.Equal("Reported. w@spam.test is now blocked for your mailbox.\r\nMoved to Junk.\r\nGauntlet's filter learned from it.\r\n" +
                    "Public spam services (Razor, Pyzor): queued. Nothing is confirmed until they accept it.",
                    MailActions.Describe(ReportKind.Spam, spam, "w@spam.test", "Junk", true, true));
                ReportResult undo = await client.ReportAsync(ReportKind.Undo, "<m@x>", "alice@acme.test", "w@spam.test", null, null, false);
                // With no folder there is no "Moved to" line, and with both flags false the text
                // explains that there was no teaching and no sharing.
                Assert.Equal("Report undone. w@spam.test is no longer blocked.\r\nGauntlet's filter was not taught (switched off in Settings).\r\n" +
                    "Not shared with public spam services (no message copy was sent).",
                    MailActions.Describe(ReportKind.Undo, undo, "w@spam.test", null, false, false));
                ReportResult own = await client.ReportAsync(ReportKind.Spam, "<n@x>", "alice@acme.test", "boss@acme.test", null, null, true);
                // A sender in alice's own domain is not blocked, and the same text also explains
                // that no copy was sent.
                Assert.StartsWith("Reported. Not blocked: it claims to be from your own company", MailActions.Describe(ReportKind.Spam, own, "boss@acme.test", null, true, false));
                Assert.Contains("The message was too large to send", MailActions.Describe(ReportKind.Spam, own, "boss@acme.test", null, true, false));
                ReportResult ham = await client.ReportAsync(ReportKind.NotSpam, "<o@x>", "alice@acme.test", "pal@club.test", null, raw, true);
                Assert.Equal("Marked as not spam. pal@club.test is now allowed for your mailbox.\r\nMoved to Inbox.\r\nGauntlet's filter learned from it.",
                    MailActions.Describe(ReportKind.NotSpam, ham, "pal@club.test", "Inbox", true, true));
            }
        }

        [Fact]
        public void Held_mail_window_lists_previews_and_acts()
        {
            Link();
            // ShowOrFocus keeps a single window, returning the open one on a second call.
            Form window = HeldMailWindow.ShowOrFocus();
            Assert.Same(window, HeldMailWindow.ShowOrFocus());
            ListView list = Desktop.Find<ListView>(window).Single();
            // The list fills asynchronously from the service, so the test waits for both held
            // messages.
            Desktop.Until(() => list.Items.Count == 2);
            Label status = Desktop.Find<Label>(window).First(l => l.Text.Contains("held"));
            Assert.Equal("2 held. Select one to read it.", status.Text);
            Button Action(string text) => Desktop.Find<Button>(window).Single(b => b.Text == text);

            // Item 1 is h1, because the list is newest first. Its preview shows the service's
            // reasons for holding it.
            list.Items[1].Selected = true;
            Assert.Contains("Lottery wording", Desktop.Find<TextBox>(window).Single(t => t.ReadOnly).Text);
            // Blocking removes h1 from the default list, and ticking the check box shows hidden
            // items again, bringing the count back to 2.
            Action("Block sender").PerformClick();
            Assert.Equal("Blocked win@prizes.test.", status.Text);
            Assert.Single(list.Items);
            Desktop.Find<CheckBox>(window).Single().Checked = true;
            Assert.Equal(2, list.Items.Count);

            list.Items[0].Selected = true;
            // Item 0 is h2, whose sender's domain is what the request asks the admin to allow.
            Action("Ask admin to allow domain").PerformClick();
            Assert.Equal("supplier.test", _service.Server.State.Requests.Single().Domain);
            list.Items[0].Selected = true;
            Action("Hide").PerformClick();
            Assert.True(_service.Server.State.Held.Single(h => h.Id == "h2").Hidden);
            list.Items[0].Selected = true;
            Action("Unhide").PerformClick();
            Assert.Equal("Unhidden.", status.Text);
            list.Items[0].Selected = true;
            Action("Release").PerformClick();
            // Releasing h2 leaves h1 as the only row. Allowing its sender also releases it, which
            // empties the list.
            Assert.True(_service.Server.State.Held.Single(h => h.Id == "h2").Delivered);
            list.Items[0].Selected = true;
            Action("Always allow sender").PerformClick();
            Assert.Equal("Allowed win@prizes.test and released the message.", status.Text);
            Assert.Empty(list.Items);
            // The window's size is stored in the settings when it closes and is read back through
            // Load.
            window.Size = new System.Drawing.Size(700, 500);
            window.Close();
            Assert.Equal(700, Settings.Load().WindowWidth);
        }

        [Fact]
        public async Task Updates_are_checked_daily_offered_when_newer_and_refused_unsigned()
        {
            Link();
            // The first call records that a check is due and taken, so an immediate second call
            // reports not due.
            Assert.True(Updater.Due());
            Assert.False(Updater.Due());
            UpdateManifest m = await Updater.CheckAsync();
            // The service offers 1.1.0, which is newer than the add-in's 1.0.0.
            Assert.Equal("1.1.0", m.Version);
            string path = Path.Combine(Path.GetTempPath(), "GauntletForOutlook-1.1.0.msi");
            // The installer copied from the example is not signed by the expected publisher.
            // FetchAsync throws and leaves no file in the temp folder.
            InvalidOperationException refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.FetchAsync(m));
            Assert.Contains("not signed by GALVEFEN", refused.Message);
            Assert.False(File.Exists(path));
            _service.Server.State.AddIn.Version = "1.0.0";
            // When the offered version equals the running one, CheckAsync returns null.
            Assert.Null(await Updater.CheckAsync());
        }

        [Fact]
        public void TrayPin_promotes_the_icons_whose_tooltip_matches()
        {
            string root = @"Control Panel\NotifyIconSettings\";
            // Unique key names keep the test from touching real tray entries, and the second key's
            // tooltip does not match.
            string mine = "gauntlet-test-" + Guid.NewGuid().ToString("N"), other = mine + "-other";
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(root + mine)) k.SetValue("InitialTooltip", "Gauntlet is holding 3 messages for you");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(root + other)) k.SetValue("InitialTooltip", "Volume");
            try
            {
                // The count is checked with >= because other entries on the machine may also match
                // the prefix.
                Assert.True(TrayPin.Promote("Gauntlet is holding") >= 1);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(root + mine)) Assert.Equal(1, k.GetValue("IsPromoted"));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(root + other)) Assert.Null(k.GetValue("IsPromoted"));
            }
            finally
            {
                // Both keys are deleted even when an assertion fails.
                Registry.CurrentUser.DeleteSubKeyTree(root + mine);
                Registry.CurrentUser.DeleteSubKeyTree(root + other);
            }
        }
    }
}
