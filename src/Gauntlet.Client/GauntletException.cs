using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Gauntlet.Client
{
    /// <summary>
    /// A refusal answered by the service: its HTTP status, its code, and a sentence for the user as
    /// Message. A failure to reach the service is not one of these.
    /// </summary>
    public sealed class GauntletException : Exception
    {
        public HttpStatusCode Status { get; }
        public string Code { get; }

        /// <summary>The mailbox is not covered by Gauntlet.</summary>
        public bool NotCovered => Code == "not_covered";

        public GauntletException(HttpStatusCode status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }

        /// <summary>Reads the service's {code, message} answer; a body that is not one still makes a refusal.</summary>
        internal static GauntletException From(HttpStatusCode status, string body)
        {
            string code = null, message = null;
            try
            {
                JObject o = JObject.Parse(body);
                code = (string)o["code"];
                message = (string)o["message"];
            }
            catch (Exception) { }
            return new GauntletException(status, code ?? "http_" + (int)status,
                message ?? "The Gauntlet service refused the request (" + (int)status + ").");
        }
    }
}
