using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TallyConnector.Core.Store
{
    public sealed class SyncInfo
    {
        public string At { get; set; }
        public int Vouchers { get; set; }
    }

    /// <summary>What this PC knows of a Tally company, saved as company.json in its folder.</summary>
    public sealed class CompanyInfo
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Gstin { get; set; }
        public DateTime? BooksFrom { get; set; }
        public SyncInfo LastSync { get; set; }
        public string LastError { get; set; }
    }

    /// <summary>
    /// One company's saved books: the masters and one file a month, and what of them was last sent
    /// to which Cashflow OS company. Whatever differs from what was sent is pending.
    /// </summary>
    public sealed class Books
    {
        public const string Masters = "masters";

        private sealed class Sent
        {
            public string TenantId { get; set; }
            public Dictionary<string, string> Hashes { get; set; } = new Dictionary<string, string>();
        }

        private readonly string _dir;
        private readonly Dictionary<string, string> _hashes = new Dictionary<string, string>();
        private Sent _sent;

        public CompanyInfo Info { get; }

        public Books(string dir, CompanyInfo info = null)
        {
            _dir = dir;
            Info = info ?? Files.Read<CompanyInfo>(Path.Combine(dir, "company.json"));
            _sent = Files.Read<Sent>(Path.Combine(dir, "sent.json")) ?? new Sent();
            var books = Path.Combine(dir, "books");
            if (Directory.Exists(books))
                foreach (var file in Directory.GetFiles(books, "*.json"))
                    _hashes[Path.GetFileNameWithoutExtension(file)] = Hash(file);
        }

        public void SaveInfo() => Files.Write(Path.Combine(_dir, "company.json"), Info);

        /// <summary>Saves the masters or a month ("yyyy-MM").</summary>
        public void Save(string item, object content)
        {
            var path = Path.Combine(_dir, "books", item + ".json");
            Files.Write(path, content);
            lock (this) _hashes[item] = Hash(path);
        }

        public JToken Load(string item) => JToken.Parse(File.ReadAllText(Path.Combine(_dir, "books", item + ".json")));

        /// <summary>What differs from what was sent to this tenant: the masters first, then months in order.</summary>
        public List<string> Pending(string tenantId)
        {
            lock (this)
                return _hashes.Where(h => _sent.TenantId != tenantId || !_sent.Hashes.TryGetValue(h.Key, out var s) || s != h.Value)
                    .Select(h => h.Key).OrderBy(k => k == Masters ? "" : k, StringComparer.Ordinal).ToList();
        }

        public void MarkSent(string tenantId, string item)
        {
            lock (this)
            {
                if (_sent.TenantId != tenantId) _sent = new Sent { TenantId = tenantId };
                _sent.Hashes[item] = _hashes[item];
                Files.Write(Path.Combine(_dir, "sent.json"), _sent);
            }
        }

        private static string Hash(string path)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(File.ReadAllText(path))));
        }
    }
}
