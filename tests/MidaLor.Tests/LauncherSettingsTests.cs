/*
 * Checks that LauncherSettings reads settings JSON with default System.Text.Json options and that
 * an empty object keeps the class's own defaults.
 */
using System.Text.Json;
using Xunit;

namespace MidaLor.Tests
{
    public class LauncherSettingsTests
    {
        [Fact]
        public void SettingsJsonIsReadAsLoadSettingsReadsIt()
        {
            // Default options are case-sensitive, so these camelCase keys must match the names
            // LauncherSettings declares exactly.
            var saved = JsonSerializer.Deserialize<LauncherSettings>(
                "{\"launcherBehavior\": 1, \"javaPath\": \"C:\\\\Java\\\\bin\\\\javaw.exe\", \"maximumRamMb\": 8192, " +
                "\"modpackUrl\": \"http://127.0.0.1/pack.zip\", \"updateServerUrl\": \"http://127.0.0.1/launcher\"}")!;
            // The number 1 becomes Minimize, so the enum is read from its numeric value, not a
            // name.
            Assert.Equal(LauncherBehavior.Minimize, saved.LauncherBehavior);
            Assert.Equal("C:\\Java\\bin\\javaw.exe", saved.JavaPath);
            Assert.Equal(8192, saved.MaximumRamMb);
            Assert.Equal("http://127.0.0.1/pack.zip", saved.ModpackUrl);
            Assert.Equal("http://127.0.0.1/launcher", saved.UpdateServerUrl);

            // "{}" sets nothing, so each value asserted below comes from the property
            // initializers.
            var empty = JsonSerializer.Deserialize<LauncherSettings>("{}")!;
            Assert.Equal(LauncherBehavior.KeepOpen, empty.LauncherBehavior);
            Assert.Equal(4096, empty.MaximumRamMb);
            Assert.StartsWith("https://", empty.ModpackUrl);
        }
    }
}
