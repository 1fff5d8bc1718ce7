// Stand-in for the Cashflow OS server's connector API, for running and testing Tally Connector
// without the cloud. State lives in memory, seeded from a JSON file of users and their companies.
// Besides what the connector calls, it offers what a phone, an SMS gateway and the web panel would
// call (app/pair, sms/inbound, panel/*). Every path and field name is in this file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CashflowStub
{
    public sealed class CashflowServer : IDisposable
    {
        public const string SmsNumber = "+919000012345";
        private static readonly TimeSpan PairFor = TimeSpan.FromMinutes(5), PhoneFor = TimeSpan.FromMinutes(10);

        private sealed class User
        {
            public string Phone, Name;
            public List<Tenant> Tenants = new List<Tenant>();
        }

        private sealed class Tenant
        {
            public string Id, Name, Gstin, Role;
            public JToken Masters;
            public Dictionary<string, JToken> Months = new Dictionary<string, JToken>();
            public int Uploads;
            public JObject Json() => new JObject { ["id"] = Id, ["name"] = Name, ["gstin"] = Gstin, ["role"] = Role };
        }

        // A sign-in waiting for the phone: a QR code, or an SMS whose text is known.
        private sealed class SignIn
        {
            public string Phone, Text, Token;
            public DateTime Expires;
            public User User;
        }

        private sealed class Queued
        {
            public string Id, TenantId, Status = "waiting", Error;
            public JToken Voucher;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _updates;
        private readonly List<User> _users;
        private readonly Dictionary<string, User> _tokens = new Dictionary<string, User>();
        private readonly Dictionary<string, SignIn> _pairs = new Dictionary<string, SignIn>(), _phones = new Dictionary<string, SignIn>();
        private readonly Dictionary<string, Tenant> _keys = new Dictionary<string, Tenant>();
        private readonly List<Queued> _vouchers = new List<Queued>();

        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port;

        private CashflowServer(int port, List<User> users, string updates)
        {
            _users = users;
            _updates = updates;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Port = port;
            _ = ServeAsync();
        }

        /// <summary>Serves on 127.0.0.1; port 0 takes a free one. <paramref name="updates"/> holds manifest.json and the file.</summary>
        public static CashflowServer Start(int port, string seedFile, string updates = null)
        {
            var seed = JObject.Parse(File.ReadAllText(seedFile));
            var users = seed["users"].Select(u => new User
            {
                Phone = (string)u["phone"],
                Name = (string)u["name"],
                Tenants = u["companies"].Select(c => new Tenant { Id = NewId(), Name = (string)c["name"], Gstin = (string)c["gstin"], Role = (string)c["role"] }).ToList(),
            }).ToList();
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new CashflowServer(port, users, updates);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { return; }
                var request = context.Request;
                var response = context.Response;
                string text;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                var path = request.Url.AbsolutePath.TrimEnd('/');
                const string root = "/connector/";
                (int Status, JObject Body) answer;
                try
                {
                    if (!path.StartsWith(root)) answer = (404, Error("Not found"));
                    else if (request.HttpMethod == "GET" && path.StartsWith(root + "update/") && _updates != null)
                    {
                        var bytes = File.ReadAllBytes(Path.Combine(_updates, Path.GetFileName(path)));
                        response.OutputStream.Write(bytes, 0, bytes.Length);
                        response.Close();
                        continue;
                    }
                    else
                    {
                        var body = text.Length > 0 ? JObject.Parse(text) : new JObject();
                        lock (_users) answer = Route(request.HttpMethod + " " + path.Substring(root.Length), body, request);
                    }
                }
                catch (Exception e) { answer = (400, Error(e.Message)); }
                response.StatusCode = answer.Status;
                if (answer.Body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(answer.Body.ToString(Formatting.None));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                response.Close();
            }
        }

        private (int, JObject) Route(string route, JObject body, HttpListenerRequest request)
        {
            var parts = route.Split(new[] { ' ', '/' }, 3);
            var query = request.QueryString;
            switch (parts[0] + " " + parts[1])
            {
                case "GET ping":
                    return (200, new JObject { ["name"] = "Cashflow OS" });

                // ---- signing in (the connector)
                case "POST pair":
                    var code = Random(8, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789");
                    _pairs[code] = new SignIn { Expires = DateTime.UtcNow + PairFor };
                    return (200, new JObject { ["code"] = code, ["qr"] = "cashflowos://pair/" + code, ["expiresAt"] = _pairs[code].Expires.ToString("o") });
                case "GET pair":
                    return Status(_pairs, parts[2]);
                case "POST phone":
                    var phone = (string)body["phone"];
                    if (!_users.Any(u => u.Phone == phone)) return (404, Error("No Cashflow OS account uses " + phone + "."));
                    var id = NewId();
                    var sms = new SignIn { Phone = phone, Text = "CFOS " + Random(6, "0123456789"), Expires = DateTime.UtcNow + PhoneFor };
                    _phones[id] = sms;
                    return (200, new JObject { ["id"] = id, ["to"] = SmsNumber, ["text"] = sms.Text, ["whatsapp"] = SmsNumber, ["expiresAt"] = sms.Expires.ToString("o") });
                case "GET phone":
                    return Status(_phones, parts[2]);
                case "POST signout":
                    _tokens.Remove(Bearer(request) ?? "");
                    return (200, new JObject());

                // ---- the account's companies (the connector, with the sign-in token)
                case "GET tenants":
                case "POST link":
                    if (!_tokens.TryGetValue(Bearer(request) ?? "", out var user)) return (401, Error("Sign in again."));
                    if (parts[1] == "tenants") return (200, new JObject { ["tenants"] = new JArray(user.Tenants.Select(t => t.Json())) });
                    Tenant tenant;
                    if (body["tenantId"] != null)
                    {
                        tenant = user.Tenants.FirstOrDefault(t => t.Id == (string)body["tenantId"]);
                        if (tenant == null) return (404, Error("That Cashflow OS company is not yours."));
                    }
                    else user.Tenants.Add(tenant = new Tenant { Id = NewId(), Name = (string)body["name"], Gstin = (string)body["gstin"], Role = "admin" });
                    var key = Random(32, "abcdefghijklmnopqrstuvwxyz0123456789");
                    _keys[key] = tenant;
                    return (200, new JObject { ["tenant"] = tenant.Json(), ["apiKey"] = key });

                // ---- books and vouchers (the connector, with a company's key)
                case "POST upload":
                case "GET vouchers":
                case "POST vouchers":
                    if (!_keys.TryGetValue(request.Headers["X-Api-Key"] ?? "", out var owner)) return (401, Error("This key was revoked."));
                    if (parts[1] == "upload")
                    {
                        if ((string)body["kind"] == "masters") owner.Masters = body["data"];
                        else owner.Months[(string)body["month"]] = body["data"];
                        owner.Uploads++;
                        return (200, new JObject());
                    }
                    if (request.HttpMethod == "GET")
                        return (200, new JObject { ["vouchers"] = new JArray(_vouchers.Where(v => v.TenantId == owner.Id && v.Status == "waiting")
                            .Select(v => new JObject { ["id"] = v.Id, ["voucher"] = v.Voucher })) });
                    var done = _vouchers.FirstOrDefault(v => v.Id == parts[2] && v.TenantId == owner.Id);
                    if (done == null) return (404, Error("No such voucher."));
                    done.Status = (bool)body["ok"] ? "created" : "failed";
                    done.Error = (string)body["error"];
                    return (200, new JObject());

                case "GET update":
                    var manifest = _updates == null ? null : Path.Combine(_updates, "manifest.json");
                    if (manifest == null || !File.Exists(manifest)) return (204, null);
                    var m = JObject.Parse(File.ReadAllText(manifest));
                    m["url"] = Url + "/connector/update/" + (string)m["file"];
                    return (200, m);

                // ---- what the phone app, the SMS gateway and the web panel call
                case "POST app":   // app/pair: the phone approves a QR code for its user
                    if (!_pairs.TryGetValue((string)body["code"] ?? "", out var pair) || pair.Expires < DateTime.UtcNow) return (404, Error("Code expired."));
                    pair.User = _users.FirstOrDefault(u => u.Phone == (string)body["phone"]);
                    return pair.User == null ? (404, Error("No such user.")) : (200, new JObject());
                case "POST sms":   // sms/inbound
                    var from = Digits((string)body["from"]);
                    var texted = _phones.Values.FirstOrDefault(p => Digits(p.Phone) == from && string.Equals(p.Text, ((string)body["text"])?.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (texted == null || texted.Expires < DateTime.UtcNow) return (404, Error("No sign-in waits for this SMS."));
                    texted.User = _users.First(u => u.Phone == texted.Phone);
                    return (200, new JObject());
                case "POST panel":
                case "GET panel":
                    var of = _users.SelectMany(u => u.Tenants).FirstOrDefault(t => t.Id == ((string)body["tenantId"] ?? query["tenantId"]));
                    if (of == null) return (404, Error("No such company."));
                    if (route == "POST panel/revoke")
                    {
                        foreach (var k in _keys.Where(k => k.Value == of).Select(k => k.Key).ToList()) _keys.Remove(k);
                        return (200, new JObject());
                    }
                    if (route == "POST panel/vouchers")
                    {
                        var queued = new Queued { Id = NewId(), TenantId = of.Id, Voucher = body["voucher"] };
                        _vouchers.Add(queued);
                        return (200, new JObject { ["id"] = queued.Id });
                    }
                    if (route == "GET panel/vouchers")
                        return (200, new JObject { ["vouchers"] = new JArray(_vouchers.Where(v => v.TenantId == of.Id)
                            .Select(v => new JObject { ["id"] = v.Id, ["status"] = v.Status, ["error"] = v.Error, ["voucher"] = v.Voucher })) });
                    return (200, new JObject
                    {
                        ["uploads"] = of.Uploads,
                        ["masters"] = of.Masters,
                        ["months"] = new JObject(of.Months.Select(kv => new JProperty(kv.Key, ((JArray)kv.Value["vouchers"]).Count))),
                    });
            }
            return (404, Error("Not found"));
        }

        // What the connector polls: pending until the phone approves, then the token once approved.
        private (int, JObject) Status(Dictionary<string, SignIn> waiting, string id)
        {
            if (!waiting.TryGetValue(id ?? "", out var s)) return (404, Error("No such sign-in."));
            if (s.User == null)
                return (200, new JObject { ["status"] = s.Expires < DateTime.UtcNow ? "expired" : "pending" });
            if (s.Token == null) _tokens[s.Token = Random(40, "abcdef0123456789")] = s.User;
            return (200, new JObject { ["status"] = "approved", ["token"] = s.Token, ["who"] = s.User.Name, ["phone"] = s.User.Phone });
        }

        private static string Bearer(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            return header != null && header.StartsWith("Bearer ") ? header.Substring(7) : null;
        }

        private static JObject Error(string message) => new JObject { ["error"] = message };
        private static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 12);
        // The last ten digits: +91 98765 43210 and 9876543210 are one number.
        private static string Digits(string phone)
        {
            var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
            return digits.Length > 10 ? digits.Substring(digits.Length - 10) : digits;
        }
        private static string Random(int length, string alphabet) =>
            new string(Enumerable.Range(0, length).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());

        public void Dispose() => _listener.Close();
    }
}
