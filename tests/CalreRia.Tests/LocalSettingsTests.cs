/*
 * Checks that LocalSettings round-trips a remembered login, copies a file found only in the old
 * roaming folder to its first path, and still saves and loads when the folder beside the
 * executable cannot be made. Environment variables and AppContext data are process-wide, so the
 * assembly turns off test parallelization, and every test puts back what it changed.
 */
using System;
using System.IO;
using CalreRia.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalreRia.Tests
{
    // Local app data is XDG_DATA_HOME on Linux and roaming app data XDG_CONFIG_HOME; each test
    // points both at empty folders of its own.
    public class LocalSettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets its own
        /// temporary root.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("calreria-settings").FullName;
        /// <summary>
        /// The previous values, null when unset, are kept for Dispose; setting a variable to null
        /// removes it again.
        /// </summary>
        private readonly string _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public LocalSettingsTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "local")).FullName);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_root, "roaming")).FullName);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            // Recursive, since the tests leave settings files and folders under the root.
            Directory.Delete(_root, true);
        }

        [Fact]
        public void RememberedLoginIsSavedAndLoadedAgain()
        {
            var settings = LocalSettings.Load();
            settings.Username = "player";
            settings.Email = "player@example.test";
            settings.StaySignedIn = true;
            settings.Token = "token-1";
            settings.Save();

            var loaded = LocalSettings.Load();

            // The first path lies under local app data, here XDG_DATA_HOME, giving
            // root/local/CalreRia/settings.json.
            Assert.Equal(Path.Combine(_root, "local", "CalreRia", "settings.json"), LocalSettings.FilePath);
            Assert.Equal(("player", "player@example.test", true, "token-1"), (loaded.Username, loaded.Email, loaded.StaySignedIn, loaded.Token));
        }

        [Fact]
        public void FileFoundOnlyInTheOldRoamingFolderIsLoadedAndCopiedToTheFirstPath()
        {
            string old = Directory.CreateDirectory(Path.Combine(_root, "roaming", "CalreRia")).FullName;
            // A null Token in the file loads as an empty string, as the assertion below requires.
            File.WriteAllText(Path.Combine(old, "settings.json"), "{\"Username\":\"veteran\",\"Token\":null}");

            var loaded = LocalSettings.Load();

            Assert.Equal("veteran", loaded.Username);
            Assert.Equal("", loaded.Token);
            // The loaded file is also written to the first path, so the next load finds it there.
            Assert.Contains("\"veteran\"", File.ReadAllText(LocalSettings.FilePath));
        }

        [Fact]
        public void SettingsAreSavedAndLoadedWhenTheFolderBesideTheExeCannotBeCreated()
        {
            // A file named UserData in the program folder keeps the portable folder from being
            // created, as a program folder that the user cannot write to does.
            string app = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
            File.WriteAllText(Path.Combine(app, "UserData"), "");
            // The old value is restored in finally so later tests see the real program folder
            // again.
            object oldBase = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
            // AppContext.BaseDirectory reads this entry, so LocalSettings now sees the temporary
            // app folder, with the trailing separator that property normally has.
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", app + Path.DirectorySeparatorChar);
            try
            {
                var settings = LocalSettings.Load();
                settings.Username = "player";
                settings.Save();

                Assert.Equal("player", LocalSettings.Load().Username);
            }
            finally
            {
                AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", oldBase);
            }
        }
    }
}
