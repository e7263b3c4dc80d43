// Stand-in for Google's siteverify server, which can't be reached here: answers in process.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace reCAPTCHA.Net
{
    public class SiteverifyStub : HttpMessageHandler
    {
        private readonly string secret;
        private readonly Dictionary<string, (decimal Score, string Action)> tokens = new Dictionary<string, (decimal, string)>();

        public SiteverifyStub(string secret)
        {
            this.secret = secret;
        }

        public string Issue(decimal score, string action)
        {
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = (score, action);
            return token;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var query = HttpUtility.ParseQueryString(request.RequestUri.Query);
            var body = new Dictionary<string, object> { ["success"] = false };
            if (query["secret"] != secret)
            {
                body["error-codes"] = new[] { "invalid-input-secret" };
            }
            else if (!tokens.Remove(query["response"], out var token))
            {
                // Unknown and already used tokens both get invalid-input-response here. Google
                // reports a reused token as timeout-or-duplicate instead.
                body["error-codes"] = new[] { "invalid-input-response" };
            }
            else
            {
                body["success"] = true;
                body["score"] = token.Score;
                body["action"] = token.Action;
                body["challenge_ts"] = DateTime.UtcNow;
                // This hostname is fixed rather than taken from where the token was solved.
                body["hostname"] = "localhost";
            }

            return Task.FromResult(new HttpResponseMessage { Content = new StringContent(JsonSerializer.Serialize(body)) });
        }
    }
}
