/*
 * Copies the assembly's embedded resources whose names start with the ClientDefaults prefix into a
 * per-user folder under AppData, then creates empty profile folders and writes a marker file. The
 * marker is checked first and written last, so once it exists later calls return at once, while an
 * interrupted run repeats the whole copy.
 */
using System;
using System.IO;
using System.Reflection;

namespace updater
{
    public static class ClientDefaultsInstaller
    {
        private const string ResourcePrefix = "ClientDefaults\\";
        private const string InstallMarkerFile = ".defaults_installed";

        public static void InstallIfNeeded()
        {
            var targetRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Mirevan",
                "otclientv8"
            );

            var marker = Path.Combine(targetRoot, InstallMarkerFile);
            if (File.Exists(marker))
                return;

            Directory.CreateDirectory(targetRoot);

            var asm = Assembly.GetExecutingAssembly();

            foreach (var resName in asm.GetManifestResourceNames())
            {
                // Resource names that use '/' are matched as if they used '\'.
                if (!resName.Replace('/', '\\').StartsWith(ResourcePrefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                var relative = resName.Substring(ResourcePrefix.Length);
                if (string.IsNullOrWhiteSpace(relative))
                    continue;

                var targetPath = Path.Combine(targetRoot, relative);
                var targetDir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(targetDir))
                    Directory.CreateDirectory(targetDir);

                using (var res = asm.GetManifestResourceStream(resName))
                {
                    if (res == null)
                        continue;

                    // FileMode.Create overwrites any file already there.
                    using (var fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        res.CopyTo(fs);
                    }
                }
            }

            CreateEmptyProfileFolders(targetRoot);

            // Written only after every copy and folder creation has succeeded.
            File.WriteAllText(marker, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        private static void CreateEmptyProfileFolders(string targetRoot)
        {
            // Creates nine folders, profile_2 through profile_10.
            for (var i = 2; i <= 10; i++)
            {
                Directory.CreateDirectory(Path.Combine(targetRoot, "settings", "profile_" + i));
            }
        }
    }
}
