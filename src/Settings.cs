/*
 * Keeps window placement, volume, device, sample rate and panel states as XML in one file in the
 * program's base directory. ReadSettingsFromFile returns a new default object when no file exists;
 * otherwise it deserializes the file and marks the result restored. WriteSettingsToFile replaces
 * the whole file with the current values.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace JalriVex
{
    /// <summary>
    /// Window and sound settings kept between runs, as XML beside the program.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// AppContext.BaseDirectory ties the file to the program's folder rather than the current
        /// working directory.
        /// </summary>
        public static string FilePath { get; } = Path.Combine(AppContext.BaseDirectory, "Settings.xml");

        public double WindowTop { get; set; }
        public double WindowLeft { get; set; }
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public bool AlwaysOnTop { get; set; }
        public float Volume { get; set; }
        public int DeviceIndex { get; set; }
        public string DeviceName { get; set; } = "";
        public int SampleRate { get; set; }
        public bool SettingsExpanderExpanded { get; set; }
        public bool PreviewExpanderExpanded { get; set; }
        public bool EditExpanderExpanded { get; set; }
        public bool IOExpanderExpanded { get; set; }

        /// <summary>
        /// True only when read from the file, so the defaults never overwrite the window. It is not
        /// written.
        /// </summary>
        [XmlIgnore]
        public bool IsRestored { get; set; }

        public static Settings ReadSettingsFromFile()
        {
            if (!File.Exists(FilePath))
            {
                // The defaults here are zeros and false, so callers check IsRestored before using
                // the window size.
                return new Settings();
            }
            using (var stream = File.OpenRead(FilePath))
            {
                // XmlSerializer throws InvalidOperationException on malformed XML, and that
                // exception reaches the caller.
                var settings = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream)!;
                settings.IsRestored = true;
                return settings;
            }
        }

        public static void WriteSettingsToFile(Settings settings)
        {
            // File.Create truncates an existing file, so a shorter document leaves none of the old
            // text behind.
            using (var stream = File.Create(FilePath))
            {
                new XmlSerializer(typeof(Settings)).Serialize(stream, settings);
            }
        }
    }
}
