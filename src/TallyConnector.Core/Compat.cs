using System.Collections.Generic;
using System.IO;
using System.Net;

namespace TallyConnector.Core
{
    /// <summary>What .NET Framework 4.6.2 lacks or does differently from newer .NET.</summary>
    public static class Compat
    {
        // 4.6.2 does not offer TLS 1.2 by default; the cloud needs it.
        public static void InitNetwork()
        {
#if NETFRAMEWORK
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
#endif
        }

        /// <summary>Moves <paramref name="from"/> to <paramref name="to"/>, replacing it.</summary>
        public static void MoveOver(string from, string to)
        {
#if NETFRAMEWORK
            if (File.Exists(to)) File.Delete(to);
            File.Move(from, to);
#else
            File.Move(from, to, true);
#endif
        }

#if NETFRAMEWORK
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
#endif
    }
}
