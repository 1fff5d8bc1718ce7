using System;
using System.IO;
using Newtonsoft.Json;

namespace TallyConnector.Core.Store
{
    /// <summary>One line of the activity log.</summary>
    public sealed class LogEntry
    {
        public string At { get; set; }
        /// <summary>ok | error | warn | info</summary>
        public string Level { get; set; }
        public string Text { get; set; }
    }

    /// <summary>State kept as JSON files under the home folder.</summary>
    public static class Files
    {
        public static string Now() => DateTime.UtcNow.ToString("o");

        public static T Read<T>(string path) where T : class
        {
            try { return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null; }
            catch (JsonException) { return null; }   // a torn write: start from nothing rather than not at all
        }

        // Written beside and moved over, so a crash never leaves half a file.
        public static void Write(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(value, Formatting.Indented));
            Compat.MoveOver(path + ".tmp", path);
        }
    }
}
