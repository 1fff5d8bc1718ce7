namespace TallyConnector.Core
{
    /// <summary>Facts about this build that more than one part needs.</summary>
    public static class Meta
    {
        public const string Version = "1.13.2";
        public const string DefaultServer = "https://api.cashflowos.com";
        /// <summary>Local ports of the single-instance server, tried in order.</summary>
        public static readonly int[] Ports = { 47631, 47632, 47633 };
    }
}
