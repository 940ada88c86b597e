/*
 * Reports the message the user is looking at to the Gauntlet service and then files it. Run drives
 * the whole path: it makes sure settings are configured (offering the settings dialog once), finds
 * the current mail, takes the sender, envelope sender and Message-ID from the message's transport
 * headers, optionally asks for confirmation, calls the service, moves the mail, and shows a
 * summary built by Describe. Move runs only after ReportAsync returns, so an exception from the
 * service call skips the move. Every failure ends in a message box rather than escaping to
 * Outlook.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Gauntlet.Client;
using Exception = System.Exception;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace Gauntlet.OutlookAddIn {
    internal static class MailActions {
        /// <summary>
        /// MAPI property path read through PropertyAccessor in ReadHeaders to get the header block
        /// as one string.
        /// </summary>
        private const string TransportHeaders = "http://schemas.microsoft.com/mapi/proptag/0x007D001F";

        /// The message on screen: the open window, or what is selected.
        internal static MailItem CurrentMail(Application app) {
            object item = null;
            // An open message window wins over the explorer selection; Outlook collections are
            // 1-based, so Selection[1] is the first selected item.
            var inspector = app.ActiveInspector();
            if (inspector != null) item = inspector.CurrentItem;
            else {
                var explorer = app.ActiveExplorer();
                if (explorer != null && explorer.Selection != null && explorer.Selection.Count > 0)
                    item = explorer.Selection[1];
            }
            // Anything that is not a MailItem, such as a meeting or contact, becomes null, which
            // Run reports as "Select a message first."
            return item as MailItem;
        }

        internal static void Run(Application app, ReportKind kind) {
            try
            {
                // Settings are loaded again after the dialog because it may have saved new values;
                // if they are still incomplete the report is dropped silently.
                var settings = Settings.Load();
                if (!settings.IsConfigured)
                {
                    using (var d = new SettingsDialog(settings)) d.ShowDialog();
                    settings = Settings.Load();
                    if (!settings.IsConfigured) return;
                }

                var mail = CurrentMail(app);
                if (mail == null)
                {
                    Info("Select a message first.");
                    return;
                }

                // The sender comes from the transport headers; Outlook's own sender
                // address is the fallback when the headers lack one.
                var headers = ReadHeaders(mail);
                var from = RawMessage.AddressOf(RawMessage.Header(headers, "From")) ?? SmtpSender(mail);
                var envelope = RawMessage.AddressOf(RawMessage.Header(headers, "Return-Path"));
                // "-" stands in when there is no Message-ID header, so the report never carries a
                // null id.
                var messageId = RawMessage.Header(headers, "Message-ID") ?? "-";

                // Declining the confirmation returns before any network call is made.
                if (settings.Confirm && !Confirm(kind, mail.Subject, from, settings)) return;

                using (var client = new GauntletClient(settings.Url, settings.Key))
                {
                    // The user's own addresses from the service let PickRecipient choose which of
                    // the candidate header addresses belongs to this mailbox.
                    var me = Connect.Wait(() => client.GetMeAsync());

                    var candidates = new List<string>();
                    // Candidates are gathered in this order, and each header value is split on
                    // commas, so a To of "a@x, b@y" adds two entries.
                    foreach (var h in new[] { "Delivered-To", "X-Original-To", "To", "Cc" })
                    {
                        var v = RawMessage.Header(headers, h);
                        if (v != null) candidates.AddRange(v.Split(','));
                    }
                    string recipient = RawMessage.PickRecipient(candidates, me.Addresses, me.Email);

                    // The message copy is rebuilt from the headers and the displayed body.
                    byte[] raw = null;
                    // Build may still return null; Describe then reports the message as too large
                    // to send and that only the sender was listed.
                    if (settings.Teach)
                        raw = RawMessage.Build(headers, mail.Body, mail.HTMLBody);

                    var result = Connect.Wait(() => client.ReportAsync(
                        kind, messageId, recipient, from, envelope, raw, settings.Teach));

                    // Undo leaves the message where it is; a failed move is logged and only drops
                    // the "Moved to" line.
                    var movedTo = Move(mail, kind);
                    Info(Describe(kind, result, from, movedTo, settings.Teach, raw != null));
                }
            }
            catch (GauntletException e) { Connect.Log("report failed: " + (int)e.Status + " " + e.Code); Info(e.Message, warn: true); }
            catch (Exception e) { Connect.Log("report failed: " + e); Info("Something went wrong and nothing was changed.\r\n\r\n" + e.Message, warn: true); }
        }

        // === raw headers, from the message itself =========================

        private static string ReadHeaders(MailItem mail) {
            // A missing property also becomes an empty string through the ?? fallback, so header
            // lookups always get a non-null string.
            try {
                return mail.PropertyAccessor.GetProperty(TransportHeaders) as string ?? "";
            } catch (COMException) {
                return ""; // an offline item, a fake, or a copy that lost them
            }
        }

        /// The sender's real SMTP address, when Exchange's headers cannot supply one.
        private static string SmtpSender(MailItem mail) {
            // Exchange-internal senders carry an address without "@" or one starting with "/", so
            // the Exchange user's primary SMTP address is looked up instead; either result is
            // lower-cased, and null means nothing usable was found.
            try {
                var smtp = mail.SenderEmailAddress;
                if (!string.IsNullOrEmpty(smtp) && smtp.Contains("@") && !smtp.StartsWith("/"))
                    return smtp.ToLowerInvariant();
                return mail.Sender?.GetExchangeUser()?.PrimarySmtpAddress?.ToLowerInvariant();
            } catch (COMException) { return null; }
        }

        // === confirmation wording ===

        private static bool Confirm(ReportKind kind, string subject, string from, Settings s) {
            // Subjects longer than 70 characters are cut, e.g. a 100-character subject shows its
            // first 70 characters followed by "...".
            var about = string.IsNullOrEmpty(subject) ? "this message" : "\"" + Truncate(subject, 70) + "\"";
            string msg;
            switch (kind) {
                case ReportKind.Spam:
                    // The sharing sentence appears only when teaching is on; otherwise the text
                    // ends in a trailing space that the Trim below removes.
                    msg = "Report " + about + " from " + (from ?? "this sender") + " as spam?\r\n\r\n" +
                          "Gauntlet will block this sender for your mailbox and learn from the message. " +
                          (s.Teach ? "If your company allows it, the message is also shared with public spam services (Razor and Pyzor). That cannot be fully undone." : "");
                    break;
                case ReportKind.NotSpam:
                    msg = "Mark " + about + " from " + (from ?? "this sender") + " as NOT spam?\r\n\r\n" +
                          "Gauntlet will allow this sender for your mailbox and learn from the message.";
                    break;
                default:
                    msg = "Undo the spam report for " + about + "?\r\n\r\n" +
                          "Gauntlet will unblock the sender, un-teach the message and ask the public spam services to revoke.";
                    break;
            }
            // Spam reports get the warning icon and the others a question icon; only Yes lets Run
            // continue.
            return MessageBox.Show(msg.Trim(), "Gauntlet", MessageBoxButtons.YesNo, kind == ReportKind.Spam ? MessageBoxIcon.Warning : MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// Move the message to Junk for a spam report, to the Inbox for a
        /// not-spam report; an undo leaves it where it is.
        private static string Move(MailItem mail, ReportKind kind) {
            if (kind == ReportKind.Undo) return null;
            try {
                // The target folder comes from the store holding the message, so mail in a second
                // mailbox moves to that mailbox's Junk or Inbox; a message with no folder parent
                // is left alone.
                var store = (mail.Parent as MAPIFolder)?.Store;
                if (store == null) return null;
                var target = store.GetDefaultFolder(
                    kind == ReportKind.Spam ? OlDefaultFolders.olFolderJunk : OlDefaultFolders.olFolderInbox);
                mail.Move(target);
                return target.Name;
            } catch (Exception e) {
                Connect.Log("move failed: " + e.Message);
                return null;
            }
        }

        /// What actually happened, in the user's words.
        internal static string Describe(ReportKind kind, ReportResult r, string from, string movedTo, bool teach, bool sentRaw) {
            // Lines are added in a fixed order: the outcome, the move, the teaching result, then
            // sharing with the public services.
            var lines = new List<string>();
            switch (kind) {
                case ReportKind.Spam:
                    // A spoofed-own-company result overrides the block message; otherwise the
                    // address the service listed is preferred over the header sender.
                    lines.Add(r.Spoofed
                        ? "Reported. Not blocked: it claims to be from your own company, so Gauntlet judged it by content."
                        : "Reported. " + (r.Listed ?? from) + " is now blocked for your mailbox.");
                    break;
                case ReportKind.NotSpam:
                    lines.Add("Marked as not spam. " + (r.Listed ?? from) + " is now allowed for your mailbox.");
                    break;
                default:
                    lines.Add(r.Removed != null ? "Report undone. " + r.Removed + " is no longer blocked." : "Report undone. There was no block to remove.");
                    break;
            }
            if (movedTo != null) lines.Add("Moved to " + movedTo + ".");
            // At most one teaching line is added; with teaching on, a copy sent and Learned not
            // true, none is.
            if (!teach) lines.Add("Gauntlet's filter was not taught (switched off in Settings).");
            else if (!sentRaw) lines.Add("The message was too large to send, so only the sender was listed.");
            else if (r.Learned == true) lines.Add("Gauntlet's filter learned from it.");

            // Sharing status is never shown for not-spam reports, and any status other than the
            // three named falls through to "not set up".
            if (kind != ReportKind.NotSpam && r.Upstream != null)
            {
                var how = r.Upstream.Status;
                var verb = kind == ReportKind.Undo ? "revoke requested" : "queued";
                lines.Add(
                    how == "queued" ? "Public spam services (Razor, Pyzor): " + verb + ". Nothing is confirmed until they accept it." :
                    how == "disabled" ? "Not shared with public spam services (your company has that switched off)." :
                    how == "no_raw" ? "Not shared with public spam services (no message copy was sent)." :
                    "Not shared with public spam services (not set up).");
            }
            // CRLF joins give one line per outcome in the message box.
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Callers pass non-empty text; a string of exactly n characters is returned unchanged.
        /// </summary>
        private static string Truncate(string s, int n) { return s.Length <= n ? s : s.Substring(0, n) + "..."; }

        internal static void Info(string text, bool warn = false) {
            MessageBox.Show(text, "Gauntlet", MessageBoxButtons.OK, warn ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
    }
}
