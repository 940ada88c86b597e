/*
 * Tests RawMessage's static helpers on a header block with folded lines, mixed-case addresses and
 * a Content-Type that Build must replace. Header lookup, address extraction, recipient choice and
 * message building are each checked, including their null results.
 */
using System.Text;
using Gauntlet.Client;
using Xunit;

namespace Gauntlet.Tests
{
    public sealed class RawMessageTests
    {
        /// <summary>
        /// Subject folds with a tab, To and Content-Type fold with a space, and From has a display
        /// name with a mixed-case address.
        /// </summary>
        private const string Headers =
            "Return-Path: <bounce@spam.test>\r\nFrom: \"Prize Desk\" <Win@Prizes.test>\r\n" +
            "Subject: You have\r\n\twon\r\nTo: a@x.test,\r\n Alice <alice@acme.test>\r\n" +
            "Content-Type: text/html;\r\n charset=iso-8859-1\r\nMIME-Version: 1.0\r\nMessage-ID: <m1@spam.test>\r\n";

        [Fact]
        public void Header_unfolds_the_first_of_its_name_and_misses_as_null()
        {
            // Header names match regardless of case. Unfolding drops the line break but keeps the
            // whitespace after it, giving "You have\twon".
            Assert.Equal("You have\twon", RawMessage.Header(Headers, "subject"));
            Assert.Equal("a@x.test, Alice <alice@acme.test>", RawMessage.Header(Headers, "To"));
            Assert.Null(RawMessage.Header(Headers, "Cc"));
            Assert.Null(RawMessage.Header("", "From"));
        }

        [Fact]
        public void AddressOf_reads_angle_and_bare_forms()
        {
            Assert.Equal("win@prizes.test", RawMessage.AddressOf(RawMessage.Header(Headers, "From")));
            // A bare address is trimmed and lowercased. An empty address in angle brackets, text
            // with no address, and null each give null.
            Assert.Equal("a@x.test", RawMessage.AddressOf(" A@X.test "));
            Assert.Null(RawMessage.AddressOf("<>"));
            Assert.Null(RawMessage.AddressOf("undisclosed recipients"));
            Assert.Null(RawMessage.AddressOf(null));
        }

        [Fact]
        public void PickRecipient_takes_the_first_of_mine_else_my_email()
        {
            string[] mine = { "alice@acme.test", "sales@acme.test" };
            // Recipients are compared by their lowercased address, in recipient order, so the
            // second entry wins. When none match, the given email is the fallback.
            Assert.Equal("sales@acme.test", RawMessage.PickRecipient(new[] { "x@y.test", " Sales <SALES@acme.test>", "alice@acme.test" }, mine, "alice@acme.test"));
            Assert.Equal("alice@acme.test", RawMessage.PickRecipient(new[] { "x@y.test" }, mine, "alice@acme.test"));
        }

        [Fact]
        public void Build_replaces_mime_headers_and_adds_html_as_an_alternative()
        {
            // Other headers are kept verbatim. The old Content-Type goes, and a UTF-8 text/plain
            // part with a base64 body is added.
            string plain = Encoding.UTF8.GetString(RawMessage.Build(Headers, "hello", null));
            Assert.Contains("Subject: You have\r\n\twon\r\n", plain);
            Assert.DoesNotContain("iso-8859-1", plain);
            Assert.Contains("MIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8", plain);
            Assert.Contains("aGVsbG8=", plain);

            string both = Encoding.UTF8.GetString(RawMessage.Build(Headers, "hello", "<p>hello</p>"));
            Assert.Contains("multipart/alternative", both);
            Assert.Contains("Content-Type: text/html; charset=utf-8", both);

            // A body of MaxBytes characters is over the limit once headers are added, so Build
            // returns null.
            Assert.Null(RawMessage.Build(Headers, new string('x', RawMessage.MaxBytes), null));
        }
    }
}
