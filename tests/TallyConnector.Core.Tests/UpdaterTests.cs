using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TallyConnector.Core.Update;
using Xunit;

namespace TallyConnector.Core.Tests
{
    public class UpdaterTests
    {
        private readonly string _updates = Directory.CreateTempSubdirectory("tc-updates").FullName;
        private readonly Ed25519PrivateKeyParameters _key;
        private readonly string _publicKey;

        /// <summary>
        /// The public key is passed on as base64 of the DER SubjectPublicKeyInfo, which is the form
        /// given to Updater in Make.
        /// </summary>
        public UpdaterTests()
        {
            var generator = new Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            _key = (Ed25519PrivateKeyParameters)pair.Private;
            _publicKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded());
        }

        // A release in the stand-in's updates folder, signed over `signed` (the file itself when null).
        private void Publish(string version, byte[] file, byte[] signed = null)
        {
            var signer = new Ed25519Signer();
            signer.Init(true, _key);
            // The signature covers `signed` when it is given, while the SHA-256 always covers the
            // real file. So a different `signed` keeps the hash right but makes the signature
            // wrong.
            signer.BlockUpdate(signed ?? file, 0, (signed ?? file).Length);
            File.WriteAllBytes(Path.Combine(_updates, "new.exe"), file);
            File.WriteAllText(Path.Combine(_updates, "manifest.json"), new JObject
            {
                ["version"] = version, ["file"] = "new.exe",
                ["sha256"] = Convert.ToHexString(SHA256.HashData(file)), ["signature"] = Convert.ToBase64String(signer.GenerateSignature()),
            }.ToString());
        }

        /// <summary>
        /// Builds an Updater at version 1.13.2 whose apply callback only records the file path and
        /// manifest instead of running anything. The returned function reads what was recorded,
        /// with null File until the callback runs.
        /// </summary>
        private (Updater, Func<(string File, Manifest Manifest)>) Make(Engine engine, string dir)
        {
            (string, Manifest) applied = default;
            var updater = new Updater(engine, "1.13.2", dir, true, (exe, m) => { applied = (exe, m); return Task.CompletedTask; }, _publicKey);
            return (updater, () => applied);
        }

        [Fact]
        public async Task ANewerSignedVersionIsDownloadedAndHandedOn()
        {
            using var world = new World(_updates);
            var dir = Path.Combine(world.Home, "updates");
            var (updater, applied) = Make(world.Engine(), dir);
            Publish("1.14.0", new byte[] { 1, 2, 3, 4 });

            await updater.CheckAsync(true);
            Assert.Equal("installing", updater.View().Status);
            Assert.Equal("1.14.0", applied().Manifest.Version);
            // The file handed on holds exactly the published bytes.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(applied().File));
        }

        [Fact]
        public async Task AFileWhoseSignatureDoesNotMatchIsDeletedAndNeverRun()
        {
            using var world = new World(_updates);
            var dir = Path.Combine(world.Home, "updates");
            var (updater, applied) = Make(world.Engine(), dir);
            // The signature is made over a single byte, not over the published file, so it cannot
            // verify against the download.
            Publish("1.14.0", new byte[] { 1, 2, 3, 4 }, signed: new byte[] { 9 });

            await updater.CheckAsync(true);
            Assert.Equal("error", updater.View().Status);
            Assert.Null(applied().File);
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public async Task TheSameVersionIsUpToDateAndWithAutoUpdateOffANewerOneIsOnlyReported()
        {
            using var world = new World(_updates);
            var engine = world.Engine();
            var (updater, applied) = Make(engine, Path.Combine(world.Home, "updates"));
            // The published version equals the updater's own 1.13.2, so the check reports
            // "up-to-date".
            Publish("1.13.2", new byte[] { 1 });
            await updater.CheckAsync(false);
            Assert.Equal("up-to-date", updater.View().Status);

            Publish("1.14.0", new byte[] { 1 });
            engine.SaveSettings(s => s.AutoUpdate = false);
            await updater.CheckAsync(false);
            Assert.Equal("available", updater.View().Status);
            Assert.Equal("1.14.0", updater.View().LatestVersion);
            Assert.Null(applied().File);
        }
    }
}
