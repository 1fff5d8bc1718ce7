using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TallyConnector.Core.Tests
{
    public class SignInTests
    {
        [Fact]
        public async Task QrPairingSignsInAndStaysSignedInForANewEngine()
        {
            using var world = new World();
            var engine = world.Engine();
            await engine.Cloud.StartPairingAsync();
            var pairing = engine.Cloud.PairingViewNow();
            Assert.Equal("pending", pairing.Status);
            // The code has 8 characters, appears inside the QR text, and that text can be drawn as
            // a non-empty set of QR modules.
            Assert.Equal(8, pairing.Code.Length);
            Assert.Contains(pairing.Code, pairing.QrText);
            Assert.NotEmpty(Qr.Modules(pairing.QrText));

            // This plays the phone's part: it approves the code for World.Phone, and the engine
            // notices on its own, so the test waits with Until.
            await world.PostAsync("app/pair", new JObject { ["code"] = pairing.Code, ["phone"] = World.Phone });
            await World.Until(() => engine.Account.SignedIn);

            Assert.Equal("approved", engine.Cloud.PairingViewNow().Status);
            Assert.Equal("Priya Sharma", engine.Account.View().Who);
            // A new Engine on the same home is already signed in as the same person, so the token
            // was saved to disk.
            var again = new Engine(world.Home, _ => { });
            Assert.True(again.Account.SignedIn);
            Assert.Equal("Priya Sharma", again.Account.View().Who);
        }

        [Fact]
        public async Task PhoneSignsInWithOneSmsAndABadNumberIsRefused()
        {
            using var world = new World();
            var engine = world.Engine();
            // A 5-digit number is refused with a message about 10 digits, and no phone view is
            // left behind.
            var bad = await Assert.ThrowsAsync<ArgumentException>(() => engine.Cloud.StartPhoneAsync("12345"));
            Assert.Contains("10-digit", bad.Message);
            Assert.Null(engine.Cloud.PhoneViewNow());

            // Spaces are accepted, and the number is stored as World.Phone, in the +91 form.
            await engine.Cloud.StartPhoneAsync("98765 43210");
            var phone = engine.Cloud.PhoneViewNow();
            Assert.Equal(World.Phone, phone.Phone);
            Assert.StartsWith("sms:" + phone.To + "?body=", phone.QrText);
            Assert.StartsWith("https://wa.me/", phone.Whatsapp);

            // This takes the text after "body=" in the sms: link and unescapes it, so the SMS sent
            // back is exactly what the user's phone would send.
            var text = Uri.UnescapeDataString(phone.QrText.Substring(phone.QrText.IndexOf("body=") + 5));
            await world.PostAsync("sms/inbound", new JObject { ["from"] = World.Phone, ["text"] = text });
            await World.Until(() => engine.Account.SignedIn);
            Assert.Equal("approved", engine.Cloud.PhoneViewNow().Status);
        }

        [Fact]
        public async Task SignOutForgetsTheTokenAndARevokedTokenAsksToSignInAgain()
        {
            using var world = new World();
            var engine = await world.SignedInAsync();
            var other = new Engine(world.Home, _ => { });

            // The server forgets the token the first engine still holds.
            await other.Account.SignOutAsync();
            Assert.False(other.Account.SignedIn);
            // The first engine's token is no longer known to the server, so the call throws
            // AccountException and the engine switches to NeedsSignIn.
            await Assert.ThrowsAsync<AccountException>(() => engine.Account.LinkableCompaniesAsync(force: true));
            Assert.True(engine.Account.NeedsSignIn);
            Assert.False(engine.Account.SignedIn);

            // Signing out clears NeedsSignIn, and a later Engine finds no saved token.
            await engine.Account.SignOutAsync();
            Assert.False(engine.Account.NeedsSignIn);
            Assert.False(new Engine(world.Home, _ => { }).Account.SignedIn);
        }
    }
}
