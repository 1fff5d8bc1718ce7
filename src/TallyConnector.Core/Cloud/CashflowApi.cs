/*
 * Wraps the Cashflow OS connector HTTP API. Each public method builds a path under the server's
 * "/connector/" base, plus an optional JSON body, and passes them to SendAsync. SendAsync adds a
 * bearer token for account calls or an X-Api-Key header for link calls. It turns network failures
 * and timeouts into ApiException with status 0, and non-success answers into ApiException with the
 * server's status and its "error" text. Every instance shares one static HttpClient with a
 * 60-second timeout, and callers read fields from the JObject it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallyConnector.Core.Tally;

namespace TallyConnector.Core.Cloud
{
    /// <summary>The server answered with an error status.</summary>
    public sealed class ApiException : Exception
    {
        /// <summary>
        /// The HTTP status the server answered, or 0 when no answer arrived; callers test it for
        /// 401 and 403.
        /// </summary>
        public int Status { get; }
        public ApiException(int status, string message) : base(message) { Status = status; }
    }

    /// <summary>
    /// The Cashflow OS connector API: every path and field name the Core uses is here,
    /// as stubs/CashflowStub keeps them in one place on its side.
    /// </summary>
    internal sealed class CashflowApi
    {
        /// <summary>
        /// Static because CloudLinks.Api builds a new CashflowApi on every access; the 60-second
        /// timeout surfaces as TaskCanceledException, which SendAsync maps to status 0.
        /// </summary>
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly string _base;

        /// <summary>
        /// Trailing slashes are trimmed first, so a server given with or without one yields the
        /// same base. Paths below are then appended without a leading slash.
        /// </summary>
        public CashflowApi(string server) { _base = server.TrimEnd('/') + "/connector/"; }

        public async Task<bool> PingAsync()
        {
            // Any failure counts as unreachable, including an ApiException for an error status.
            try { await SendAsync(HttpMethod.Get, "ping"); return true; }
            catch { return false; }
        }

        public Task<JObject> PairAsync() => SendAsync(HttpMethod.Post, "pair", new JObject());
        /// <summary>
        /// Codes and ids are escaped so they stay one path segment.
        /// </summary>
        public Task<JObject> PairStatusAsync(string code) => SendAsync(HttpMethod.Get, "pair/" + Uri.EscapeDataString(code));
        public Task<JObject> PhoneAsync(string phone) => SendAsync(HttpMethod.Post, "phone", new JObject { ["phone"] = phone });
        public Task<JObject> PhoneStatusAsync(string id) => SendAsync(HttpMethod.Get, "phone/" + Uri.EscapeDataString(id));
        public Task SignOutAsync(string token) => SendAsync(HttpMethod.Post, "signout", new JObject(), token: token);

        /// <summary>
        /// The "tenants" array is mapped to Tenant through its JsonProperty names.
        /// </summary>
        public async Task<List<Tenant>> TenantsAsync(string token) =>
            (await SendAsync(HttpMethod.Get, "tenants", token: token))["tenants"].ToObject<List<Tenant>>();

        public async Task<(Tenant Tenant, string ApiKey)> LinkAsync(string token, LinkTarget target, Company company)
        {
            var body = new JObject { ["tallyName"] = company.Name };
            // An existing tenant is named by id only. Otherwise the Tally company's name and GSTIN
            // are sent so the server can create one.
            if (target.TenantId != null) body["tenantId"] = target.TenantId;
            else { body["name"] = target.NewFrom.Name; body["gstin"] = target.NewFrom.Gstin; }
            var answer = await SendAsync(HttpMethod.Post, "link", body, token: token);
            return (answer["tenant"].ToObject<Tenant>(), (string)answer["apiKey"]);
        }

        /// <summary>Sends the masters (month null) or one month of books.</summary>
        public Task UploadAsync(string apiKey, string company, string month, JToken data) =>
            SendAsync(HttpMethod.Post, "upload", new JObject
            {
                ["kind"] = month == null ? "masters" : "month",
                ["month"] = month,
                ["company"] = company,
                ["data"] = data,
            }, apiKey: apiKey);

        /// <summary>
        /// Each id is kept with its voucher because ReportAsync must later send the result under
        /// that same id.
        /// </summary>
        public async Task<List<(string Id, Voucher Voucher)>> VouchersAsync(string apiKey) =>
            (await SendAsync(HttpMethod.Get, "vouchers", apiKey: apiKey))["vouchers"]
                .Select(v => ((string)v["id"], v["voucher"].ToObject<Voucher>())).ToList();

        /// <summary>Reports how writing a voucher into Tally went; error null = created.</summary>
        public Task ReportAsync(string apiKey, string id, string error) =>
            SendAsync(HttpMethod.Post, "vouchers/" + Uri.EscapeDataString(id),
                new JObject { ["ok"] = error == null, ["error"] = error }, apiKey: apiKey);

        /// <summary>The newest release's manifest, or null when there is none.</summary>
        public async Task<Update.Manifest> UpdateAsync() =>
            (await SendAsync(HttpMethod.Get, "update"))?.ToObject<Update.Manifest>();

        /// <summary>
        /// The token and apiKey headers are independent; if both are given, both are added.
        /// </summary>
        private async Task<JObject> SendAsync(HttpMethod method, string path, JObject body = null, string token = null, string apiKey = null)
        {
            var request = new HttpRequestMessage(method, _base + path);
            if (body != null) request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            if (token != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            if (apiKey != null) request.Headers.TryAddWithoutValidation("X-Api-Key", apiKey);
            HttpResponseMessage response;
            try { response = await Http.SendAsync(request); }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                // Status 0 stands for no answer at all, so the 401 and 403 checks elsewhere never
                // treat a dropped connection as a refusal.
                throw new ApiException(0, "Cashflow OS did not answer. Check the internet connection.");
            }
            // The response is disposed once its body has been read into text.
            using (response)
            {
                var text = await response.Content.ReadAsStringAsync();
                JObject json = null;
                // An empty or non-JSON body leaves json null. A success then returns null, which
                // UpdateAsync passes on as "no manifest". A failure falls back to the status line,
                // so a 502 with an HTML page gives "Cashflow OS answered 502 Bad Gateway".
                try { if (text.Length > 0) json = JObject.Parse(text); }
                catch (JsonException) { }
                if (!response.IsSuccessStatusCode)
                    throw new ApiException((int)response.StatusCode,
                        (string)json?["error"] ?? $"Cashflow OS answered {(int)response.StatusCode} {response.ReasonPhrase}");
                return json;
            }
        }
    }
}
