/*
 * Holds the launcher settings and stores them as indented JSON in a fixed-name file inside a given
 * folder. Load never throws; a missing, unreadable or invalid file gives a fresh default object.
 */
using System.IO;
using Newtonsoft.Json;

namespace Launcher
{
    public class ObrorioConfig
    {
        // Ta sama nazwa co ConfigFileName w InstallWindow
        public const string ConfigFileName = "Zandera.conf";

        public string DirFileChose { get; set; }
        public bool QuickLaunch { get; set; }
        public int VolumeSettings { get; set; }
        public bool LicenseAgreement { get; set; }

        public static ObrorioConfig Load(string dir)
        {
            try
            {
                var json = File.ReadAllText(Path.Combine(dir, ConfigFileName));
                // JSON that reads as null deserializes to null, which is why a new object is used
                // here.
                return JsonConvert.DeserializeObject<ObrorioConfig>(json) ?? new ObrorioConfig();
            }
            catch { return new ObrorioConfig(); }
        }

        public void Save(string dir)
        {
            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(Path.Combine(dir, ConfigFileName), json);
        }
    }
}
