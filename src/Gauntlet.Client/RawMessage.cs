/*
 * Reads a message's transport header block, and rebuilds an RFC 822 copy of the message from those
 * headers and the body Outlook displays, for the service to learn from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Gauntlet.Client
{
    public static class RawMessage
    {
        /// <summary>A copy larger than this is not built, and the report carries no copy.</summary>
        public const int MaxBytes = 10 * 1024 * 1024;

        /// <summary>The header block as fields: each name with its whole text, continuation lines included.</summary>
        private static IEnumerable<KeyValuePair<string, string>> Fields(string headers)
        {
            string name = null;
            StringBuilder text = new StringBuilder();
            foreach (string line in (headers ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
                {
                    if (name != null) text.Append("\r\n").Append(line);
                    continue;
                }
                if (name != null) yield return new KeyValuePair<string, string>(name, text.ToString());
                name = null;
                if (line.Length == 0) yield break;
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                name = line.Substring(0, colon).Trim();
                text.Clear().Append(line);
            }
            if (name != null) yield return new KeyValuePair<string, string>(name, text.ToString());
        }

        /// <summary>The first header of that name, unfolded and trimmed, or null.</summary>
        public static string Header(string headers, string name)
        {
            foreach (KeyValuePair<string, string> f in Fields(headers))
                if (string.Equals(f.Key, name, StringComparison.OrdinalIgnoreCase))
                    return f.Value.Substring(f.Value.IndexOf(':') + 1).Replace("\r\n", "").Trim();
            return null;
        }

        /// <summary>The address in "Name &lt;a@b&gt;" or a bare address, lower-cased; null when there is none.</summary>
        public static string AddressOf(string value)
        {
            if (value == null) return null;
            string a = value.Trim();
            int open = a.LastIndexOf('<');
            if (open >= 0)
            {
                int close = a.IndexOf('>', open);
                a = a.Substring(open + 1, (close < 0 ? a.Length : close) - open - 1).Trim();
            }
            return a.Contains("@") && !a.Any(char.IsWhiteSpace) ? a.ToLowerInvariant() : null;
        }

        /// <summary>The first candidate that is one of my addresses, else my email.</summary>
        public static string PickRecipient(IEnumerable<string> candidates, IEnumerable<string> myAddresses, string myEmail)
        {
            HashSet<string> mine = new HashSet<string>(myAddresses ?? new string[0], StringComparer.OrdinalIgnoreCase);
            foreach (string c in candidates)
            {
                string a = AddressOf(c);
                if (a != null && mine.Contains(a)) return a;
            }
            return myEmail;
        }

        /// <summary>
        /// The original headers with their MIME headers replaced, over the displayed text, and the
        /// HTML as an alternative when there is one; null when the copy would pass MaxBytes.
        /// </summary>
        public static byte[] Build(string headers, string body, string htmlBody)
        {
            StringBuilder m = new StringBuilder();
            foreach (KeyValuePair<string, string> f in Fields(headers))
                if (!f.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase)
                    && !f.Key.Equals("MIME-Version", StringComparison.OrdinalIgnoreCase))
                    m.Append(f.Value).Append("\r\n");
            m.Append("MIME-Version: 1.0\r\n");
            if (string.IsNullOrEmpty(htmlBody))
                Part(m, "text/plain", body);
            else
            {
                string boundary = "=_gauntlet_" + Guid.NewGuid().ToString("N");
                m.Append("Content-Type: multipart/alternative; boundary=\"" + boundary + "\"\r\n\r\n");
                m.Append("--" + boundary + "\r\n");
                Part(m, "text/plain", body);
                m.Append("--" + boundary + "\r\n");
                Part(m, "text/html", htmlBody);
                m.Append("--" + boundary + "--\r\n");
            }
            byte[] bytes = Encoding.UTF8.GetBytes(m.ToString());
            return bytes.Length > MaxBytes ? null : bytes;
        }

        private static void Part(StringBuilder m, string type, string text)
        {
            m.Append("Content-Type: " + type + "; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n");
            m.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""), Base64FormattingOptions.InsertLineBreaks));
            m.Append("\r\n");
        }
    }
}
