/*
 * Stand-in for the Gauntlet service, for running and testing the add-in here. It listens on
 * 127.0.0.1 at the port it is given, keeps its state in the JSON file it is given and saves it
 * after each change, and does the work of every call the add-in makes:
 *   GET  /my, POST /my           the page where a user asks for a link (the link goes to the console)
 *   GET  /link?key=K             the page that shows the link to paste into Settings
 *   GET  /api/addin/latest       the newest add-in; GET /addin/{file} is its installer
 *   GET  /api/me, /api/held/count, /api/held?limit&cursor&hidden, /api/held/{id}
 *   POST /api/held/{id}/release|allow|block|hide|ask, POST /api/report
 * Usage: GauntletServer PORT STATE.json
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace GauntletServer
{
    public sealed class Server : IDisposable
    {
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _statePath;
        private readonly object _lock = new object();
        public State State { get; }

        public static void Main(string[] args)
        {
            if (args.Length != 2) { Console.Error.WriteLine("usage: GauntletServer PORT STATE.json"); Environment.Exit(2); }
            using (new Server(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Gauntlet stand-in on http://127.0.0.1:" + args[0] + "/, state in " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public Server(int port, string statePath)
        {
            _statePath = Path.GetFullPath(statePath);
            State = JsonConvert.DeserializeObject<State>(File.ReadAllText(_statePath), Json);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Close();

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        /// <summary>A refusal, answered as {code, message} with its status.</summary>
        private sealed class Refusal : Exception
        {
            public readonly int Status;
            public readonly string Code;
            public Refusal(int status, string code, string message) : base(message) { Status = status; Code = code; }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            int status = 200;
            string type = "application/json", body;
            byte[] bytes = null;
            try
            {
                string text = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                string path = req.Url.AbsolutePath.TrimEnd('/');
                lock (_lock)
                {
                    if (path == "/my" || path == "/link") { type = "text/html; charset=utf-8"; body = Page(req, path, text); }
                    else if (path.StartsWith("/addin/")) { type = "application/octet-stream"; bytes = Installer(path.Substring(7)); body = null; }
                    else body = JsonConvert.SerializeObject(Api(req, path, text), Json);
                }
            }
            catch (Refusal r)
            {
                status = r.Status;
                body = JsonConvert.SerializeObject(new { code = r.Code, message = r.Message }, Json);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                status = 500;
                body = JsonConvert.SerializeObject(new { code = "error", message = "The Gauntlet service failed." }, Json);
            }
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                bytes = bytes ?? Encoding.UTF8.GetBytes(body);
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
        }

        private void Save() => File.WriteAllText(_statePath, JsonConvert.SerializeObject(State, Json));

        private string Page(HttpListenerRequest req, string path, string form)
        {
            string site = "http://" + req.Url.Authority;
            if (path == "/link")
                return "<html><body><h1>Your Gauntlet link</h1><p>Copy this link, then choose Settings on the Gauntlet tab in Outlook and paste it.</p>"
                    + "<input size='80' readonly value='" + HttpUtility.HtmlAttributeEncode(site + req.Url.PathAndQuery) + "'></body></html>";
            if (req.HttpMethod == "POST")
            {
                string email = (HttpUtility.ParseQueryString(form)["email"] ?? "").Trim();
                User u = State.Users.FirstOrDefault(x => x.Addresses.Contains(email, StringComparer.OrdinalIgnoreCase)
                    || string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));
                // The real service emails the link; the stand-in writes what it would send.
                Console.WriteLine(u == null ? "No Gauntlet user has the address " + email + "; no link sent."
                    : "Email to " + u.Email + ": your link is " + site + "/link?key=" + Uri.EscapeDataString(u.Key));
                return "<html><body><p>If " + HttpUtility.HtmlEncode(email) + " is covered by Gauntlet, we have emailed it a link.</p></body></html>";
            }
            return "<html><body><h1>Gauntlet</h1><form method='post' action='/my'>Your email address: "
                + "<input name='email'> <button type='submit'>Email me my link</button></form></body></html>";
        }

        private byte[] Installer(string file)
        {
            if (State.AddIn == null || file != State.AddIn.File) throw new Refusal(404, "not_found", "No such file.");
            return File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(_statePath), file));
        }

        private object Api(HttpListenerRequest req, string path, string text)
        {
            if (path == "/api/addin/latest")
                return State.AddIn == null ? null : new { version = State.AddIn.Version, url = "http://" + req.Url.Authority + "/addin/" + State.AddIn.File };
            User u = Authorize(req);
            string[] parts = path.Split('/'); // "", "api", "held", id, action
            bool post = req.HttpMethod == "POST";
            if (path == "/api/me") return new { email = u.Email, tenant = u.Tenant, addresses = u.Addresses };
            if (path == "/api/held/count") return new { count = Mine(u).Count(h => !Hidden(h)) };
            if (path == "/api/held") return List(u, req.QueryString);
            if (path == "/api/report" && post) return Report(u, JObject.Parse(text));
            if (parts.Length == 4 && parts[2] == "held" && !post) return Item(Find(u, parts[3]), true);
            if (parts.Length == 5 && parts[2] == "held" && post)
            {
                Held h = Find(u, parts[3]);
                string sender = h.SenderAddress.ToLowerInvariant();
                switch (parts[4])
                {
                    case "release": Deliver(h); break;
                    case "allow": Move(State.Block, State.Allow, h.Recipient, sender); Deliver(h); break;
                    case "block": Move(State.Allow, State.Block, h.Recipient, sender); break;
                    case "hide": h.Hidden = (bool)JObject.Parse(text)["hidden"]; break;
                    case "ask":
                        State.Requests.Add(new DomainRequest { Mailbox = h.Recipient, Domain = Domain(sender), HeldId = h.Id });
                        Console.WriteLine("Administrators of " + u.Tenant + " asked to allow " + Domain(sender) + " for " + h.Recipient);
                        break;
                    default: throw new Refusal(404, "not_found", "No such call.");
                }
                Save();
                return new { ok = true };
            }
            throw new Refusal(404, "not_found", "No such call.");
        }

        private User Authorize(HttpListenerRequest req)
        {
            string auth = req.Headers["Authorization"] ?? "";
            User u = auth.StartsWith("Bearer ") ? State.Users.FirstOrDefault(x => x.Key == auth.Substring(7)) : null;
            if (u == null)
                throw new Refusal(401, "bad_key", "Gauntlet does not recognise your link. Get a new one with Get my link and paste it in Settings.");
            if (!u.Covered)
                throw new Refusal(403, "not_covered", "Your mailbox is not covered by Gauntlet. Ask your administrator to add it.");
            return u;
        }

        private IEnumerable<Held> Mine(User u) =>
            State.Held.Where(h => !h.Delivered && u.Addresses.Contains(h.Recipient, StringComparer.OrdinalIgnoreCase));

        private Held Find(User u, string id) =>
            Mine(u).FirstOrDefault(h => h.Id == id) ?? throw new Refusal(404, "unknown_id", "That message is no longer held.");

        /// <summary>Hidden by the user, or from a sender blocked for its mailbox.</summary>
        private bool Hidden(Held h) => h.Hidden || Listed(State.Block, h.Recipient).Contains(h.SenderAddress.ToLowerInvariant());

        private object List(User u, System.Collections.Specialized.NameValueCollection q)
        {
            bool hidden = q["hidden"] == "true";
            int limit = int.Parse(q["limit"] ?? "50"), from = int.Parse(q["cursor"] ?? "0");
            List<Held> all = Mine(u).Where(h => hidden || !Hidden(h)).OrderByDescending(h => h.ReceivedAt).ToList();
            return new
            {
                items = all.Skip(from).Take(limit).Select(h => Item(h, false)),
                next = from + limit < all.Count ? (from + limit).ToString() : null
            };
        }

        private object Item(Held h, bool full)
        {
            JObject o = JObject.FromObject(new
            {
                id = h.Id, recipient = h.Recipient, sender = h.Sender, senderAddress = h.SenderAddress,
                subject = h.Subject, spamScore = h.Score, receivedAt = h.ReceivedAt, hidden = Hidden(h)
            });
            if (full) { o["reasons"] = JArray.FromObject(h.Reasons); o["text"] = h.Text; }
            return o;
        }

        private void Deliver(Held h)
        {
            h.Delivered = true;
            Console.WriteLine("Delivered " + h.Id + " (\"" + h.Subject + "\") to " + h.Recipient);
        }

        private static List<string> Listed(Dictionary<string, List<string>> lists, string mailbox)
        {
            mailbox = mailbox.ToLowerInvariant();
            if (!lists.TryGetValue(mailbox, out List<string> l)) lists[mailbox] = l = new List<string>();
            return l;
        }

        /// <summary>Puts the sender on one list of the mailbox and takes it off the other.</summary>
        private static void Move(Dictionary<string, List<string>> off, Dictionary<string, List<string>> on, string mailbox, string sender)
        {
            Listed(off, mailbox).Remove(sender);
            if (!Listed(on, mailbox).Contains(sender)) Listed(on, mailbox).Add(sender);
        }

        private static string Domain(string address) => address.Substring(address.LastIndexOf('@') + 1);

        private object Report(User u, JObject r)
        {
            string kind = (string)r["kind"], messageId = (string)r["messageId"];
            string mailbox = ((string)r["recipient"] ?? u.Email).ToLowerInvariant();
            string sender = ((string)r["from"] ?? (string)r["envelope"])?.ToLowerInvariant();
            bool teach = (bool?)r["teach"] ?? false, raw = r["raw"] != null && r["raw"].Type == JTokenType.String;
            Tenant tenant = State.Tenants.FirstOrDefault(t => t.Name == u.Tenant) ?? new Tenant();
            string upstream = !tenant.Sharing ? "disabled" : !raw ? "no_raw" : "queued";
            JObject result = new JObject();
            switch (kind)
            {
                case "Spam":
                    if (sender != null && tenant.Domains.Contains(Domain(sender), StringComparer.OrdinalIgnoreCase))
                        result["spoofed"] = true;
                    else if (sender != null)
                    {
                        Move(State.Allow, State.Block, mailbox, sender);
                        State.Reports.Add(new Report { MessageId = messageId, Mailbox = mailbox, Address = sender });
                        result["listed"] = sender;
                    }
                    result["learned"] = teach && raw;
                    result["upstream"] = new JObject { ["status"] = upstream };
                    break;
                case "NotSpam":
                    if (sender != null) { Move(State.Block, State.Allow, mailbox, sender); result["listed"] = sender; }
                    result["learned"] = teach && raw;
                    break;
                case "Undo":
                    Report made = State.Reports.FirstOrDefault(x => x.MessageId == messageId && x.Mailbox == mailbox);
                    if (made != null)
                    {
                        State.Reports.Remove(made);
                        Listed(State.Block, mailbox).Remove(made.Address);
                        result["removed"] = made.Address;
                    }
                    result["upstream"] = new JObject { ["status"] = upstream };
                    break;
                default: throw new Refusal(400, "bad_kind", "Gauntlet does not know that kind of report.");
            }
            Save();
            return result;
        }
    }
}
