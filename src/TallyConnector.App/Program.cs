using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Win32;
using TallyConnector.Core;

namespace TallyConnector.App
{
    /// <summary>
    /// Entry point. Checks for a recent enough .NET Framework before anything
    /// WPF-related is loaded, installs the embedded-assembly resolver and then
    /// runs the WPF application.
    /// </summary>
    internal static class Program
    {
        // .NET Framework 4.6.2's registry Release value.
        private const int Net462Release = 394802;
        private const string DownloadUrl =
            "https://dotnet.microsoft.com/download/dotnet-framework/net48";

        [STAThread]
        private static int Main(string[] args)
        {
            // BEFORE anything that can load a WPF assembly — including Run()
            // below, whose method would otherwise be JIT-compiled on entry:
            // the friendly dialog has to be able to appear on a machine
            // without the required framework.
            if (!HasFramework()) return 1;

            // Dependencies ship as embedded resources; serve them from there.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;

            // Non-inlined so PresentationFramework's JIT happens inside Run,
            // i.e. after the resolver above is installed.
            return Run();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run()
        {
            Compat.InitNetwork();
            var app = new App();
            app.InitializeComponent();
            return app.Run();
        }

        private static readonly Dictionary<string, Assembly> Loaded =
            new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The friendly gate: reads the installed .NET Framework 4.x
        /// release from the registry and offers the download page when it is
        /// too old.
        /// </summary>
        private static bool HasFramework()
        {
            int release;
            try
            {
                // The 32-bit view is named explicitly, so the same key is read whether the process
                // runs as 32- or 64-bit.
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                           .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    object value = k == null ? null : k.GetValue("Release");
                    // A missing key, a missing value or a non-integer value all count as release
                    // 0, so they get the dialog rather than a pass.
                    release = value is int r ? r : 0;
                }
            }
            catch
            {
                // Never let a gate-check failure (registry schema, a locked-
                // down box) block a start that the loader would accept.
                return true;
            }

            if (release >= Net462Release) return true;

            if (MessageBox.Show(
                    "Tally Connector needs Microsoft .NET Framework 4.6.2 or newer, which this " +
                    "computer does not have yet.\n\n" +
                    "It is a free download from Microsoft (Windows Update also offers it). " +
                    "Open the download page now?\n\n" +
                    "After installing it, restart the computer and run Tally Connector again.",
                    "Tally Connector",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                try
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(DownloadUrl) { UseShellExecute = true });
                }
                catch
                {
                    // No browser registered — nothing sensible left to do.
                }
            }
            // Returns false even after the user chose to download, so Main exits with 1 and the
            // app only starts once it is run again.
            return false;
        }

        /// <summary>Serve <c>deps</c> resources as if already loaded. The loader
        /// can then never bind to a mismatched copy of one of these assemblies
        /// elsewhere on the box.</summary>
        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            // Only the simple name is used for the cache and resource lookup, so version, culture
            // and token in the request are ignored and any version asked for gets the embedded
            // copy.
            string name = new AssemblyName(e.Name).Name;
            // Satellite lookups are declined so localisation probing falls back to neutral
            // resources instead of searching deps.
            if (name == null || name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                return null;

            // The event can fire on several threads. The cache under this lock keeps each name
            // loaded once, because two Load(byte[]) calls on the same bytes give two distinct
            // assemblies whose types do not match.
            lock (Loaded)
            {
                Assembly cached;
                if (Loaded.TryGetValue(name, out cached)) return cached;

                using (Stream s = typeof(Program).Assembly.GetManifestResourceStream("deps/" + name + ".dll"))
                {
                    // Not an embedded dependency; null lets other handlers or the normal failure
                    // take over.
                    if (s == null) return null;
                    var bytes = new byte[s.Length];
                    int read = 0;
                    // Read may return fewer bytes than asked for, so loop until Length bytes
                    // arrive; the break stops an endless loop if the stream ends early.
                    while (read < bytes.Length)
                    {
                        int n = s.Read(bytes, read, bytes.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    Assembly asm = Assembly.Load(bytes);
                    Loaded[name] = asm;
                    return asm;
                }
            }
        }
    }
}
