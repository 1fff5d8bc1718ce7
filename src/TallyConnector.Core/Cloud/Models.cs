using Newtonsoft.Json;
using TallyConnector.Core.Tally;

namespace TallyConnector.Core.Cloud
{
    /// <summary>A Cashflow OS company the signed-in user can send books to.</summary>
    public sealed class Tenant
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("gstin")] public string Gstin { get; set; }
        [JsonProperty("role")] public string Role { get; set; }
    }

    /// <summary>Where a Tally company's books go: an existing Cashflow OS company or a new one.</summary>
    public sealed class LinkTarget
    {
        public string TenantId { get; private set; }
        public Company NewFrom { get; private set; }

        public static LinkTarget New(Company company) => new LinkTarget { NewFrom = company };
        public static LinkTarget Existing(string tenantId) => new LinkTarget { TenantId = tenantId };
    }

    /// <summary>One Tally company's link to Cashflow OS, saved in links.json.</summary>
    public sealed class Link
    {
        public string TallyName { get; set; }
        public string TenantId { get; set; }
        public string TenantName { get; set; }
        public string ApiKey { get; set; }
        public bool? Refused { get; set; }
        public string LastError { get; set; }
        public string LastUploadAt { get; set; }
    }

    /// <summary>What the UI shows of a company's link.</summary>
    public sealed class CloudView
    {
        public bool Linked { get; set; }
        public bool Refused { get; set; }
        public string LastError { get; set; }
        public string TenantName { get; set; }
        public int PendingMonths { get; set; }
        public bool PendingMasters { get; set; }
        public string LastUploadAt { get; set; }
    }

    /// <summary>A sign-in waiting for the phone.</summary>
    public abstract class SignInView
    {
        public string Status { get; set; }   // pending | approved | expired
        public string ExpiresAt { get; set; }
        /// <summary>The last poll's failure, if it failed.</summary>
        public string Error { get; set; }
    }

    /// <summary>A QR sign-in in progress.</summary>
    public sealed class PairingView : SignInView
    {
        public string Code { get; set; }
        public string QrText { get; set; }
    }

    /// <summary>A phone (SMS) sign-in in progress.</summary>
    public sealed class PhoneView : SignInView
    {
        public string Phone { get; set; }
        public string To { get; set; }
        public string QrText { get; set; }
        public string Whatsapp { get; set; }
    }
}
