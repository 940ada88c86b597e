using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Gauntlet.Client;
using Xunit;

namespace Gauntlet.Tests
{
    public sealed class ClientTests : IDisposable
    {
        private readonly Service _service = new Service();
        private readonly GauntletClient _alice;

        /// <summary>
        /// One client for alice per test instance; it is disposed before the service stops.
        /// </summary>
        public ClientTests() { _alice = new GauntletClient(_service.Url, "alice-key-1"); }

        public void Dispose() { _alice.Dispose(); _service.Dispose(); }

        /// <summary>
        /// Passed wherever a message copy is needed, such as for learning or sharing upstream.
        /// </summary>
        private static readonly byte[] Raw = Encoding.ASCII.GetBytes("Subject: x\r\n\r\nbody");

        [Fact]
        public async Task Spam_report_blocks_the_sender_and_undo_removes_that_block()
        {
            // The mixed-case sender is stored lowercased. With a raw copy, the filter learns and
            // the upstream report is queued.
            ReportResult spam = await _alice.ReportAsync(ReportKind.Spam, "<m1@spam.test>", "alice@acme.test", "Win@Spam.test", null, Raw, true);
            Assert.Equal("win@spam.test", spam.Listed);
            Assert.False(spam.Spoofed);
            Assert.True(spam.Learned);
            Assert.Equal("queued", spam.Upstream.Status);
            Assert.Contains("win@spam.test", _service.Server.State.Block["alice@acme.test"]);

            ReportResult undo = await _alice.ReportAsync(ReportKind.Undo, "<m1@spam.test>", "alice@acme.test", "win@spam.test", null, null, false);
            Assert.Equal("win@spam.test", undo.Removed);
            Assert.Empty(_service.Server.State.Block["alice@acme.test"]);
            // A second undo, with no sender, finds no block to remove, so Removed is null.
            Assert.Null((await _alice.ReportAsync(ReportKind.Undo, "<m1@spam.test>", "alice@acme.test", null, null, null, false)).Removed);
        }

        [Fact]
        public async Task Not_spam_allows_the_sender()
        {
            // A placeholder message ID is accepted for a not-spam report.
            ReportResult ham = await _alice.ReportAsync(ReportKind.NotSpam, "-", "alice@acme.test", "friend@club.test", null, Raw, true);
            Assert.Equal("friend@club.test", ham.Listed);
            Assert.True(ham.Learned);
            Assert.Contains("friend@club.test", _service.Server.State.Allow["alice@acme.test"]);
        }

        [Fact]
        public async Task Own_domain_sender_is_spoofed_and_upstream_follows_copy_and_tenant()
        {
            // A sender in alice's own domain counts as spoofed and is not listed. With no raw
            // copy, nothing is learned and the upstream status is "no_raw".
            ReportResult own = await _alice.ReportAsync(ReportKind.Spam, "<m2@x>", "alice@acme.test", "ceo@acme.test", null, null, false);
            Assert.True(own.Spoofed);
            Assert.Null(own.Listed);
            Assert.False(own.Learned);
            Assert.Equal("no_raw", own.Upstream.Status);
            // With tenant sharing switched off, the upstream status is "disabled" even when a raw
            // copy is sent.
            _service.Server.State.Tenants[0].Sharing = false;
            Assert.Equal("disabled", (await _alice.ReportAsync(ReportKind.Spam, "<m3@x>", "alice@acme.test", "a@spam.test", null, Raw, true)).Upstream.Status);
        }

        [Fact]
        public async Task Held_list_is_paged_newest_first_and_counts_what_is_shown()
        {
            Assert.Equal("alice@acme.test", (await _alice.GetMeAsync()).Email);
            Assert.Equal(2, await _alice.GetHeldCountAsync());
            // Pages of one item, fetched with the Next cursor, return h2 before h1. The last page
            // has a null Next.
            QuarantinePage first = await _alice.ListAsync(1, null, false);
            Assert.Equal("h2", first.Items.Single().Id);
            QuarantinePage second = await _alice.ListAsync(1, first.Next, false);
            Assert.Equal("h1", second.Items.Single().Id);
            Assert.Null(second.Next);
            HeldMessage h1 = await _alice.GetAsync("h1");
            Assert.Equal("Claim your prize today.", h1.Text);
            Assert.Contains("Lottery wording", h1.Reasons);
            Assert.Equal(9.1, h1.SpamScore);
        }

        [Fact]
        public async Task Held_actions_change_the_service_state()
        {
            // Hiding lowers the held count. The third ListAsync argument includes hidden items,
            // where h1 shows as Hidden.
            await _alice.HideAsync("h1", true);
            Assert.Equal(1, await _alice.GetHeldCountAsync());
            Assert.True((await _alice.ListAsync(50, null, true)).Items.Single(i => i.Id == "h1").Hidden);
            await _alice.HideAsync("h1", false);

            await _alice.BlockAsync("h1");
            // A blocked message drops out of the default list but is still returned when hidden
            // items are included.
            Assert.Equal(new[] { "h2" }, (await _alice.ListAsync(50, null, false)).Items.Select(i => i.Id));
            Assert.Equal(2, (await _alice.ListAsync(50, null, true)).Items.Count);

            await _alice.RequestDomainAllowAsync("h2");
            Assert.Equal("supplier.test", _service.Server.State.Requests.Single().Domain);

            // Allowing the sender adds it to the allow list and also clears the block that
            // BlockAsync added.
            await _alice.AllowAsync("h1");
            Assert.Contains("win@prizes.test", _service.Server.State.Allow["alice@acme.test"]);
            Assert.Empty(_service.Server.State.Block["alice@acme.test"]);
            await _alice.ReleaseAsync("h2");
            // After h1 is allowed and h2 released, nothing is left, and the delivery has been
            // written to state.json.
            Assert.Empty((await _alice.ListAsync(50, null, true)).Items);
            Assert.Contains("\"delivered\": true", System.IO.File.ReadAllText(System.IO.Path.Combine(_service.Folder, "state.json")));
        }

        [Fact]
        public async Task Refusals_carry_status_code_and_coverage()
        {
            // A wrong key gives 401 "bad_key". Bob's key is valid but not covered, and an unknown
            // ID gives 404 "unknown_id".
            GauntletException bad = await Assert.ThrowsAsync<GauntletException>(() => new GauntletClient(_service.Url, "wrong").GetMeAsync());
            Assert.Equal(HttpStatusCode.Unauthorized, bad.Status);
            Assert.Equal("bad_key", bad.Code);
            Assert.False(bad.NotCovered);
            GauntletException bob = await Assert.ThrowsAsync<GauntletException>(() => new GauntletClient(_service.Url, "bob-key-2").GetHeldCountAsync());
            Assert.True(bob.NotCovered);
            Assert.Contains("not covered", bob.Message);
            GauntletException gone = await Assert.ThrowsAsync<GauntletException>(() => _alice.ReleaseAsync("nope"));
            Assert.Equal(HttpStatusCode.NotFound, gone.Status);
            Assert.Equal("unknown_id", gone.Code);
        }
    }
}
