// Stand-in for the ERP's sign-in (OAuth client credentials) and its OData journal service
// (LedgerJournalHeaders, LedgerJournalLines) on http://127.0.0.1:5080. Tokens are random and checked,
// batch numbers count up, a line without a main account is refused, and each header and line it takes
// is printed.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GlApiIntegration.Stubs
{
    public class ErpStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _tokens = new HashSet<string>();

        public List<JsonObject> Headers { get; } = new List<JsonObject>();
        public List<JsonObject> Lines { get; } = new List<JsonObject>();

        public void Start()
        {
            _listener.Prefixes.Add("http://127.0.0.1:5080/");
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = _listener.GetContext();
                        (int status, object body) = Answer(context.Request);
                        context.Response.StatusCode = status;
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body));
                        context.Response.Close();
                    }
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    // Stopped.
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Close();

        private (int Status, object Body) Answer(HttpListenerRequest request)
        {
            string body = new StreamReader(request.InputStream).ReadToEnd();
            if (request.Url.AbsolutePath == "/token")
            {
                Dictionary<string, string> form = body.Split('&').Select(field => field.Split('=', 2))
                    .ToDictionary(field => field[0], field => field.Length > 1 ? WebUtility.UrlDecode(field[1]) : "");
                // Any non-empty client_id and client_secret are accepted here, where a real OAuth
                // token endpoint checks them against a registered client.
                if (form.GetValueOrDefault("grant_type") != "client_credentials" || string.IsNullOrEmpty(form.GetValueOrDefault("client_id"))
                    || string.IsNullOrEmpty(form.GetValueOrDefault("client_secret")))
                    return (400, new { error = "invalid_request", error_description = "client_credentials with client_id and client_secret expected" });
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                _tokens.Add(token);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return (200, new
                {
                    token_type = "Bearer", expires_in = "3599", ext_expires_in = "3599", expires_on = (now + 3599).ToString(),
                    not_before = now.ToString(), resource = form.GetValueOrDefault("resource"), access_token = token
                });
            }

            string authorization = request.Headers["Authorization"] ?? "";
            // A token stays valid for the life of the process here, although the token response
            // announces expiry after 3599 seconds, as real OAuth tokens have.
            if (!authorization.StartsWith("Bearer ") || !_tokens.Contains(authorization.Substring(7)))
                return (401, Error("Unauthorized", "No valid bearer token."));
            JsonObject entity = JsonNode.Parse(body).AsObject();
            entity["@odata.context"] = $"http://127.0.0.1:5080/data/$metadata#{request.Url.AbsolutePath.Substring(6)}/$entity";
            if (request.Url.AbsolutePath == "/data/LedgerJournalHeaders")
            {
                if (string.IsNullOrEmpty((string)entity["JournalName"]))
                    return (400, Error("BadRequest", "JournalName is required."));
                string batch = (Headers.Count + 1).ToString("D6");
                entity["@odata.etag"] = $"W/\"{batch}\"";
                entity["JournalBatchNumber"] = batch;
                entity["AccountingCurrency"] = "EGP";
                entity["PostingLayer"] = "Current";
                entity["IsPosted"] = "No";
                entity["JournalTotalCredit"] = 0;
                entity["JournalTotalDebit"] = 0;
                Headers.Add(entity);
                Console.WriteLine($"Header {batch}: {entity["JournalName"]}, {entity["Description"]}");
                return (201, entity);
            }
            if (request.Url.AbsolutePath == "/data/LedgerJournalLines")
            {
                string batch = (string)entity["JournalBatchNumber"];
                if (!Headers.Any(header => (string)header["JournalBatchNumber"] == batch))
                    return (400, Error("BadRequest", $"Journal batch '{batch}' does not exist."));
                if (((string)entity["AccountDisplayValue"]).StartsWith('|'))
                    return (400, Error("BadRequest", "AccountDisplayValue has no main account."));
                Lines.Add(entity);
                entity["LineNumber"] = Lines.Count(line => (string)line["JournalBatchNumber"] == batch);
                Console.WriteLine($"Line {batch}: {entity["AccountDisplayValue"]} debit {entity["DebitAmount"]} credit {entity["CreditAmount"]} on {entity["TransDate"]}");
                return (201, entity);
            }
            return (404, Error("NotFound", "No such resource."));
        }

        private static object Error(string code, string message) => new { error = new { code, message } };
    }
}
