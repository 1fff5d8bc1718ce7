using System.Collections.Generic;

namespace TallyConnector.Core
{
    /// <summary>What the user chose, saved as settings.json under the home folder.</summary>
    public sealed class Settings
    {
        public string TallyHost { get; set; } = "127.0.0.1";
        public int TallyPort { get; set; } = 9000;
        /// <summary>Minutes between automatic syncs; 0 = only on request.</summary>
        public double SyncEveryMin { get; set; } = 60;
        public string LastAutoSyncAt { get; set; }
        /// <summary>Null = the default server.</summary>
        public string CashflowServer { get; set; }
        public bool Autostart { get; set; } = true;
        /// <summary>Null = on.</summary>
        public bool? AutoUpdate { get; set; }
        /// <summary>A version whose install was rolled back; not retried automatically.</summary>
        public string FailedUpdate { get; set; }
        public bool? WelcomeDismissed { get; set; }
        public List<string> Paused { get; set; } = new List<string>();
        public List<string> AllowWrites { get; set; } = new List<string>();
    }
}
