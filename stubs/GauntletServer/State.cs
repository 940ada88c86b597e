/*
 * Stand-in for the Gauntlet service's data: what it keeps in its JSON state file.
 */
using System;
using System.Collections.Generic;

namespace GauntletServer
{
    public sealed class State
    {
        public List<User> Users { get; set; } = new List<User>();
        public List<Tenant> Tenants { get; set; } = new List<Tenant>();
        public List<Held> Held { get; set; } = new List<Held>();
        /// <summary>Per mailbox address, the sender addresses always allowed or blocked.</summary>
        public Dictionary<string, List<string>> Allow { get; set; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> Block { get; set; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Spam reports whose block an undo of the same Message-ID removes.</summary>
        public List<Report> Reports { get; set; } = new List<Report>();
        /// <summary>Requests for the administrators to allow a sender's domain.</summary>
        public List<DomainRequest> Requests { get; set; } = new List<DomainRequest>();
        public AddIn AddIn { get; set; }
    }

    public sealed class User
    {
        public string Key { get; set; }
        public string Email { get; set; }
        public string Tenant { get; set; }
        public List<string> Addresses { get; set; } = new List<string>();
        public bool Covered { get; set; } = true;
    }

    public sealed class Tenant
    {
        public string Name { get; set; }
        public List<string> Domains { get; set; } = new List<string>();
        /// <summary>Whether reported spam is shared with public spam services.</summary>
        public bool Sharing { get; set; }
    }

    public sealed class Held
    {
        public string Id { get; set; }
        public string Recipient { get; set; }
        public string Sender { get; set; }
        public string SenderAddress { get; set; }
        public string Subject { get; set; }
        public double? Score { get; set; }
        public DateTimeOffset? ReceivedAt { get; set; }
        public List<string> Reasons { get; set; } = new List<string>();
        public string Text { get; set; }
        public bool Hidden { get; set; }
        public bool Delivered { get; set; }
    }

    public sealed class Report
    {
        public string MessageId { get; set; }
        public string Mailbox { get; set; }
        public string Address { get; set; }
    }

    public sealed class DomainRequest
    {
        public string Mailbox { get; set; }
        public string Domain { get; set; }
        public string HeldId { get; set; }
    }

    /// <summary>The newest add-in: its version, and its installer, a file beside the state file.</summary>
    public sealed class AddIn
    {
        public string Version { get; set; }
        public string File { get; set; }
    }
}
