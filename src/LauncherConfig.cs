using System;
using System.IO;
using System.Text.Json;

namespace CalreRia
{
    /// <summary>
    /// The launcher's settings from LauncherConfig.json next to the EXE; the updater patches
    /// update.currentVersion in that file. Defaults apply when the file is missing.
    /// </summary>
    public class LauncherConfig
    {
        public string[] apiHosts { get; set; } = new string[] { "https://game-portal.example", "https://www.game-portal.example" };
        public UpdateConfig update { get; set; } = new UpdateConfig();

        public static LauncherConfig Load()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "LauncherConfig.json");
            if (!File.Exists(path))
                return new LauncherConfig();

            return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path)) ?? new LauncherConfig();
        }
    }

    public class UpdateConfig
    {
        public bool enabled { get; set; } = true;
        public string apiUrl { get; set; } = "https://api.github.com";
        public string repositoryOwner { get; set; } = "";
        public string repositoryName { get; set; } = "";
        public string currentVersion { get; set; } = "1.0.0";
        public string assetName { get; set; } = "CalreRia.zip";
    }
}
