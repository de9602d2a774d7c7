/*
 * Round-trips settings through the file and checks the no-file case.
 */
using System.IO;
using JalriVex;
using Xunit;

namespace JalriVex.Tests
{
    /// <summary>
    /// Both tests use the one settings file beside the program, so they stay in one class.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void WrittenSettingsAreReadBack()
        {
            // Every property differs from its default, so a property lost in serialization shows
            // up as a mismatch.
            var written = new Settings
            {
                WindowTop = 10.5,
                WindowLeft = 20.25,
                WindowWidth = 700,
                WindowHeight = 800,
                AlwaysOnTop = true,
                Volume = 0.75f,
                DeviceIndex = 2,
                DeviceName = "スピーカー",
                SampleRate = 22050,
                SettingsExpanderExpanded = true,
                PreviewExpanderExpanded = true,
                EditExpanderExpanded = true,
                IOExpanderExpanded = true
            };

            Settings.WriteSettingsToFile(written);
            var read = Settings.ReadSettingsFromFile();

            Assert.True(read.IsRestored);
            // The written object never had IsRestored set, so it is cleared before the strict
            // comparison of all public properties.
            read.IsRestored = false;
            Assert.Equivalent(written, read, strict: true);
        }

        [Fact]
        public void WithoutAFileNothingIsRestored()
        {
            // File.Delete does not throw when the file is already absent.
            File.Delete(Settings.FilePath);

            Assert.False(Settings.ReadSettingsFromFile().IsRestored);
        }
    }
}
