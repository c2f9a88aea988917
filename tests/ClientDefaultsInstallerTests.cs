/*
 * Checks that the installer writes a settings file into profile 1, leaves profiles 2 to 10 empty
 * and writes a marker file. It then checks that a second run with the marker present does not
 * restore the deleted settings.
 */
using System;
using System.IO;
using Xunit;

namespace updater.Tests
{
    public class ClientDefaultsInstallerTests
    {
        [Fact]
        public void InstallsEmbeddedDefaultsOnceUntilMarkerIsGone()
        {
            // Pod Mono ApplicationData to $XDG_CONFIG_HOME
            var appData = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Points app data at a new temp folder, so each run starts without a marker.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            var root = Path.Combine(appData, "Mirevan", "otclientv8");
            var settings = Path.Combine(root, "settings", "profile_1", "settings.otml");

            ClientDefaultsInstaller.InstallIfNeeded();

            Assert.StartsWith("// ", File.ReadAllText(settings));
            // GetFileSystemEntries throws for a missing folder, so these profile folders must
            // exist and be empty.
            for (var i = 2; i <= 10; i++)
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "settings", "profile_" + i)));
            Assert.True(File.Exists(Path.Combine(root, ".defaults_installed")));

            File.Delete(settings);
            ClientDefaultsInstaller.InstallIfNeeded();
            Assert.False(File.Exists(settings));
        }
    }
}
