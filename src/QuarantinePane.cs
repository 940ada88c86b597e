/*
 * Shows the user's held messages in a COM-visible Windows Forms pane inside Outlook and acts on
 * them. Reload fetches up to 50 items into _items and adds list rows in the same order, so a
 * selected row index maps straight into _items; ShowSelected fetches the full message for the
 * preview, and Do runs one action and then reloads. Every event handler goes through Guard, which
 * turns failures into the status line instead of letting them reach Outlook. Each server call
 * builds a fresh client from the saved settings. Layout_ switches between side-by-side and stacked
 * panes as the width changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Gauntlet.Client;

namespace Gauntlet.OutlookAddIn {
    // The hold queue, inside Outlook.
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("0874A6AB-F904-4367-B96F-1559365043B9")]
    [System.Runtime.InteropServices.ProgId("Gauntlet.QuarantinePane")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class QuarantinePane : UserControl {
        // Must match ProgId above.
        internal const string ProgIdValue = "Gauntlet.QuarantinePane";

        /// <summary>
        /// Continuation marker of the last page; it is only checked for null, to tell whether more
        /// than the 50 shown are held.
        /// </summary>
        private string _next;
        /// <summary>
        /// Height 0 in MaximumSize leaves the height unbounded, so the status text wraps at 1400
        /// pixels and grows downward.
        /// </summary>
        private readonly Label _status = new Label { AutoSize = true, MaximumSize = new Size(1400, 0) };
        private readonly ActionButton _refresh = new ActionButton("Refresh", Glyph.Refresh, Color.FromArgb(47, 93, 138), false);
        private readonly ActionButton _setup = new ActionButton("Settings", Glyph.Settings, Color.FromArgb(90, 98, 108), false);
        private readonly CheckBox _showHidden = new CheckBox { Text = "Show hidden", AutoSize = true };
        /// <summary>
        /// Single selection is what the Selected property relies on.
        /// </summary>
        private readonly ListView _list = new ListView
        {
            View = View.Details, FullRowSelect = true, MultiSelect = false,
            HideSelection = false, Dock = DockStyle.Fill
        };
        private readonly DetailView _preview = new DetailView { Dock = DockStyle.Fill };
        /// <summary>
        /// The initial splitter distance is replaced by Layout_ on the first resize.
        /// </summary>
        private readonly SplitContainer _split = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 200
        };
        private readonly ActionButton _release = new ActionButton("Release", Glyph.Release, Color.FromArgb(46, 125, 50), true);
        private readonly ActionButton _allow = new ActionButton("Always allow sender", Glyph.Allow, Color.FromArgb(47, 93, 138), true);
        private readonly ActionButton _block = new ActionButton("Block sender", Glyph.Block, Look.Danger, true);
        private readonly ActionButton _hide = new ActionButton("Hide", Glyph.Hide, Color.FromArgb(90, 98, 108), false);
        private readonly ActionButton _ask = new ActionButton("Ask admin to allow domain", Glyph.Ask, Color.FromArgb(47, 93, 138), false);
        /// <summary>
        /// Kept parallel to _list.Items: index i of one is row i of the other.
        /// </summary>
        private List<QuarantineItem> _items = new List<QuarantineItem>();

        public QuarantinePane() {
            Font = SystemFonts.MessageBoxFont;
            Dock = DockStyle.Fill;
            MinimumSize = new Size(260, 320);
            _list.Columns.Add("Sender", 150);
            _list.Columns.Add("Subject", 170);
            _list.Columns.Add("Score", 60);
            _list.Columns.Add("Received", 90);
            // With owner drawing on, DrawCell paints every cell; DrawItem is left empty so the row
            // is not painted twice, and headers use the default drawing.
            _list.OwnerDraw = true;

            // The image list only reserves row height for the score pill.
            _list.SmallImageList = new ImageList { ImageSize = new Size(1, 30) };
            _list.DrawColumnHeader += (s, e) => e.DrawDefault = true;
            _list.DrawItem += (s, e) => { };
            _list.DrawSubItem += DrawCell;

            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, 6),
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true
            };
            bar.Controls.AddRange(new Control[] { _refresh, _setup, _showHidden });

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 8, 0, 2),
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true
            };
            actions.Controls.AddRange(new Control[] { _release, _allow, _block, _hide, _ask });

            _split.Panel1.Controls.Add(_list);
            _split.Panel2.Controls.Add(_preview);

            // The status line sits at the top of the remaining space, so it can wrap
            // and grow in a narrow panel without clipping the buttons below it or
            // the bar above it.
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
            // Docking is laid out from the last-added control back, so bar takes the top edge
            // first, _status sits under it, actions take the bottom and _split fills the rest;
            // changing the order of these adds changes the stacking.
            body.Controls.Add(_split);
            body.Controls.Add(actions);
            body.Controls.Add(_status);
            body.Controls.Add(bar);
            Controls.Add(body);
            _status.Dock = DockStyle.Top;

            // Actions stay disabled until a single held message is selected.
            SetActionsEnabled(false);
            _refresh.Click += (s, e) => Guard(() => Reload());
            _setup.Click += (s, e) => Guard(() => { using (var d = new SettingsDialog(Settings.Load())) d.ShowDialog(); Reload(); });
            _showHidden.CheckedChanged += (s, e) => Guard(() => Reload());
            _list.SelectedIndexChanged += (s, e) => Guard(ShowSelected);
            _release.Click += (s, e) => Guard(() => Do("release"));
            _allow.Click += (s, e) => Guard(() => Do("allow"));
            _block.Click += (s, e) => Guard(() => Do("block"));
            _hide.Click += (s, e) => Guard(() => Do("hide"));
            _ask.Click += (s, e) => Guard(() => Do("ask"));
            // The queue loads the first time the pane is shown, and again whenever it becomes
            // visible while the list is empty.
            VisibleChanged += (s, e) => { if (Visible && _items.Count == 0) Guard(() => Reload()); };
        }

        /// <summary>
        /// Public, and so exposed through the AutoDual class interface, for a reload requested from
        /// outside the pane.
        /// </summary>
        public void Refresh_() { Guard(() => Reload()); }

        // === layout ===========================================================

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            Layout_();
        }

        // List and preview side by side when wide, stacked when narrow; Subject
        // takes the width the other columns leave.
        private void Layout_() {
            try {
                // For example, a width of 800 chooses side-by-side, and a split width of 788 puts
                // the splitter at 362; stacked at a height of 500 gives min(220, 250) = 220, while
                // a height of 200 gives 100, raised to the floor of 120.
                var wide = Width >= 720;
                var dir = wide ? Orientation.Vertical : Orientation.Horizontal;
                if (_split.Orientation != dir) _split.Orientation = dir;
                var along = wide ? _split.Width : _split.Height;
                _split.SplitterDistance = Math.Max(120, wide ? (int)(along * 0.46) : Math.Min(220, along / 2));
                var fixedCols = _list.Columns[0].Width + _list.Columns[2].Width + _list.Columns[3].Width;
                // Subject gets the client width left after the other columns and 4 spare pixels:
                // with the default 150 + 60 + 90 = 300, a 500-pixel list gives Subject 196, never
                // below 120. Any exception, such as a splitter distance out of range during early
                // layout, is ignored.
                _list.Columns[1].Width = Math.Max(120, _list.ClientSize.Width - fixedCols - 4);
            } catch { }
        }

        private void DrawCell(object sender, DrawListViewSubItemEventArgs e) {
            var selected = e.Item.Selected;
            var g = e.Graphics;
            using (var b = new SolidBrush(selected ? SystemColors.Highlight : SystemColors.Window))
                g.FillRectangle(b, e.Bounds);
            var fore = selected ? SystemColors.HighlightText : e.Item.ForeColor;

            // Only a score cell that parses as a number gets a pill; an empty score falls to the
            // plain-text branch and draws nothing.
            if (e.ColumnIndex == 2 && double.TryParse(e.SubItem.Text, out var score))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The pill is 20 pixels tall, centred vertically, and at most 48 wide, or the cell
                // width less 8 when that is narrower.
                var pill = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + (e.Bounds.Height - 20) / 2, Math.Min(48, e.Bounds.Width - 8), 20);
                // Scores of 5 and above use the danger colours, lower ones the warning colours,
                // whether or not the row is selected.
                var high = score >= 5;
                using (var p = Look.Round(pill, 10))
                using (var b = new SolidBrush(high ? Look.DangerSoft : Look.WarnSoft)) g.FillPath(b, p);
                using (var bold = new Font(Font, FontStyle.Bold))
                    TextRenderer.DrawText(g, e.SubItem.Text, bold, pill,
                        high ? Look.Danger : Look.Warn,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
            {
                // Plain cells are inset 4 pixels horizontally and cut with an ellipsis on one
                // line.
                TextRenderer.DrawText(g, e.SubItem.Text, Font, Rectangle.Inflate(e.Bounds, -4, 0), fore,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        private QuarantineItem Selected =>
            _list.SelectedIndices.Count == 1 ? _items[_list.SelectedIndices[0]] : null;

        private void SetActionsEnabled(bool on) {
            foreach (var b in new[] { _release, _allow, _block, _hide, _ask }) b.Enabled = on;
        }

        /// A client per call, and never held across calls: the key and address change
        /// on the web and must not need an Outlook restart.
        private GauntletClient NewClient(out bool configured) {
            var s = Settings.Load();
            configured = s.IsConfigured;
            // Returns null when settings are incomplete; callers test configured before the using
            // block, so the null is never disposed.
            return configured ? new GauntletClient(s.Url, s.Key) : null;
        }

        // === actions ===========================================================

        private void Reload() {
            // Everything is cleared first, so a failed fetch leaves an empty list rather than
            // stale rows.
            _items.Clear(); _list.Items.Clear(); _preview.Clear();
            SetActionsEnabled(false);

            bool configured;
            var client = NewClient(out configured);
            if (!configured) { Say("Not set up yet. Press Settings and paste your Gauntlet link."); return; }

            using (client)
            {
                var hidden = _showHidden.Checked;
                // Hidden messages are included only when Show hidden is ticked.
                var page = Connect.Wait(() => client.ListAsync(50, null, hidden));
                _items = page.Items; _next = page.Next;
                foreach (var i in _items) _list.Items.Add(Row(i));

                // When nothing is shown, say whether hidden messages are waiting.
                string note = "Nothing is being held for you.";
                if (_items.Count == 0 && !hidden)
                {
                    // A second request with hidden messages included is made only to count them;
                    // "+" is appended when more pages exist, e.g. "50+".
                    var all = Connect.Wait(() => client.ListAsync(50, null, true));
                    if (all.Items.Count > 0)
                        note = "Nothing to show, but " + all.Items.Count + (all.Next != null ? "+" : "") +
                               " held message(s) are hidden (blocked senders or hidden by you). Tick Show hidden to see them.";
                }

                // "(newest 50)" marks that only the first page is listed.
                Say(_items.Count == 0 ? note :
                    $"{_items.Count} held{(_next != null ? " (newest 50)" : "")}. Select one to read it.");
                Connect.Current?.RefreshCount();
            }
        }

        private static ListViewItem Row(QuarantineItem it) {
            var li = new ListViewItem(new[] {
                it.Sender ?? it.SenderAddress ?? "",
                it.Subject ?? "(no subject)",
                it.SpamScore.HasValue ? it.SpamScore.Value.ToString("0.0") : "",
                it.ReceivedAt.HasValue ? it.ReceivedAt.Value.LocalDateTime.ToString("dd MMM HH:mm") : ""
            });
            // Grey text marks hidden items, so they stand out when Show hidden is on.
            if (it.Hidden) li.ForeColor = SystemColors.GrayText;
            return li;
        }

        private void ShowSelected() {
            var it = Selected;
            SetActionsEnabled(it != null);
            if (it == null) { _preview.Clear(); return; }
            // The button label follows the selected item, so the same button hides or unhides.
            _hide.Text = it.Hidden ? "Unhide" : "Hide";

            bool configured;
            var client = NewClient(out configured);
            if (!configured) return;
            using (client)
            {
                // Each selection fetches the full message from the server for the preview.
                var d = Connect.Wait(() => client.GetAsync(it.Id));
                _preview.ShowMessage(d, it.Recipient);
            }
        }

        private void Do(string what) {
            var it = Selected;
            if (it == null) return;
            // The address is preferred over the display name in prompts and status text.
            var who = it.SenderAddress ?? it.Sender;

            // Blocking and always-allowing are confirmed first.
            if (what == "block" && MessageBox.Show("Block " + who + " for " + it.Recipient + "?\r\n\r\nFuture mail from them will be blocked. This one stays held.",
                    "Gauntlet", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            if (what == "allow" && MessageBox.Show("Always allow " + who + " for " + it.Recipient + ", and release this message?",
                    "Gauntlet", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            bool configured;
            var client = NewClient(out configured);
            if (!configured) return;
            using (client)
            {
                string done;
                switch (what)
                {
                    case "release":
                        Connect.Wait(() => client.ReleaseAsync(it.Id));
                        done = "Released. It will arrive in your inbox shortly."; break;
                    case "allow":
                        Connect.Wait(() => client.AllowAsync(it.Id));
                        done = "Allowed " + who + " and released the message."; break;
                    case "block":
                        Connect.Wait(() => client.BlockAsync(it.Id));
                        done = "Blocked " + who + "."; break;
                    case "hide":
                        // The flag sent is the opposite of the item's current state, and the
                        // status text is chosen from that same old state.
                        Connect.Wait(() => client.HideAsync(it.Id, !it.Hidden));
                        done = it.Hidden ? "Unhidden." : "Hidden."; break;
                    default:
                        // Every action other than the four named, in practice "ask", requests a
                        // domain allow from the administrators.
                        Connect.Wait(() => client.RequestDomainAllowAsync(it.Id));
                        done = "Asked your administrators to allow this sender's domain. You'll be emailed their answer.";
                        break;
                }
                // Reload clears the selection and writes its own status, so Say must come after it
                // for the action's result to stay visible.
                Reload();
                Say(done);
            }
        }

        private void Say(string text) { _status.Text = text; }

        private void Guard(Action a) {
            try { a(); }
            catch (GauntletException e) {
                Connect.Log("pane: " + (int)e.Status + " " + e.Code);
                Say(e.Message);
                // NotCovered disables the action buttons after the error message is shown; any
                // other exception only sets the status line.
                if (e.NotCovered) SetActionsEnabled(false);
            }
            catch (Exception e) { Connect.Log("pane failed: " + e); Say("Something went wrong: " + e.Message); }
        }
    }
}
