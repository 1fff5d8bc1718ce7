/*
 * Checks that settings, per-company paused and write flags, and the log saved by one Engine are
 * all read back by a second Engine opened on the same home folder. It also checks that
 * Engine.IsDefaultServer treats missing or blank text, and the default server with a trailing
 * slash, as the default.
 */
using System.Linq;
using Xunit;

namespace TallyConnector.Core.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void SecondEngineSeesSavedSettingsPausedCompaniesAndLog()
        {
            using var world = new World();
            var first = world.Engine();
            first.SaveSettings(s => s.TallyHost = "10.0.0.5");
            first.SetPaused("A", true);
            first.SetAllowWrites("B", true);
            first.Note("info", "older");
            first.Note("ok", "newer");

            var second = new Engine(world.Home, _ => { });
            Assert.Equal("10.0.0.5", second.Settings.TallyHost);
            Assert.True(second.IsPaused("A"));
            Assert.False(second.IsPaused("B"));
            Assert.True(second.AllowsWrites("B"));
            // The log reads newest first: "newer" was noted after "older" but comes out ahead of
            // it.
            Assert.Equal(new[] { "newer", "older" }, second.Log.Take(2).Select(e => e.Text));
            // World.Lines holds what the first engine passed to its line callback, where the "ok"
            // level appears as "OK".
            Assert.Contains(world.Lines, l => l.EndsWith("OK newer"));
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("  ", true)]
        [InlineData(Meta.DefaultServer + "/", true)]
        [InlineData("http://127.0.0.1:8080", false)]
        public void IsDefaultServer(string? text, bool expected) => Assert.Equal(expected, Engine.IsDefaultServer(text));
    }
}
