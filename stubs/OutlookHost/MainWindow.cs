/*
 * Stand-in for Outlook's main window and application object: the Gauntlet ribbon over one listed
 * folder, whose selection is Explorer.Selection. A double-click opens a read window, which is
 * ActiveInspector while it has the focus. Opening calls the add-in in Outlook's order; closing calls
 * OnBeginShutdown and OnDisconnection.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    internal sealed class MainWindow : Form, Outlook.Application, Outlook.NameSpace, Outlook.Explorer, Outlook.Selection
    {
        private readonly object _addIn;
        private readonly string _mailbox;
        private readonly ComboBox _folder = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
        internal readonly ListView List = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false };
        private Mail[] _mails = new Mail[0];

        public MainWindow(string mailbox, object addIn)
        {
            _mailbox = mailbox;
            _addIn = addIn;
            Text = "Outlook (stand-in) - " + mailbox;
            Size = new Size(1000, 640);
            List.Columns.Add("From", 260);
            List.Columns.Add("Subject", 500);
            _folder.Items.AddRange(new object[] { "Inbox", "Junk" });
            _folder.SelectedIndexChanged += (s, e) => ShowFolder();
            List.DoubleClick += (s, e) => { if (List.SelectedIndices.Count == 1) Open(List.SelectedIndices[0]); };
            Folder.Changed += ShowFolder;
            Controls.Add(List);
            Controls.Add(_folder);
            _folder.SelectedIndex = 0;
            if (_addIn == null) return;
            // Unlike the shutdown calls, these startup callbacks are not wrapped in Guard, so one
            // that throws escapes the constructor and the window never opens; Outlook catches it
            // and runs without the add-in.
            Array custom = new object[0];
            ((IDTExtensibility2)_addIn).OnConnection(this, ext_ConnectMode.ext_cm_Startup, new AddIn(), ref custom);
            ((ICustomTaskPaneConsumer)_addIn).CTPFactoryAvailable(new PaneFactory());
            Controls.Add(new RibbonBar(_addIn, ((IRibbonExtensibility)_addIn).GetCustomUI("Microsoft.Outlook.Explorer")));
            ((IDTExtensibility2)_addIn).OnStartupComplete(ref custom);
            FormClosing += (s, e) =>
            {
                Folder.Changed -= ShowFolder;
                Guard("OnBeginShutdown", () => ((IDTExtensibility2)_addIn).OnBeginShutdown(ref custom));
                Guard("OnDisconnection", () => ((IDTExtensibility2)_addIn).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom));
            };
        }

        private static void Guard(string callback, Action call)
        {
            try { call(); }
            catch (Exception ex) { Console.Error.WriteLine("Outlook: the add-in's " + callback + " failed: " + ex.Message); }
        }

        internal ReadWindow Open(int index)
        {
            ReadWindow read = new ReadWindow(_mails[index], _addIn);
            read.Show();
            return read;
        }

        private void ShowFolder()
        {
            _mails = new Folder(_mailbox, (string)_folder.SelectedItem).Mails();
            List.Items.Clear();
            foreach (Mail m in _mails) List.Items.Add(new ListViewItem(new[] { m.SenderEmailAddress, m.Subject }));
        }

        /// <summary>
        /// This is a fixed string, not the dotted build number Outlook gives, so parsing it as a
        /// System.Version throws here.
        /// </summary>
        public string Version => "16.0 (stand-in)";
        public Outlook.NameSpace Session => this;
        public string CurrentProfileName => "Outlook";
        /// <summary>
        /// Outlook's ActiveInspector gives the topmost read window even while the main window has
        /// the focus; in that case this stub gives null.
        /// </summary>
        public Outlook.Inspector ActiveInspector() => System.Windows.Forms.Application.OpenForms.OfType<ReadWindow>().FirstOrDefault(r => r.ContainsFocus);
        public Outlook.Explorer ActiveExplorer() => this;
        Outlook.Selection Outlook.Explorer.Selection => this;
        public int Count => List.SelectedIndices.Count;
        public object this[object Index] => _mails[List.SelectedIndices[(int)Index - 1]];
    }

    /// <summary>An opened mail, with the read ribbon.</summary>
    internal sealed class ReadWindow : Form, Outlook.Inspector
    {
        public ReadWindow(Mail mail, object addIn)
        {
            CurrentItem = mail;
            Text = mail.Subject;
            Size = new Size(800, 560);
            Controls.Add(new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                Text = "From: " + mail.SenderEmailAddress + "\r\nSubject: " + mail.Subject + "\r\n\r\n" + mail.Body.Replace("\n", "\r\n")
            });
            if (addIn != null)
                Controls.Add(new RibbonBar(addIn, ((IRibbonExtensibility)addIn).GetCustomUI("Microsoft.Outlook.Mail.Read")));
        }

        public object CurrentItem { get; }
    }
}
