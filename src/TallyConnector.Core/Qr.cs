using System.Linq;
using QRCoder;

namespace TallyConnector.Core
{
    public static class Qr
    {
        private const int QuietZone = 4;   // QRCoder's matrix carries one; the window draws its own margin

        /// <summary>The QR code's modules, row by row; true = dark.</summary>
        public static bool[][] Modules(string text)
        {
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
            {
                var rows = data.ModuleMatrix;
                var n = rows.Count - 2 * QuietZone;
                return rows.Skip(QuietZone).Take(n)
                    .Select(r => Enumerable.Range(QuietZone, n).Select(c => r[c]).ToArray()).ToArray();
            }
        }
    }
}
