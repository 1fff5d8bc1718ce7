/*
 * Talks to TallyPrime's XML interface over HTTP: each public method builds an ENVELOPE request,
 * posts it through PostAsync to the configured host and port, and maps the XML answer onto the
 * Company, Ledger and Voucher shapes. The three reads share ExportAsync, which defines an inline
 * collection of one object type and throws TallyException on the first LINEERROR. ImportAsync
 * instead sends one voucher to create and reads IMPORTRESULT itself, returning Tally's reasons as
 * a string rather than throwing. PostAsync is the only network call and turns unreachable hosts
 * and non-XML answers into TallyException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace TallyConnector.Core.Tally
{
    /// <summary>A company open in TallyPrime.</summary>
    public sealed class Company
    {
        /// <summary>Tally's company GUID, else its name.</summary>
        public string Key { get; set; }
        public string Name { get; set; }
        public string Gstin { get; set; }
        public DateTime? BooksFrom { get; set; }
    }

    public sealed class Ledger
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("parent")] public string Parent { get; set; }
        [JsonProperty("opening")] public decimal Opening { get; set; }
        /// <summary>
        /// A null Closing is left out of the JSON instead of being written as null; LedgersAsync
        /// always sets it, to 0 when Tally's text is missing or doesn't parse.
        /// </summary>
        [JsonProperty("closing", NullValueHandling = NullValueHandling.Ignore)] public decimal? Closing { get; set; }
    }

    /// <summary>A voucher as Tally and Cashflow OS both see it; amounts are negative for debit.</summary>
    public sealed class Voucher
    {
        /// <summary>
        /// ImportAsync parses this back with the exact yyyy-MM-dd format, so a null or differently
        /// shaped date throws FormatException there before anything is sent.
        /// </summary>
        [JsonProperty("date")] public string Date { get; set; }   // yyyy-MM-dd
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("number")] public string Number { get; set; }
        [JsonProperty("party")] public string Party { get; set; }
        [JsonProperty("narration")] public string Narration { get; set; }
        [JsonProperty("entries")] public List<Entry> Entries { get; set; } = new List<Entry>();
    }

    public sealed class Entry
    {
        [JsonProperty("ledger")] public string Ledger { get; set; }
        [JsonProperty("amount")] public decimal Amount { get; set; }
    }

    /// <summary>Thrown when TallyPrime does not answer or answers with an error.</summary>
    public sealed class TallyException : Exception
    {
        public TallyException(string message) : base(message) { }
    }

    /// <summary>Speaks TallyPrime's XML interface over HTTP.</summary>
    public sealed class TallyClient
    {
        /// <summary>
        /// One HttpClient is shared by every TallyClient; a request still running after two minutes
        /// is cancelled, which PostAsync reports as TallyException.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        private readonly string _host;
        private readonly int _port;

        /// <summary>
        /// Host and port are not checked here; a bad value first shows up when a request is sent,
        /// as a TallyException from PostAsync.
        /// </summary>
        public TallyClient(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public async Task<List<Company>> CompaniesAsync()
        {
            // No company and no dates are given, so no SVCURRENTCOMPANY or date variables go out
            // with the request.
            var data = await ExportAsync("Company", null, null, null, "NAME,GUID,BOOKSFROM,GSTREGISTRATIONNUMBER");
            return data.Select(c =>
            {
                // The name comes from the NAME attribute when present, else from the NAME child
                // element.
                var name = (string)c.Attribute("NAME") ?? Text(c, "NAME");
                var guid = Text(c, "GUID");
                // The GUID is preferred as the key; a missing or empty GUID falls back to the
                // name, so two companies with the same name and no GUID get the same key.
                return new Company
                {
                    Key = string.IsNullOrEmpty(guid) ? name : guid,
                    Name = name,
                    Gstin = Text(c, "GSTREGISTRATIONNUMBER"),
                    BooksFrom = Date(Text(c, "BOOKSFROM")),
                };
            }).ToList();
        }

        /// <summary>Every ledger, with its closing balance as at <paramref name="at"/>.</summary>
        public async Task<List<Ledger>> LedgersAsync(string company, DateTime at)
        {
            // Only the end date is sent, as SVTODATE, so CLOSINGBALANCE is asked for as at that
            // day.
            var data = await ExportAsync("Ledger", company, null, at, "NAME,PARENT,OPENINGBALANCE,CLOSINGBALANCE");
            return data.Select(l => new Ledger
            {
                Name = (string)l.Attribute("NAME") ?? Text(l, "NAME"),
                Parent = Text(l, "PARENT"),
                Opening = Amount(Text(l, "OPENINGBALANCE")),
                Closing = Amount(Text(l, "CLOSINGBALANCE")),
            }).ToList();
        }

        public async Task<List<Voucher>> VouchersAsync(string company, DateTime from, DateTime to)
        {
            // Both dates go out as yyyyMMdd, so any time of day on from or to is dropped.
            var data = await ExportAsync("Voucher", company, from, to,
                "DATE,VOUCHERTYPENAME,VOUCHERNUMBER,PARTYLEDGERNAME,NARRATION,ALLLEDGERENTRIES.LIST");
            return data.Select(v => new Voucher
            {
                Date = Date(Text(v, "DATE"))?.ToString("yyyy-MM-dd"),
                Type = Text(v, "VOUCHERTYPENAME"),
                Number = Text(v, "VOUCHERNUMBER"),
                Party = Text(v, "PARTYLEDGERNAME"),
                Narration = Text(v, "NARRATION"),
                Entries = v.Elements("ALLLEDGERENTRIES.LIST")
                    .Select(e => new Entry { Ledger = Text(e, "LEDGERNAME"), Amount = Amount(Text(e, "AMOUNT")) }).ToList(),
            }).ToList();
        }

        /// <summary>Creates the voucher; null when Tally took it, else Tally's reason.</summary>
        public async Task<string> ImportAsync(string company, Voucher v)
        {
            // A negative amount is marked ISDEEMEDPOSITIVE Yes and anything else, zero included,
            // No; amounts and the date are written with the invariant culture, e.g. "2024-04-01"
            // is sent as "20240401".
            var voucher = new XElement("VOUCHER", new XAttribute("VCHTYPE", v.Type ?? ""), new XAttribute("ACTION", "Create"),
                new XElement("DATE", DateTime.ParseExact(v.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("yyyyMMdd")),
                new XElement("VOUCHERTYPENAME", v.Type),
                new XElement("VOUCHERNUMBER", v.Number),
                new XElement("PARTYLEDGERNAME", v.Party),
                new XElement("NARRATION", v.Narration),
                v.Entries.Select(e => new XElement("ALLLEDGERENTRIES.LIST",
                    new XElement("LEDGERNAME", e.Ledger),
                    new XElement("ISDEEMEDPOSITIVE", e.Amount < 0 ? "Yes" : "No"),
                    new XElement("AMOUNT", e.Amount.ToString(CultureInfo.InvariantCulture)))));
            var request = new XElement("ENVELOPE",
                new XElement("HEADER", new XElement("VERSION", 1), new XElement("TALLYREQUEST", "Import"),
                    new XElement("TYPE", "Data"), new XElement("ID", "Vouchers")),
                new XElement("BODY",
                    new XElement("DESC", new XElement("STATICVARIABLES", new XElement("SVCURRENTCOMPANY", company))),
                    new XElement("DATA", new XElement("TALLYMESSAGE", voucher))));
            var answer = await PostAsync(request);
            var result = answer.Descendants("IMPORTRESULT").FirstOrDefault();
            var errors = answer.Descendants("LINEERROR").Select(e => e.Value.Trim()).ToList();
            // All three must hold for success: an IMPORTRESULT is present, its CREATED is exactly
            // "1", and there is no LINEERROR anywhere; CREATED 1 alongside one LINEERROR still
            // returns that error's text.
            if (result != null && Text(result, "CREATED") == "1" && errors.Count == 0) return null;
            // Several LINEERRORs are joined with "; "; with none, a failed create still gives a
            // fixed message, so the result is null only on success.
            return errors.Count > 0 ? string.Join("; ", errors) : "Tally did not create the voucher";
        }

        // An inline TDL collection of one type; Tally answers ENVELOPE/BODY/DATA/COLLECTION/<TYPE>.
        private async Task<List<XElement>> ExportAsync(string type, string company, DateTime? from, DateTime? to, string fetch)
        {
            var vars = new XElement("STATICVARIABLES", new XElement("SVEXPORTFORMAT", "$$SysName:XML"));
            // Each variable is added only when given; the company list sends neither a company nor
            // dates.
            if (company != null) vars.Add(new XElement("SVCURRENTCOMPANY", company));
            if (from != null) vars.Add(new XElement("SVFROMDATE", from.Value.ToString("yyyyMMdd")));
            if (to != null) vars.Add(new XElement("SVTODATE", to.Value.ToString("yyyyMMdd")));
            // The collection's name and the header ID are both "TC" plus the type, e.g.
            // "TCLedger", and FETCH names the fields Tally should fill in.
            var request = new XElement("ENVELOPE",
                new XElement("HEADER", new XElement("VERSION", 1), new XElement("TALLYREQUEST", "Export"),
                    new XElement("TYPE", "Collection"), new XElement("ID", "TC" + type)),
                new XElement("BODY", new XElement("DESC", vars,
                    new XElement("TDL", new XElement("TDLMESSAGE",
                        new XElement("COLLECTION", new XAttribute("NAME", "TC" + type), new XAttribute("ISMODIFY", "No"),
                            new XElement("TYPE", type), new XElement("FETCH", fetch)))))));
            var answer = await PostAsync(request);
            var error = answer.Descendants("LINEERROR").FirstOrDefault();
            // Only the first LINEERROR is reported, prefixed with "Tally: ".
            if (error != null) throw new TallyException("Tally: " + error.Value.Trim());
            var collection = answer.Descendants("COLLECTION").FirstOrDefault();
            // Items are the COLLECTION's children named by the upper-cased type, e.g. "Voucher"
            // reads VOUCHER elements; an answer with no COLLECTION gives an empty list, not an
            // error.
            return collection == null ? new List<XElement>() : collection.Elements(type.ToUpperInvariant()).ToList();
        }

        private async Task<XDocument> PostAsync(XElement request)
        {
            string text;
            try
            {
                var content = new StringContent(request.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml");
                // The body is read whatever the HTTP status; whether it parses as XML is what
                // decides the outcome below.
                var response = await Http.PostAsync($"http://{_host}:{_port}/", content);
                text = await response.Content.ReadAsStringAsync();
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is UriFormatException)
            {
                // A refused connection, the timeout and a host that makes a bad URL all end in
                // this same message.
                throw new TallyException($"Nothing answers at {_host}:{_port}");
            }
            // An answer that isn't XML means something other than TallyPrime is listening on that
            // port.
            try { return XDocument.Parse(text); }
            catch (System.Xml.XmlException) { throw new TallyException($"The program at {_host}:{_port} is not TallyPrime"); }
        }

        /// <summary>
        /// Gives null when the child is missing, which the ?? fallbacks in the readers rely on;
        /// present values are trimmed.
        /// </summary>
        private static string Text(XElement e, string name) => e.Element(name)?.Value.Trim();

        /// <summary>
        /// Null, empty or malformed text gives null instead of throwing.
        /// </summary>
        private static DateTime? Date(string yyyymmdd) =>
            DateTime.TryParseExact(yyyymmdd, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;

        /// <summary>
        /// NumberStyles.Number takes a sign, thousands separators and a decimal point, e.g.
        /// "-1,250.50" gives -1250.50; null, empty or unparsable text gives 0.
        /// </summary>
        private static decimal Amount(string text) =>
            decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var a) ? a : 0;
    }
}
