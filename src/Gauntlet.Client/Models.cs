/*
 * What the Gauntlet service answers, as the add-in reads it. Property names match the service's
 * JSON fields; Newtonsoft.Json matches them regardless of case.
 */
using System;
using System.Collections.Generic;

namespace Gauntlet.Client
{
    public enum ReportKind { Spam, NotSpam, Undo }

    /// <summary>The linked account: its email, tenant and every address that delivers to it.</summary>
    public sealed class Me
    {
        public string Email { get; set; }
        public string Tenant { get; set; }
        public List<string> Addresses { get; set; } = new List<string>();
    }

    /// <summary>What a report did: the address listed or unblocked, and what was learned and shared.</summary>
    public sealed class ReportResult
    {
        public string Listed { get; set; }
        public string Removed { get; set; }
        public bool Spoofed { get; set; }
        public bool? Learned { get; set; }
        public UpstreamState Upstream { get; set; }
    }

    /// <summary>Sharing with the public spam services: "queued", "disabled", "no_raw", or anything else for not set up.</summary>
    public sealed class UpstreamState
    {
        public string Status { get; set; }
    }

    /// <summary>One row of the held list.</summary>
    public class QuarantineItem
    {
        public string Id { get; set; }
        public string Recipient { get; set; }
        public string Sender { get; set; }
        public string SenderAddress { get; set; }
        public string Subject { get; set; }
        public double? SpamScore { get; set; }
        public DateTimeOffset? ReceivedAt { get; set; }
        public bool Hidden { get; set; }
    }

    /// <summary>One page of the held list; Next is the cursor of the following page, or null on the last.</summary>
    public sealed class QuarantinePage
    {
        public List<QuarantineItem> Items { get; set; } = new List<QuarantineItem>();
        public string Next { get; set; }
    }

    /// <summary>A held message in full: why it was held and its text.</summary>
    public sealed class HeldMessage : QuarantineItem
    {
        public List<string> Reasons { get; set; } = new List<string>();
        public string Text { get; set; }
    }

    /// <summary>The newest add-in the service offers, and where its installer is downloaded from.</summary>
    public sealed class UpdateManifest
    {
        public string Version { get; set; }
        public string Url { get; set; }
    }
}
