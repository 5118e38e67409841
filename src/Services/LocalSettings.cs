/*
 * Persists the launcher's per-user state, including the login token, account names, game path and
 * the progress of a download, as indented JSON in settings.json. Load checks four locations in
 * order (LocalAppData\CalreRia, LocalAppData\Ixrerel\Launcher, roaming AppData\CalreRia, UserData
 * beside the executable), takes the first file that parses, and re-saves it at once so its
 * contents are written to the primary and installer locations. Save writes the primary and
 * installer copies, falls back to the UserData copy only when the primary write fails, and throws
 * only when neither primary nor UserData could be written. String properties are non-null after
 * Load or Save.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CalreRia.Services
{
    public class LocalSettings
    {
        /// <summary>
        /// Defaults are empty strings; a JSON null overwrites the initializer on read, which is why
        /// Normalize runs after deserialization and before every write.
        /// </summary>
        public string Email { get; set; } = "";
        public string Token { get; set; } = "";
        public string Username { get; set; } = "";
        public string GamePath { get; set; } = "";
        public bool StaySignedIn { get; set; } = false;

        /// <summary>
        /// The download fields are only stored and reloaded here; nothing in this class acts on
        /// them.
        /// </summary>
        public string DownloadUrl { get; set; } = "";
        public string DownloadFileName { get; set; } = "";
        public string DownloadUsername { get; set; } = "";
        public string DownloadPassword { get; set; } = "";
        public string DownloadClientType { get; set; } = "";
        public string DownloadLanguage { get; set; } = "";
        public string DownloadStatus { get; set; } = "";
        public bool DownloadActive { get; set; } = false;
        public bool DownloadPaused { get; set; } = false;
        public int DownloadProgress { get; set; } = 0;
        public long DownloadReceivedBytes { get; set; } = 0;
        public long DownloadTotalBytes { get; set; } = 0;

        /// <summary>
        /// Used for both reading and writing: indented output and case-insensitive property
        /// matching on read.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        // This keeps login remembered even when the EXE is moved between folders.
        public static string Folder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CalreRia"
                );
            }
        }

        public static string FilePath
        {
            get
            {
                return Path.Combine(Folder, "settings.json");
            }
        }

        /// <summary>
        /// Second location, written on every Save whether or not the primary write succeeded.
        /// </summary>
        public static string InstallerFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Ixrerel",
                    "Launcher"
                );
            }
        }

        public static string InstallerFilePath
        {
            get
            {
                return Path.Combine(InstallerFolder, "settings.json");
            }
        }

        // Backup locations for older builds and fallback compatibility.
        private static string OldFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CalreRia"
                );
            }
        }

        private static string OldFilePath
        {
            get
            {
                return Path.Combine(OldFolder, "settings.json");
            }
        }

        /// <summary>
        /// Beside the executable; read as the last fallback and written only when the LocalAppData
        /// file cannot be written.
        /// </summary>
        private static string PortableFolder
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserData");
            }
        }

        private static string PortableFilePath
        {
            get
            {
                return Path.Combine(PortableFolder, "settings.json");
            }
        }

        /// <summary>
        /// The first file that parses wins even if a later location holds a newer one. A missing
        /// file is skipped, and a parse error or an exception from the re-save is swallowed, so the
        /// next location is tried. If none load, a default instance is saved and returned, and that
        /// save can throw when nothing is writable.
        /// </summary>
        public static LocalSettings Load()
        {
            EnsureStorageFolders();

            foreach (string path in new string[] { FilePath, InstallerFilePath, OldFilePath, PortableFilePath })
            {
                try
                {
                    if (!File.Exists(path))
                        continue;

                    // A file holding the JSON literal null yields a default instance instead of
                    // null.
                    LocalSettings settings = JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(path), JsonOptions) ?? new LocalSettings();
                    settings.Normalize();
                    settings.Save();
                    return settings;
                }
                catch
                {
                }
            }

            LocalSettings fresh = new LocalSettings();
            fresh.Save();
            return fresh;
        }

        /// <summary>
        /// Ensures a settings file exists after the call; Load already saves once, so this writes
        /// twice.
        /// </summary>
        public static void EnsureCreated()
        {
            Load().Save();
        }

        /// <summary>
        /// A primary write failure is remembered for the final exception; the installer copy is
        /// best-effort and its error is ignored.
        /// </summary>
        public void Save()
        {
            Normalize();
            EnsureStorageFolders();

            string json = JsonSerializer.Serialize(this, JsonOptions);

            Exception saveException = null;
            bool saved = false;

            try
            {
                File.WriteAllText(FilePath, json);
                saved = true;
            }
            catch (Exception ex)
            {
                saveException = ex;
            }

            try
            {
                File.WriteAllText(InstallerFilePath, json);
            }
            catch
            {
            }

            // UserData is written only when the primary write failed, so normally it keeps
            // whatever it held before.
            if (!saved)
            {
                try
                {
                    File.WriteAllText(PortableFilePath, json);
                    saved = true;
                }
                catch (Exception ex)
                {
                    saveException = ex;
                }
            }

            if (!saved)
            {
                // The inner exception is the last failure, which is the UserData one when both
                // writes failed.
                throw new IOException("CalreRia could not save settings.json.", saveException);
            }
        }

        /// <summary>
        /// True if any of the four locations has a settings.json, whether or not it parses.
        /// </summary>
        public static bool ExistsAnywhere()
        {
            return File.Exists(FilePath)
                || File.Exists(InstallerFilePath)
                || File.Exists(OldFilePath)
                || File.Exists(PortableFilePath);
        }

        /// <summary>
        /// A folder that cannot be created, such as UserData in a program folder the user cannot
        /// write to, is skipped; the write to it then fails on its own and the next one is tried.
        /// </summary>
        private static void EnsureStorageFolders()
        {
            try { Directory.CreateDirectory(Folder); } catch { }
            try { Directory.CreateDirectory(InstallerFolder); } catch { }
            try { Directory.CreateDirectory(PortableFolder); } catch { }
        }

        /// <summary>
        /// Only the string properties can hold null here, so only they are reset to empty.
        /// </summary>
        private void Normalize()
        {
            if (Email == null) Email = "";
            if (Token == null) Token = "";
            if (Username == null) Username = "";
            if (GamePath == null) GamePath = "";

            if (DownloadUrl == null) DownloadUrl = "";
            if (DownloadFileName == null) DownloadFileName = "";
            if (DownloadUsername == null) DownloadUsername = "";
            if (DownloadPassword == null) DownloadPassword = "";
            if (DownloadClientType == null) DownloadClientType = "";
            if (DownloadLanguage == null) DownloadLanguage = "";
            if (DownloadStatus == null) DownloadStatus = "";
        }
    }
}
