/*
 * The Gauntlet service over HTTPS, one HttpClient per instance, the key sent as a bearer token.
 * Every call answers the parsed JSON, or throws GauntletException when the service refuses.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gauntlet.Client
{
    public sealed class GauntletClient : IDisposable
    {
        private readonly HttpClient _http;

        public GauntletClient(string url, string key)
        {
            _http = new HttpClient { BaseAddress = new Uri(url.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(60) };
            if (!string.IsNullOrEmpty(key))
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
        }

        public Task<Me> GetMeAsync() => Send<Me>(HttpMethod.Get, "api/me");

        public async Task<int> GetHeldCountAsync() =>
            (int)(await Send<JObject>(HttpMethod.Get, "api/held/count").ConfigureAwait(false))["count"];

        public Task<QuarantinePage> ListAsync(int limit, string cursor, bool hidden) =>
            Send<QuarantinePage>(HttpMethod.Get, "api/held?limit=" + limit + "&hidden=" + (hidden ? "true" : "false")
                + (cursor == null ? "" : "&cursor=" + Uri.EscapeDataString(cursor)));

        public Task<HeldMessage> GetAsync(string id) => Send<HeldMessage>(HttpMethod.Get, Held(id));

        public Task ReleaseAsync(string id) => Send<JObject>(HttpMethod.Post, Held(id) + "/release");

        /// <summary>Always allows the sender for the recipient, and releases the message.</summary>
        public Task AllowAsync(string id) => Send<JObject>(HttpMethod.Post, Held(id) + "/allow");

        /// <summary>Blocks the sender for the recipient; the message stays held.</summary>
        public Task BlockAsync(string id) => Send<JObject>(HttpMethod.Post, Held(id) + "/block");

        public Task HideAsync(string id, bool hidden) => Send<JObject>(HttpMethod.Post, Held(id) + "/hide", new { hidden });

        /// <summary>Asks the tenant's administrators to allow the sender's domain.</summary>
        public Task RequestDomainAllowAsync(string id) => Send<JObject>(HttpMethod.Post, Held(id) + "/ask");

        public Task<ReportResult> ReportAsync(ReportKind kind, string messageId, string recipient, string from,
            string envelope, byte[] raw, bool teach) =>
            Send<ReportResult>(HttpMethod.Post, "api/report",
                new { kind = kind.ToString(), messageId, recipient, from, envelope, raw, teach });

        /// <summary>The newest add-in on offer, or null when the service offers none.</summary>
        public Task<UpdateManifest> GetLatestAddInAsync() => Send<UpdateManifest>(HttpMethod.Get, "api/addin/latest");

        private static string Held(string id) => "api/held/" + Uri.EscapeDataString(id);

        private async Task<T> Send<T>(HttpMethod method, string path, object body = null)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, path))
            {
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await _http.SendAsync(request).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) throw GauntletException.From(response.StatusCode, text);
                    return JsonConvert.DeserializeObject<T>(text);
                }
            }
        }

        public void Dispose() => _http.Dispose();
    }
}
