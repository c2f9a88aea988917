/*
 * Tests that ObrorioConfig keeps its values through Save and Load, and that Load gives a default
 * object when the file is absent or holds invalid JSON.
 */
using System;
using System.IO;
using Launcher;
using Xunit;

namespace updater.Tests
{
    public class ObrorioConfigTests
    {
        /// <summary>
        /// Gives each test its own empty folder named by a GUID, so tests never read each other's
        /// config files.
        /// </summary>
        private static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void SaveThenLoadGivesBackInstallAndLicenceValues()
        {
            var dir = NewDir();
            new ObrorioConfig { DirFileChose = dir, QuickLaunch = true, VolumeSettings = 50, LicenseAgreement = true }.Save(dir);

            var cfg = ObrorioConfig.Load(dir);

            Assert.Equal(dir, cfg.DirFileChose);
            Assert.True(cfg.QuickLaunch);
            Assert.Equal(50, cfg.VolumeSettings);
            Assert.True(cfg.LicenseAgreement);
        }

        [Fact]
        public void MissingOrBrokenFileGivesFreshConfig()
        {
            var missing = NewDir();
            var broken = NewDir();
            File.WriteAllText(Path.Combine(broken, ObrorioConfig.ConfigFileName), "{ nie json");

            // A fresh object has LicenseAgreement false, so false here shows that the fallback
            // path was taken.
            Assert.False(ObrorioConfig.Load(missing).LicenseAgreement);
            Assert.False(ObrorioConfig.Load(broken).LicenseAgreement);
        }
    }
}
