// Stand-in for TallyPrime's XML server (Tally's HTTP interface on port 9000), for running and
// testing Tally Connector without TallyPrime. It answers the requests the connector sends,
// computed from a books file held in memory; imports change that memory, never the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TallyStub
{
    public sealed class TallyServer : IDisposable
    {
        private sealed class Voucher
        {
            public DateTime Date;
            public string Type, Number, Party, Narration;
            public List<(string Ledger, decimal Amount)> Entries = new List<(string, decimal)>();
        }

        private sealed class Company
        {
            public string Name, Guid, BooksFrom, Gstin;
            public Dictionary<string, (string Parent, decimal Opening)> Ledgers = new Dictionary<string, (string, decimal)>(StringComparer.OrdinalIgnoreCase);
            public List<Voucher> Vouchers = new List<Voucher>();
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Company> _companies;

        public int Port { get; }

        private TallyServer(int port, List<Company> companies)
        {
            _companies = companies;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Port = port;
            _ = ServeAsync();
        }

        /// <summary>Serves the books file on 127.0.0.1; port 0 takes a free one.</summary>
        public static TallyServer Start(int port, string booksFile)
        {
            var companies = XDocument.Load(booksFile).Root.Elements("COMPANY").Select(c => new Company
            {
                Name = (string)c.Attribute("NAME"),
                Guid = (string)c.Attribute("GUID"),
                BooksFrom = (string)c.Attribute("BOOKSFROM"),
                Gstin = (string)c.Attribute("GSTIN"),
                Ledgers = c.Elements("LEDGER").ToDictionary(l => (string)l.Attribute("NAME"),
                    l => ((string)l.Attribute("PARENT"), (decimal?)l.Attribute("OPENING") ?? 0), StringComparer.OrdinalIgnoreCase),
                Vouchers = c.Elements("VOUCHER").Select(v => new Voucher
                {
                    Date = Day((string)v.Attribute("DATE")),
                    Type = (string)v.Attribute("TYPE"),
                    Number = (string)v.Attribute("NUMBER"),
                    Party = (string)v.Attribute("PARTY"),
                    Narration = (string)v.Attribute("NARRATION"),
                    Entries = v.Elements("ENTRY").Select(e => ((string)e.Attribute("LEDGER"), (decimal)e.Attribute("AMOUNT"))).ToList(),
                }).ToList(),
            }).ToList();
            if (port != 0) return new TallyServer(port, companies);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var free = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new TallyServer(free, companies);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { return; }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                XElement data;
                try { lock (_companies) data = Answer(XDocument.Parse(body).Root); }
                catch (Exception e) { data = new XElement("LINEERROR", e.Message); }
                var answer = new XElement("ENVELOPE",
                    new XElement("HEADER", new XElement("VERSION", 1), new XElement("STATUS", data.Name == "LINEERROR" ? 0 : 1)),
                    new XElement("BODY", new XElement("DESC"), new XElement("DATA", data)));
                var bytes = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private XElement Answer(XElement request)
        {
            var header = request.Element("HEADER");
            var vars = request.Descendants("STATICVARIABLES").FirstOrDefault();
            string Var(string name) => vars?.Element(name)?.Value.Trim();
            var kind = header?.Element("TALLYREQUEST")?.Value.Trim();
            if (string.Equals(kind, "Import", StringComparison.OrdinalIgnoreCase))
                return Import(Find(Var("SVCURRENTCOMPANY")), request.Descendants("VOUCHER"));
            if (!string.Equals(kind, "Export", StringComparison.OrdinalIgnoreCase))
                return new XElement("LINEERROR", "Unknown request: " + kind);

            var type = request.Descendants("COLLECTION").FirstOrDefault()?.Element("TYPE")?.Value.Trim();
            if (string.Equals(type, "Company", StringComparison.OrdinalIgnoreCase))
                return new XElement("COLLECTION", _companies.Select(c => new XElement("COMPANY", new XAttribute("NAME", c.Name),
                    new XElement("NAME", c.Name), new XElement("GUID", c.Guid), new XElement("BOOKSFROM", c.BooksFrom),
                    new XElement("GSTREGISTRATIONNUMBER", c.Gstin))));

            var company = Find(Var("SVCURRENTCOMPANY"));
            var from = Var("SVFROMDATE") is string f ? Day(f) : DateTime.MinValue;
            var to = Var("SVTODATE") is string t ? Day(t) : DateTime.MaxValue;
            if (string.Equals(type, "Ledger", StringComparison.OrdinalIgnoreCase))
                return new XElement("COLLECTION", company.Ledgers.Select(l => new XElement("LEDGER", new XAttribute("NAME", l.Key),
                    new XElement("PARENT", l.Value.Parent),
                    new XElement("OPENINGBALANCE", Money(l.Value.Opening)),
                    new XElement("CLOSINGBALANCE", Money(l.Value.Opening + company.Vouchers.Where(v => v.Date <= to)
                        .SelectMany(v => v.Entries).Where(e => string.Equals(e.Ledger, l.Key, StringComparison.OrdinalIgnoreCase)).Sum(e => e.Amount))))));
            if (string.Equals(type, "Voucher", StringComparison.OrdinalIgnoreCase))
                return new XElement("COLLECTION", company.Vouchers.Where(v => v.Date >= from && v.Date <= to).Select(v => new XElement("VOUCHER",
                    new XAttribute("VCHTYPE", v.Type),
                    new XElement("DATE", v.Date.ToString("yyyyMMdd")), new XElement("VOUCHERTYPENAME", v.Type),
                    new XElement("VOUCHERNUMBER", v.Number), new XElement("PARTYLEDGERNAME", v.Party), new XElement("NARRATION", v.Narration),
                    v.Entries.Select(e => new XElement("ALLLEDGERENTRIES.LIST", new XElement("LEDGERNAME", e.Ledger), new XElement("AMOUNT", Money(e.Amount)))))));
            return new XElement("LINEERROR", "Unknown collection type: " + type);
        }

        // Each voucher is checked as Tally does: its ledgers exist and its amounts balance.
        private static XElement Import(Company company, IEnumerable<XElement> vouchers)
        {
            var errors = new List<string>();
            var created = 0;
            foreach (var v in vouchers)
            {
                var voucher = new Voucher
                {
                    Date = Day(v.Element("DATE")?.Value.Trim()),
                    Type = v.Element("VOUCHERTYPENAME")?.Value ?? (string)v.Attribute("VCHTYPE"),
                    Number = v.Element("VOUCHERNUMBER")?.Value,
                    Party = v.Element("PARTYLEDGERNAME")?.Value,
                    Narration = v.Element("NARRATION")?.Value,
                    Entries = v.Elements("ALLLEDGERENTRIES.LIST").Select(e => (e.Element("LEDGERNAME")?.Value.Trim(),
                        decimal.Parse(e.Element("AMOUNT")?.Value ?? "0", CultureInfo.InvariantCulture))).ToList(),
                };
                var missing = voucher.Entries.Select(e => e.Ledger).FirstOrDefault(l => !company.Ledgers.ContainsKey(l ?? ""));
                if (missing != null) errors.Add($"Ledger '{missing}' does not exist!");
                else if (voucher.Entries.Count == 0 || voucher.Entries.Sum(e => e.Amount) != 0) errors.Add("Voucher totals do not match!");
                else
                {
                    company.Vouchers.Add(voucher);
                    created++;
                }
            }
            return new XElement("IMPORTRESULT", new XElement("CREATED", created), new XElement("ALTERED", 0),
                new XElement("ERRORS", errors.Count), errors.Select(e => new XElement("LINEERROR", e)));
        }

        private Company Find(string name) =>
            _companies.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Could not find Company '{name}'");

        private static DateTime Day(string yyyymmdd) => DateTime.ParseExact(yyyymmdd, "yyyyMMdd", CultureInfo.InvariantCulture);
        private static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

        public void Dispose() => _listener.Close();
    }
}
