/*
 * Hosts a COM add-in for Outlook. It supplies ribbon XML for the main window and for opened mail,
 * answers the ribbon's callbacks, and hands the reporting work to MailActions. OnConnection keeps
 * the Outlook application and publishes the instance as Current. OnStartupComplete then creates a
 * hidden control, whose handle lets thread-pool tasks marshal back to the UI thread, and starts a
 * two-minute timer that refreshes the held-mail count and checks for updates. One field, _held,
 * drives the tab label, the held-mail button label and a numbered tray badge, while a found update
 * manifest in _update reveals the Update group. Every user-triggered callback runs through
 * Guarded, so an exception is logged and shown instead of reaching Outlook.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Gauntlet.OutlookAddIn
{
    /// <summary>
    /// The GUID equals ClassId, and Register writes the Outlook add-in key under ProgIdValue, so
    /// renaming the ProgId also moves that key. AutoDual exposes the public methods through
    /// IDispatch, which is how the ribbon reaches callbacks such as OnReportSpam by the names
    /// written in the XML.
    /// </summary>
    [Guid("6FF0EF44-4C11-4C44-8AFA-603B59D5A753")]
    [ProgId(ProgIdValue)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Connect : IDTExtensibility2, IRibbonExtensibility, ICustomTaskPaneConsumer
    {
        /// <summary>
        /// Same value as the Guid attribute on the class.
        /// </summary>
        internal const string ClassId = "6FF0EF44-4C11-4C44-8AFA-603B59D5A753";
        internal const string ProgIdValue = "Gauntlet.OutlookAddIn";

        /// <summary>
        /// Set in OnConnection and released with ReleaseComObject in OnDisconnection; it is null if
        /// the host object is not an Outlook application.
        /// </summary>
        private Outlook.Application _outlook;
        /// <summary>
        /// Set by OnRibbonLoad; until then every invalidation is skipped by its null check.
        /// </summary>
        private IRibbonUI _ribbon;
        private ICTPFactory _paneFactory;
        /// <summary>
        /// Two-minute poll started in OnStartupComplete and stopped in OnDisconnection.
        /// </summary>
        private System.Windows.Forms.Timer _poll;
        /// <summary>
        /// Hidden control created on Outlook's UI thread, which SetHeld and CheckForUpdate use to
        /// BeginInvoke from background tasks. While it is null or has no handle, those paths run on
        /// whatever thread calls them.
        /// </summary>
        private Control _ui;

        /// <summary>
        /// The three report buttons, the same in both ribbons below.
        /// </summary>
        private const string Buttons = @"
                      <button id='gauntletSpam' label='Report spam' size='large' getImage='GetImage'
                              screentip='Report spam' supertip='Block this sender for your mailbox, teach Gauntlet from the message, and move it to Junk.'
                              onAction='OnReportSpam' />
                      <button id='gauntletHam' label='Not spam' size='large' getImage='GetImage'
                              screentip='Not spam' supertip='Allow this sender for your mailbox, teach Gauntlet from the message, and move it to the Inbox.'
                              onAction='OnNotSpam' />
                      <button id='gauntletUndo' label='Undo report' size='large' imageMso='Undo'
                              screentip='Undo a spam report' supertip='Unblock the sender, un-teach the message, and ask the public spam services to revoke the report.'
                              onAction='OnUndoReport' />";

        /// <summary>
        /// Ribbon for the main window, returned by GetCustomUI. The getVisible callbacks split the
        /// groups: Report and Held mail show only when linked, Connect only when unlinked, and
        /// Update only when a manifest is known. Control ids such as gauntletPane are matched by
        /// GetImage and by InvalidateControl, so they must stay in step with those methods.
        /// </summary>
        private static readonly string ExplorerXml = @"<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui' onLoad='OnRibbonLoad'>
                <ribbon><tabs>
                  <tab id='gauntletTab' getLabel='GetTabLabel'>
                    <group id='gauntletReport' label='Report' getVisible='LinkedVisible'>" + Buttons + @"
                    </group>
                    <group id='gauntletHeld' label='Held mail' getVisible='LinkedVisible'>
                      <button id='gauntletPane' getLabel='GetPaneLabel' size='large' getImage='GetImage'
                                    screentip='Mail Gauntlet is holding' supertip='See the spam Gauntlet is holding for you, and why. Release, allow, block or hide it. The window can be resized and remembers its size.'
                                    onAction='OnOpenHeld' />
                    </group>
                    <group id='gauntletConnect' label='Connect' getVisible='UnlinkedVisible'>
                      <button id='gauntletGetLink' label='Get my link' size='large' imageMso='HyperlinkInsert'
                              screentip='Get your Gauntlet link' supertip='Opens your Gauntlet page. Enter your email address, open the email Gauntlet sends you, copy the link on the page, then choose Settings here and paste it.'
                              onAction='OnGetLink' />
                    </group>
                    <group id='gauntletSetup' label='Setup'>
                      <button id='gauntletSettings' label='Settings' size='large' imageMso='AdvancedFileProperties'
                              screentip='Gauntlet settings' onAction='OnSettings' />
                      <button id='gauntletAbout' getLabel='GetAboutLabel' size='large' getImage='GetImage'
                              screentip='About Gauntlet for Outlook' supertip='Shows the version you are running, and checks for a newer one.' onAction='OnAbout' />
                    </group>
                    <group id='gauntletUpdateGroup' label='Update' getVisible='UpdateVisible'>
                      <button id='gauntletUpdate' getLabel='GetUpdateLabel' size='large' getImage='GetImage'
                              screentip='A newer Gauntlet for Outlook is available' supertip='Download the update, check it is signed by GALVEFEN, and install it. Outlook closes and reopens.'
                              onAction='OnUpdate' />
                    </group>
                  </tab>
                </tabs></ribbon>
              </customUI>";

        /// <summary>
        /// Ribbon for a mail item opened in its own window. It has no onLoad, so _ribbon only ever
        /// holds the ribbon from ExplorerXml, and this class's invalidations do not reach this tab.
        /// </summary>
        private static readonly string InspectorXml = @"<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui'>
                <ribbon><tabs>
                  <tab id='gauntletReadTab' label='Gauntlet' getVisible='LinkedVisible'>
                    <group id='gauntletReadGroup' label='Report'>" + Buttons + @"
                    </group>
                  </tab>
                </tabs></ribbon>
              </customUI>";

        // Cached, because getVisible is asked on every ribbon refresh and the
        // answer is just the local file. The refresh timer invalidates it.
        private bool? _linked;

        /// <summary>
        /// Reads settings once and caches IsConfigured. RefreshCount overwrites the cache on every
        /// poll, so a change to the settings shows within one poll interval.
        /// </summary>
        private bool Linked
        {
            get
            {
                if (!_linked.HasValue)
                    _linked = Settings.Load().IsConfigured;
                return _linked.Value;
            }
        }

        /// <summary>
        /// getVisible callback for the Report and Held mail groups and for the read-window tab.
        /// </summary>
        public bool LinkedVisible(IRibbonControl c)
        {
            return Linked;
        }

        /// <summary>
        /// The inverse of LinkedVisible, so the Connect group and the linked groups never show
        /// together.
        /// </summary>
        public bool UnlinkedVisible(IRibbonControl c)
        {
            return !Linked;
        }

        /// <summary>
        /// Opens the user's Gauntlet page, where the link is requested.
        /// </summary>
        public void OnGetLink(IRibbonControl c)
        {
            Guarded(() =>
            {
                try
                {
                    // TrimEnd stops a base URL that ends in a slash from producing a double slash
                    // before "my". On .NET Framework, Process.Start with a URL opens it in the
                    // default browser.
                    Process.Start(Settings.Load().Url.TrimEnd('/') + "/my");
                }
                catch (Exception ex)
                {
                    // The failure is only logged, so Guarded never shows a dialog for this button.
                    Log("open /my failed: " + ex.Message);
                }
            });
        }

        public void OnReportSpam(IRibbonControl c)
        {
            // The three report buttons differ only in the ReportKind they pass; MailActions.Run
            // receives the Outlook application and does the work on the selected mail.
            Guarded(() => MailActions.Run(_outlook, Gauntlet.Client.ReportKind.Spam));
        }

        public void OnNotSpam(IRibbonControl c)
        {
            Guarded(() => MailActions.Run(_outlook, Gauntlet.Client.ReportKind.NotSpam));
        }

        public void OnUndoReport(IRibbonControl c)
        {
            Guarded(() => MailActions.Run(_outlook, Gauntlet.Client.ReportKind.Undo));
        }

        public void OnSettings(IRibbonControl c)
        {
            Guarded(() =>
            {
                // The dialog is modal, so RefreshCount runs only after it closes. It then picks up
                // whatever was saved and redraws the groups if linking changed.
                using (SettingsDialog dlg = new SettingsDialog(Settings.Load()))
                {
                    dlg.ShowDialog();
                }
                RefreshCount();
            });
        }

        /// <summary>
        /// Draws each custom button icon on demand as a 32 by 32 image on a transparent background
        /// and returns it as an OLE picture. Ids not named in the switch fall to the default
        /// branch. On any failure it logs and returns null, and the button shows no image.
        /// </summary>
        public object GetImage(IRibbonControl c)
        {
            try
            {
                using (Bitmap bmp = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);

                    // White stroke with round ends and joins, shared by every branch except the
                    // envelope, and disposed after the switch.
                    Pen stroke = new Pen(Color.White, 4f)
                    {
                        StartCap = System.Drawing.Drawing2D.LineCap.Round,
                        EndCap = System.Drawing.Drawing2D.LineCap.Round,
                        LineJoin = System.Drawing.Drawing2D.LineJoin.Round
                    };
                    Color ink = Color.FromArgb(0x28, 0x64, 0xbe);

                    switch (c.Id)
                    {
                        // Envelope: a filled rectangle from (3,7) to (29,26), with a white V
                        // running from (4,9) down to (16,18) and back up to (28,9).
                        case "gauntletPane":
                            using (SolidBrush inkBrush = new SolidBrush(ink))
                                g.FillRectangle(inkBrush, 3, 7, 26, 19);
                            using (Pen cut = new Pen(Color.White, 2.5f)
                            {
                                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
                            })
                            {
                                g.DrawLines(cut, new[] {
                                    new Point(4, 9), new Point(16, 18), new Point(28, 9)
                                });
                            }
                            break;
                        // Information mark: a filled disc, a vertical bar from y 14 to y 24, and a
                        // dot centred at (16,9) above the bar.
                        case "gauntletAbout":
                            using (SolidBrush aboutInk = new SolidBrush(ink))
                                g.FillEllipse(aboutInk, 2, 2, 28, 28);
                            g.DrawLine(stroke, 16, 14, 16, 24);
                            using (SolidBrush dot = new SolidBrush(Color.White))
                                g.FillEllipse(dot, 13.5f, 6.5f, 5, 5);
                            break;
                        // Upward arrow: a shaft from y 23 up to y 9, and a head through (10,14),
                        // (16,8) and (22,14).
                        case "gauntletUpdate":
                            using (SolidBrush updateInk = new SolidBrush(ink))
                                g.FillEllipse(updateInk, 2, 2, 28, 28);
                            g.DrawLine(stroke, 16, 23, 16, 9);
                            g.DrawLines(stroke, new[] { new Point(10, 14), new Point(16, 8), new Point(22, 14) });
                            break;
                        default:
                            // Spam is a red disc with a white bar, not spam a
                            // green disc with a tick.
                            bool spam = c.Id == "gauntletSpam";
                            Color disc = spam ? Color.FromArgb(0xc8, 0x28, 0x28) : Color.FromArgb(0x28, 0x96, 0x46);
                            using (SolidBrush colour = new SolidBrush(disc))
                                g.FillEllipse(colour, 2, 2, 28, 28);
                            if (spam)
                                g.DrawLine(stroke, 9, 9, 23, 23);
                            else
                                g.DrawLines(stroke, new[] { new Point(9, 17), new Point(14, 22), new Point(23, 10) });
                            break;
                    }

                    stroke.Dispose();
                    return PictureConverter.ToPictureDisp(bmp);
                }
            }
            catch (Exception ex)
            {
                Log("GetImage failed: " + ex.Message);
                return null;
            }
        }

        public string GetTabLabel(IRibbonControl c)
        {
            // _held is -1 when the count is unknown or the mailbox is unlinked, and 0 when nothing
            // is held; both give the plain label, while 3 gives "Gauntlet (3)".
            return _held > 0 ? "Gauntlet (" + _held + ")" : "Gauntlet";
        }

        public bool UpdateVisible(IRibbonControl c)
        {
            // _update is set only in CheckForUpdate, so the group appears after a check finds a
            // manifest and hides again when a later check returns null.
            return _update != null;
        }

        public string GetUpdateLabel(IRibbonControl c)
        {
            return _update == null ? "Update" : "Update to " + _update.Version;
        }

        private Gauntlet.Client.UpdateManifest _update;
        private NotifyIcon _updateTray;

        /// <summary>
        /// Unless force is set, Updater.Due decides whether to check at all. The check runs on the
        /// thread pool, and its result is applied on the UI thread when _ui allows, because
        /// applying it touches the ribbon, a NotifyIcon and Settings. A given report callback
        /// receives a one-line result, failures included; without one, the check is silent apart
        /// from the balloon.
        /// </summary>
        private void CheckForUpdate(bool force = false, Action<string> report = null)
        {
            if (force || Updater.Due())
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        Gauntlet.Client.UpdateManifest m = await Updater.CheckAsync().ConfigureAwait(false);
                        Log(m == null ? "update check: up to date" : "update check: " + m.Version + " is available");
                        Action apply = () =>
                        {
                            // A null m means up to date; assigning it clears _update, which hides
                            // the Update group on the redraw below.
                            _update = m;
                            try { if (_ribbon != null) _ribbon.Invalidate(); } catch { }
                            // Only OnAbout passes report, so an explicit check shows the balloon
                            // even for a version that was already announced.
                            if (m != null && (report != null || Settings.NotifiedVersion != m.Version))
                            {
                                // Once per version, unless asked for.
                                Settings.NotifiedVersion = m.Version;
                                NotifyUpdate(m);
                            }
                            if (report != null)
                                report(m == null ? "You are on the latest version." : "Version " + m.Version + " is available. Use the Update button on the Gauntlet tab.");
                        };
                        // Invokes only when another thread owns the handle; on the UI thread, or
                        // before _ui exists, apply runs inline.
                        if (_ui != null && _ui.IsHandleCreated && _ui.InvokeRequired)
                            _ui.BeginInvoke(apply);
                        else
                            apply();
                    }
                    catch (Exception ex)
                    {
                        Log("update check failed: " + ex.Message);
                        // Failures reach the user only when a report was asked for and the UI
                        // handle exists; a failing background poll is just logged.
                        if (report != null && _ui != null && _ui.IsHandleCreated)
                            _ui.BeginInvoke(new Action(() =>
                                report("Could not check for updates: " + ex.Message)));
                    }
                });
        }

        public static string VersionText
        {
            get
            {
                Version v = Updater.Current;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        public string GetAboutLabel(IRibbonControl c)
        {
            return "Version " + VersionText;
        }

        /// <summary>
        /// Shows what is running and offers the update check explicitly.
        /// </summary>
        public void OnAbout(IRibbonControl c)
        {
            Guarded(() =>
            {
                string next = _update == null ? "No newer version is known." : "Version " + _update.Version + " is available (Update button).";
                // Yes forces a check even when Updater.Due would skip it.
                if (MessageBox.Show("Gauntlet for Outlook " + VersionText + "\r\n\r\n" +
                                    next + "\r\n\r\nCheck for a newer version now?",
                                    "About Gauntlet",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    // Report back either way, so pressing it always does something.
                    CheckForUpdate(true, m => MessageBox.Show(m, "Gauntlet", MessageBoxButtons.OK, MessageBoxIcon.Information));
            });
        }

        /// <summary>
        /// Replaces any earlier update icon with a fresh one whose balloon click installs the
        /// update. It then removes the icon after 15 seconds, which is longer than the 10000 ms
        /// passed to ShowBalloonTip.
        /// </summary>
        private void NotifyUpdate(Gauntlet.Client.UpdateManifest m)
        {
            if (_updateTray != null)
                _updateTray.Dispose();
            _updateTray = new NotifyIcon
            {
                Icon = SystemIcons.Information,
                Visible = true,
                Text = "Gauntlet for Outlook update"
            };
            _updateTray.BalloonTipClicked += (s, e) => Guarded(InstallUpdate);
            _updateTray.ShowBalloonTip(10000, "Gauntlet for Outlook " + m.Version,
                "An update is available. Click to install it (Outlook will close and reopen).",
                ToolTipIcon.Info);
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 15000 };
            t.Tick += (s, e) =>
            {
                // The timer stops and disposes itself, so it fires only once.
                t.Stop(); t.Dispose();
                if (_updateTray != null) { _updateTray.Dispose(); _updateTray = null; }
            };
            t.Start();
        }

        /// <summary>
        /// Downloads, verifies and launches.
        /// </summary>
        public void OnUpdate(IRibbonControl c)
        {
            Guarded(InstallUpdate);
        }

        /// <summary>
        /// Reads _update once, so a check that finishes meanwhile cannot swap the manifest during
        /// the install. Only OK continues, and the download then blocks the UI thread under the
        /// wait cursor.
        /// </summary>
        private void InstallUpdate()
        {
            Gauntlet.Client.UpdateManifest m = _update;
            if (m == null) return;
            // ToString(3) gives major.minor.build, the same form as VersionText.
            if (MessageBox.Show("Gauntlet for Outlook " + m.Version + " is available (you have " + Updater.Current.ToString(3) + ").\r\n\r\n" +
                                "Install it now? Outlook will close and reopen, and Windows will ask you to allow the installer.",
                                "Gauntlet for Outlook", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            string msi;
            try
            {
                msi = Wait(() => Updater.FetchAsync(m));
            }
            catch (Exception ex)
            {
                // The message comes from InnerException when there is one, otherwise from the
                // exception itself.
                MailActions.Info("The update could not be downloaded.\r\n\r\n" + (ex.InnerException ?? ex).Message, true);
                return;
            }
            Log("update downloaded and verified: " + m.Version);
            // Launch receives the local path that FetchAsync returned.
            Updater.Launch(msi);
        }

        public string GetPaneLabel(IRibbonControl c)
        {
            // Same rule as GetTabLabel: a count of 0 or -1 shows the plain label.
            return _held > 0 ? "Held mail (" + _held + ")" : "Held mail";
        }

        public void OnOpenHeld(IRibbonControl c)
        {
            Guarded(() => ShowPane(true));
        }

        /// <summary>
        /// Only true does anything: it opens the held-mail window, or focuses it if it is already
        /// open.
        /// </summary>
        public void ShowPane(bool visible)
        {
            if (visible) HeldMailWindow.ShowOrFocus();
        }

        public void CTPFactoryAvailable(ICTPFactory factory)
        {
            try
            {
                // The factory is stored and the event logged.
                _paneFactory = factory;
                Log("task pane factory available");
            }
            catch (Exception ex)
            {
                Log("CTPFactoryAvailable failed: " + ex);
            }
        }

        /// <summary>
        /// Public, and so reachable through the COMAddIn object that OnConnection sets. It never
        /// throws; it returns one line instead: "not configured", "ok" with the account's email,
        /// tenant and address count, "refused" with the numeric status and code, or "error" with
        /// the message. It blocks the calling thread while GetMeAsync runs.
        /// </summary>
        public string Diagnose()
        {
            try
            {
                Settings s = Settings.Load();
                if (!s.IsConfigured) return "not configured";
                using (Gauntlet.Client.GauntletClient client = new Gauntlet.Client.GauntletClient(s.Url, s.Key))
                {
                    Gauntlet.Client.Me me = Wait(() => client.GetMeAsync());
                    return "ok: " + me.Email + " (" + me.Tenant + "), " + me.Addresses.Count + " address(es)";
                }
            }
            catch (Gauntlet.Client.GauntletException gex)
            {
                return "refused: " + (int)gex.Status + " " + gex.Code;
            }
            catch (Exception ex)
            {
                return "error: " + ex.Message;
            }
        }

        /// <summary>
        /// Reloads settings, updates the linked cache, and redraws the whole ribbon only when
        /// linking flips. When unlinked, the count becomes -1 at once. Otherwise the count is
        /// fetched on the thread pool and SetHeld marshals the result back. A refusal from the
        /// service resets the count to -1, while any other failure keeps the last count shown.
        /// </summary>
        internal void RefreshCount()
        {
            Settings s;
            try
            {
                s = Settings.Load();
                bool? wasLinked = _linked;
                _linked = s.IsConfigured;
                if (wasLinked != _linked)
                {
                    // Connected or disconnected, so the groups have to redraw.
                    try { if (_ribbon != null) _ribbon.Invalidate(); } catch { }
                }
                if (!s.IsConfigured)
                {
                    SetHeld(-1);
                    return;
                }
                // The task captures s, so it uses the settings read here even if they are saved
                // again before it runs.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        using (Gauntlet.Client.GauntletClient client = new Gauntlet.Client.GauntletClient(s.Url, s.Key))
                        {
                            SetHeld(await client.GetHeldCountAsync().ConfigureAwait(false));
                        }
                    }
                    catch (Gauntlet.Client.GauntletException gex) { Log("count failed: " + (int)gex.Status + " " + gex.Code); SetHeld(-1); }
                    catch (Exception ex) { Log("count failed: " + ex.Message); }
                });
            }
            catch (Exception ex)
            {
                Log("RefreshCount failed: " + ex);
            }
        }

        /// <summary>
        /// Starts at -1, so the first real count is treated as a rise and can raise the balloon.
        /// </summary>
        private int _held = -1;

        /// <summary>
        /// Callable from any thread. Once _ui has a handle, it re-posts itself to the UI thread, so
        /// _held, the ribbon and the tray are changed only there.
        /// </summary>
        private void SetHeld(int held)
        {
            if (_ui != null && _ui.IsHandleCreated && _ui.InvokeRequired)
            {
                _ui.BeginInvoke(new Action(() => SetHeld(held)));
                return;
            }
            int before = _held;
            _held = held;
            try
            {
                if (_ribbon != null)
                {
                    // Only the two controls whose labels show the count are redrawn, not the whole
                    // ribbon.
                    _ribbon.InvalidateControl("gauntletPane");
                    _ribbon.InvalidateControl("gauntletTab");
                }
            }
            catch { }
            try
            {
                UpdateTray(before, held);
            }
            catch (Exception ex)
            {
                Log("tray failed: " + ex.Message);
            }
        }

        private NotifyIcon _tray;
        /// <summary>
        /// True while the badge exists and has been shown, so PinTray runs once each time the badge
        /// appears.
        /// </summary>
        private bool _trayVisible;

        // Frees the handle that GetHicon makes in UpdateTray; user32 exists on Windows alone.
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        private void PinTray()
        {
            // Registration with the notification area is not synchronous:
            // pinning straight after Visible=true found no icon to promote.
            int tries = 0;
            // Up to five attempts, 1.5 seconds apart, about 7.5 seconds in all. The timer stops
            // after the first attempt in which Promote reports at least one icon, or after the
            // fifth; an exception counts as zero.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 1500 };
            t.Tick += (s, e) =>
            {
                int n = 0;
                // The text matches the start of the tooltip that UpdateTray sets.
                try { n = TrayPin.Promote("Gauntlet is holding"); }
                catch { }
                if (n > 0) Log("tray icon pinned to the taskbar");
                if (n > 0 || ++tries >= 5) { t.Stop(); t.Dispose(); }
            };
            t.Start();
        }

        /// <summary>
        /// A count of 0, or -1 for unknown, removes the badge entirely. Otherwise it creates the
        /// icon once, redraws the number on a red disc, and raises a balloon only when the count
        /// rose since the previous call.
        /// </summary>
        private void UpdateTray(int before, int held)
        {
            if (held <= 0)
            {
                if (_tray != null)
                {
                    _tray.Visible = false;
                    _tray.Dispose();
                    _tray = null;
                    _trayVisible = false;
                }
                return;
            }
            if (_tray == null)
            {
                _tray = new NotifyIcon { Text = "Gauntlet" };
                // A click on the icon and a click on its balloon both open the held-mail window.
                _tray.Click += (s, e) => Guarded(() => ShowPane(true));
                _tray.BalloonTipClicked += (s, e) => Guarded(() => ShowPane(true));
            }
            using (Bitmap bmp = new Bitmap(32, 32))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (SolidBrush red = new SolidBrush(Color.FromArgb(0xc8, 0x28, 0x28)))
                    g.FillEllipse(red, 0, 0, 31, 31);
                // The font shrinks as the number grows: one digit at 18 px, two digits at 14 px,
                // and anything over 99 shows "99+" at 11 px.
                string text = held > 99 ? "99+" : held.ToString();
                using (Font font = new Font("Segoe UI", text.Length > 2 ? 11 : text.Length > 1 ? 14 : 18, FontStyle.Bold, GraphicsUnit.Pixel))
                using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(text, font, Brushes.White, new RectangleF(0, 0, 32, 32), fmt);
                IntPtr hicon = bmp.GetHicon();
                // The old icon is disposed only after the new one is assigned, so the tray never
                // refers to a disposed icon. The tray gets a copy that owns its handle, and the
                // handle from GetHicon, which no Icon frees, is destroyed here.
                Icon old = _tray.Icon;
                using (Icon drawn = Icon.FromHandle(hicon)) _tray.Icon = (Icon)drawn.Clone();
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) DestroyIcon(hicon);
                if (old != null) old.Dispose();
            }
            _tray.Text = held == 1 ? "Gauntlet is holding 1 message for you" : "Gauntlet is holding " + held + " messages for you";
            bool newlyVisible = !_trayVisible;
            _tray.Visible = true;
            _trayVisible = true;
            if (newlyVisible) PinTray();
            // before is the previous _held: 2 then 3 raises the balloon, 3 then 2 does not, and
            // from -1 any positive count does.
            if (held > before)
                _tray.ShowBalloonTip(8000, "Gauntlet is holding mail",
                    held == 1 ? "1 message is waiting. Click to review it." : held + " messages are waiting. Click to review them.",
                    ToolTipIcon.Info);
        }

        /// <summary>
        /// Wraps every user-triggered callback. The full exception goes to the log and only its
        /// message goes to the user. The dialog call is guarded too, so a failure while showing it
        /// cannot escape into Outlook.
        /// </summary>
        private static void Guarded(Action a)
        {
            try { a(); }
            catch (Exception ex)
            {
                Log("callback failed: " + ex);
                try { MailActions.Info("Gauntlet could not do that.\r\n\r\n" + ex.Message, true); } catch { }
            }
        }

        /// <summary>
        /// Runs during COM registration and writes the per-user key that Outlook reads to find
        /// add-ins. LoadBehavior 3 asks Outlook to load the add-in at startup.
        /// </summary>
        [ComRegisterFunction]
        public static void Register(Type t)
        {
            // A per-user Office add-in, so no elevation.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Office\Outlook\Addins\" + ProgIdValue))
            {
                key.SetValue("Description", "Report spam to Gauntlet and manage the mail it is holding for you");
                key.SetValue("FriendlyName", "Gauntlet for Outlook");
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            }
        }

        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            // Removes the whole key. A missing key is not an error, so unregistering twice is
            // harmless.
            Registry.CurrentUser.DeleteSubKeyTree(
                @"Software\Microsoft\Office\Outlook\Addins\" + ProgIdValue, throwOnMissingSubKey: false);
        }

        /// <summary>
        /// Runs before the ribbon and startup callbacks. Every step is caught and logged, so a
        /// failure here does not stop Outlook from loading.
        /// </summary>
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            try
            {
                _outlook = application as Outlook.Application;
                Current = this;
                // Make sure TLS 1.2 is offered.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                COMAddIn addIn = addInInst as COMAddIn;
                // Exposes this instance, Diagnose included, through the COMAddIn's Object
                // property.
                if (addIn != null) addIn.Object = this;
                Log("connected: mode=" + connectMode + ", outlook=" + (_outlook?.Version ?? "unknown")
                    + ", bitness=" + (IntPtr.Size == 8 ? "x64" : "x86") + ", clr=" + Environment.Version
                    + ", v=" + typeof(Connect).Assembly.GetName().Version);
            }
            catch (Exception ex)
            {
                Log("OnConnection failed: " + ex);
            }
        }

        public void OnStartupComplete(ref Array custom)
        {
            try
            {
                Log("startup complete: profile=" + (_outlook == null ? "none" : _outlook.Session.CurrentProfileName));
                _ui = new Control();
                // Reading Handle forces the window to be created on this thread, which is what
                // makes InvokeRequired and BeginInvoke work from background tasks.
                var h = _ui.Handle;
                _poll = new System.Windows.Forms.Timer { Interval = 120000 };
                // Every two minutes: refresh the count, and check for updates when Updater.Due
                // agrees.
                _poll.Tick += (s, e) => { RefreshCount(); CheckForUpdate(); };
                _poll.Start();
                // First count at once, rather than after the first two-minute tick.
                RefreshCount();
                // Once, shortly after start, whether or not a check is due.
                System.Windows.Forms.Timer first = new System.Windows.Forms.Timer { Interval = 20000 };
                // A one-shot timer: it stops and disposes itself before forcing the check.
                first.Tick += (s, e) => { first.Stop(); first.Dispose(); CheckForUpdate(true); };
                first.Start();
            }
            catch (Exception ex)
            {
                Log("OnStartupComplete failed: " + ex);
            }
        }

        public void OnBeginShutdown(ref Array custom)
        {
            Log("shutdown beginning");
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            // The finally block releases the Outlook reference and forces a collection and
            // finalizers, even if stopping the poll or the tray threw.
            try
            {
                Log("disconnected: " + removeMode);
                if (_poll != null) { _poll.Stop(); _poll.Dispose(); }
                if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
            }
            finally
            {
                if (_outlook != null)
                {
                    Marshal.ReleaseComObject(_outlook);
                    _outlook = null;
                }
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        public void OnAddInsUpdate(ref Array custom) { }

        public string GetCustomUI(string ribbonId)
        {
            try
            {
                Log("ribbon requested for " + ribbonId);
                // Outlook's ribbon ids for the main window and for a read-mail window; any other
                // id gets null, which leaves that ribbon unchanged.
                if (ribbonId == "Microsoft.Outlook.Explorer") return ExplorerXml;
                if (ribbonId == "Microsoft.Outlook.Mail.Read") return InspectorXml;
                return null; // No compose, contact or calendar ribbon.
            }
            catch (Exception ex)
            {
                Log("GetCustomUI failed: " + ex);
                return null;
            }
        }

        public void OnRibbonLoad(IRibbonUI ribbon)
        {
            // Later invalidations use this ribbon; until it arrives, _ribbon is null and redraws
            // are skipped.
            _ribbon = ribbon;
        }

        /// <summary>
        /// Runs the work on the thread pool and blocks until it finishes,
        /// showing the wait cursor meanwhile.
        /// </summary>
        internal static T Wait<T>(Func<System.Threading.Tasks.Task<T>> work)
        {
            Cursor previous = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // The work runs on the pool, so its awaits do not need this thread while it waits
                // in GetResult. GetResult rethrows the work's own exception rather than an
                // AggregateException.
                var task = System.Threading.Tasks.Task.Run(work);
                return task.GetAwaiter().GetResult();
            }
            finally
            {
                // Restores the cursor on success and on failure.
                Cursor.Current = previous;
            }
        }

        internal static void Wait(Func<System.Threading.Tasks.Task> work)
        {
            // Adapts work with no result to the generic form by returning null.
            Wait<object>(async () => { await work().ConfigureAwait(false); return null; });
        }

        /// <summary>
        /// Icons for buttons have to come back as an OLE picture.
        /// </summary>
        private sealed class PictureConverter : AxHost
        {
            /// <summary>
            /// Exists only to reach the protected static AxHost.GetIPictureDispFromPicture; the
            /// private constructor keeps it from being created from outside.
            /// </summary>
            private PictureConverter() : base(String.Empty) { }

            public static object ToPictureDisp(Image image)
            {
                return AxHost.GetIPictureDispFromPicture(image);
            }
        }

        /// <summary>
        /// Set to the loaded instance in OnConnection, so static code can reach it.
        /// </summary>
        internal static Connect Current { get; private set; }

        /// <summary>
        /// %LocalAppData%\Gauntlet\addin.log.
        /// </summary>
        internal static string LogPath
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Gauntlet", "addin.log");
            }
        }

        /// <summary>
        /// Creates the folder if needed and appends one line: a UTC timestamp to the millisecond,
        /// then "Z" and two spaces, then the message. Any I/O failure is swallowed, so logging
        /// never throws into its callers.
        /// </summary>
        internal static void Log(string message)
        {
            try
            {
                string path = LogPath;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.AppendAllText(path, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + "Z  " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
