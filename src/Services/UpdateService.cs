/*
 * Self-update for the launcher from GitHub releases. CheckAsync asks the releases API for the
 * latest release, compares its tag with the configured current version, and picks a ZIP asset.
 * DownloadAndPrepareInstallAsync then streams that ZIP into a fresh temp folder with progress
 * reports, extracts it, stamps the new version into the payload's LauncherConfig.json, and starts
 * a PowerShell script that waits for this process to exit, copies the payload over the app folder
 * and restarts CalreRia.exe. The method only starts that script, and the caller must shut the
 * application down afterwards so the wait can end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace CalreRia.Services
{
    /// <summary>
    /// Result of CheckAsync; DownloadUrl and AssetName are set only when Available is true.
    /// </summary>
    public class UpdateInfo
    {
        public bool Available { get; set; }
        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string AssetName { get; set; }
    }

    /// <summary>
    /// Progress snapshot; Percent runs 0–100, and during the download TotalBytes is 0 and
    /// IsIndeterminate is true when the server sent no length.
    /// </summary>
    public class UpdateProgressInfo
    {
        public string Status { get; set; }
        public double Percent { get; set; }
        public long BytesReceived { get; set; }
        public long TotalBytes { get; set; }
        public double BytesPerSecond { get; set; }
        public TimeSpan? Eta { get; set; }
        public bool IsIndeterminate { get; set; }
    }

    public class UpdateService
    {
        private readonly LauncherConfig _config;
        /// <summary>
        /// These default headers go on every request, the asset download included, not only the API
        /// call.
        /// </summary>
        private readonly HttpClient _http = new HttpClient();

        public UpdateService(LauncherConfig config)
        {
            _config = config;
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("CalreRia/1.0");
            _http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        }

        public async Task<UpdateInfo> CheckAsync()
        {
            var update = _config?.update;
            // Missing config, disabled updates or an empty owner or name report no update without
            // any network call.
            if (update == null || !update.enabled || string.IsNullOrWhiteSpace(update.repositoryOwner) || string.IsNullOrWhiteSpace(update.repositoryName))
                return new UpdateInfo { Available = false };

            // With owner "acme" and name "launcher" this is
            // {apiUrl}/repos/acme/launcher/releases/latest.
            string url = $"{update.apiUrl}/repos/{update.repositoryOwner}/{update.repositoryName}/releases/latest";
            using var res = await _http.GetAsync(url);
            // A non-2xx reply is reported as no update; network exceptions and a reply without
            // tag_name still throw to the caller.
            if (!res.IsSuccessStatusCode)
                return new UpdateInfo { Available = false };

            string json = await res.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            // A leading v is stripped, so tag "v1.4.2" becomes "1.4.2"; a missing tag_name makes
            // GetProperty throw KeyNotFoundException.
            string latest = (doc.RootElement.GetProperty("tag_name").GetString() ?? "").Trim().TrimStart('v', 'V');
            string current = string.IsNullOrWhiteSpace(update.currentVersion) ? "0.0.0" : update.currentVersion.Trim().TrimStart('v', 'V');

            if (!IsNewer(latest, current))
                return new UpdateInfo { Available = false, LatestVersion = latest };

            string wantedAsset = string.IsNullOrWhiteSpace(update.assetName) ? "CalreRia.zip" : update.assetName;
            string downloadUrl = null;
            string assetName = null;

            // A case-insensitive exact name match wins and stops the loop; until one appears, the
            // first .zip asset is held as a fallback. With the default name, [a.zip, CalreRia.zip]
            // selects CalreRia.zip, while [a.zip, b.zip] selects a.zip.
            if (doc.RootElement.TryGetProperty("assets", out var assets))
            {
                foreach (var asset in assets.EnumerateArray())
                {
                    string name = asset.GetProperty("name").GetString() ?? "";
                    if (string.Equals(name, wantedAsset, StringComparison.OrdinalIgnoreCase) ||
                        (downloadUrl == null && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
                    {
                        downloadUrl = asset.GetProperty("browser_download_url").GetString();
                        assetName = name;
                        if (string.Equals(name, wantedAsset, StringComparison.OrdinalIgnoreCase)) break;
                    }
                }
            }

            // A newer release without any .zip asset is reported as unavailable, with the version
            // still filled in.
            if (string.IsNullOrWhiteSpace(downloadUrl))
                return new UpdateInfo { Available = false, LatestVersion = latest };

            return new UpdateInfo
            {
                Available = true,
                LatestVersion = latest,
                DownloadUrl = downloadUrl,
                AssetName = assetName
            };
        }

        /// <summary>
        /// Expects info from CheckAsync with Available true. Each call uses a new GUID-named temp
        /// folder, so repeated attempts do not share files.
        /// </summary>
        public async Task DownloadAndPrepareInstallAsync(UpdateInfo info, IProgress<UpdateProgressInfo> progress = null)
        {
            string tempRoot = Path.Combine(Path.GetTempPath(), "CalreRiaUpdate_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            string zip = Path.Combine(tempRoot, string.IsNullOrWhiteSpace(info.AssetName) ? "CalreRia.zip" : info.AssetName);
            string extract = Path.Combine(tempRoot, "extract");
            Directory.CreateDirectory(extract);

            progress?.Report(new UpdateProgressInfo { Status = "Downloading update...", IsIndeterminate = false });

            // Starting at MinValue makes the first chunk always produce a report.
            DateTime lastUi = DateTime.MinValue;
            long received = 0;
            long lastBytes = 0;
            DateTime lastSpeed = DateTime.Now;
            double speed = 0;

            using (var res = await _http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                // Without Content-Length, total is 0: percent stays 0, no ETA is computed and
                // reports are marked indeterminate.
                long total = res.Content.Headers.ContentLength ?? 0;
                using (var input = await res.Content.ReadAsStreamAsync())
                using (var output = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None, 4 * 1024 * 1024, true))
                {
                    // 4 MiB, matching the FileStream buffer size; each read may return fewer bytes
                    // than that.
                    byte[] buffer = new byte[4 * 1024 * 1024];
                    while (true)
                    {
                        int read = await input.ReadAsync(buffer, 0, buffer.Length);
                        if (read <= 0) break;
                        await output.WriteAsync(buffer, 0, read);
                        received += read;

                        var now = DateTime.Now;
                        double elapsed = (now - lastSpeed).TotalSeconds;
                        // Speed is recomputed at most once a second from the bytes since the
                        // previous sample; 6 MB received 1.5 s after a 3 MB sample gives 2 MB/s.
                        if (elapsed >= 1)
                        {
                            speed = (received - lastBytes) / elapsed;
                            lastBytes = received;
                            lastSpeed = now;
                        }

                        // Reports are limited to one per 250 ms, plus a forced one when received
                        // reaches total so 100% is shown.
                        if ((now - lastUi).TotalMilliseconds >= 250 || received == total)
                        {
                            double percent = total > 0 ? received * 100.0 / total : 0;
                            TimeSpan? eta = null;
                            // An ETA appears only once a speed sample exceeds 1 B/s; 40 MB left at
                            // 2 MB/s gives 20 s.
                            if (total > 0 && speed > 1) eta = TimeSpan.FromSeconds((total - received) / speed);
                            progress?.Report(new UpdateProgressInfo
                            {
                                Status = "Downloading update...",
                                Percent = percent,
                                BytesReceived = received,
                                TotalBytes = total,
                                BytesPerSecond = speed,
                                Eta = eta,
                                IsIndeterminate = total <= 0
                            });
                            lastUi = now;
                        }
                    }
                }
            }

            progress?.Report(new UpdateProgressInfo { Status = "Installing update...", Percent = 100, IsIndeterminate = true });
            // The true argument overwrites existing files in the extract folder.
            ZipFile.ExtractToDirectory(zip, extract, true);

            // The payload is the folder holding CalreRia.exe, so a ZIP with a top-level wrapper
            // folder still copies the right contents.
            string payload = FindPayloadFolder(extract);
            PatchLauncherConfigVersion(payload, info.LatestVersion);

            string appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // This process id goes into the script so it waits for this launcher to exit before
            // overwriting its files.
            int pid = Process.GetCurrentProcess().Id;

            string log = Path.Combine(tempRoot, "update.log");
            // The script sits outside tempRoot; it removes tempRoot first and then its own file
            // through $PSCommandPath.
            string script = Path.Combine(Path.GetTempPath(), "CalreRiaUpdate_" + Guid.NewGuid().ToString("N") + ".ps1");
            // Paths are injected as single-quoted PowerShell literals. The script waits up to 60 s
            // for this process, copies the payload recursively over the app folder, starts the new
            // CalreRia.exe if present, then deletes the temp files; any error is appended to the
            // log and shown in a message box. Line endings become LF, and the file is written as
            // UTF-8 with a BOM, which Windows PowerShell needs to read non-ASCII paths correctly.
            File.WriteAllText(script, $@"$ErrorActionPreference = 'Stop'
$pidToWait = {pid}
$appDir = {PowerShellString(appDir)}
$payload = {PowerShellString(payload)}
$tempRoot = {PowerShellString(tempRoot)}
$log = {PowerShellString(log)}

try {{
    'Waiting for launcher to close...' | Out-File -FilePath $log -Encoding UTF8
    try {{ Wait-Process -Id $pidToWait -Timeout 60 }} catch {{ Start-Sleep -Seconds 2 }}
    Start-Sleep -Milliseconds 800

    'Copying update...' | Out-File -FilePath $log -Append -Encoding UTF8
    if (-not (Test-Path $appDir)) {{ New-Item -ItemType Directory -Path $appDir -Force | Out-Null }}
    Copy-Item -Path (Join-Path $payload '*') -Destination $appDir -Recurse -Force

    $newExe = Join-Path $appDir 'CalreRia.exe'
    if (Test-Path $newExe) {{
        'Starting updated launcher...' | Out-File -FilePath $log -Append -Encoding UTF8
        Start-Process -FilePath $newExe -WorkingDirectory $appDir
    }}

    Start-Sleep -Seconds 2
    Remove-Item -Path $tempRoot -Recurse -Force -ErrorAction SilentlyContinue
    Remove-Item -Path $PSCommandPath -Force -ErrorAction SilentlyContinue
}} catch {{
    $_ | Out-File -FilePath $log -Append -Encoding UTF8
    Add-Type -AssemblyName System.Windows.Forms
    [System.Windows.Forms.MessageBox]::Show('Launcher update failed. Please start the launcher as administrator or reinstall using the latest setup. Log: ' + $log, 'CalreRia Update') | Out-Null
}}
".Replace("\r\n", "\n"), new System.Text.UTF8Encoding(true));

            // If a test write to the app folder fails, the script is launched with the runas verb,
            // which prompts for elevation and requires UseShellExecute to be true.
            bool needsElevation = !IsDirectoryWritable(appDir);
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\"",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            if (needsElevation) psi.Verb = "runas";
            // Returns as soon as the script starts; the copy happens only after this process
            // exits.
            Process.Start(psi);
            progress?.Report(new UpdateProgressInfo { Status = "Restarting launcher...", Percent = 100, IsIndeterminate = true });
        }

        /// <summary>
        /// Writes and deletes a marker file; any failure, including creating the folder, counts as
        /// not writable.
        /// </summary>
        private bool IsDirectoryWritable(string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                string test = Path.Combine(directory, ".ixrerel_write_test");
                File.WriteAllText(test, "ok");
                File.Delete(test);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Searches recursively for CalreRia.exe, then CalreRia.dll, and returns the folder of the
        /// first match in enumeration order.
        /// </summary>
        private string FindPayloadFolder(string extract)
        {
            string exe = Directory.EnumerateFiles(extract, "CalreRia.exe", SearchOption.AllDirectories).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(exe)) return Path.GetDirectoryName(exe) ?? extract;

            string dll = Directory.EnumerateFiles(extract, "CalreRia.dll", SearchOption.AllDirectories).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(dll)) return Path.GetDirectoryName(dll) ?? extract;

            throw new InvalidOperationException("Update ZIP does not contain CalreRia.exe. Please upload the built Release output, not only the source files.");
        }

        /// <summary>
        /// Any missing file, non-object root, or parse or write error leaves the payload config
        /// untouched, and the update carries on.
        /// </summary>
        private void PatchLauncherConfigVersion(string payload, string latestVersion)
        {
            if (string.IsNullOrWhiteSpace(latestVersion)) return;
            string config = Path.Combine(payload, "LauncherConfig.json");
            if (!File.Exists(config)) return;

            try
            {
                var node = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(config)) as System.Text.Json.Nodes.JsonObject;
                if (node == null) return;
                var update = node["update"] as System.Text.Json.Nodes.JsonObject;
                if (update == null)
                {
                    update = new System.Text.Json.Nodes.JsonObject();
                    node["update"] = update;
                }
                // An absent "update" object is created so the version is always written; "v2.0" is
                // stored as "2.0".
                update["currentVersion"] = latestVersion.Trim().TrimStart('v', 'V');
                File.WriteAllText(config, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        /// <summary>
        /// An unparsable latest tag never counts as newer, while an unparsable current version
        /// always loses to a valid latest one.
        /// </summary>
        private bool IsNewer(string latest, string current)
        {
            if (!Version.TryParse(NormalizeVersion(latest), out Version lv)) return false;
            if (!Version.TryParse(NormalizeVersion(current), out Version cv)) return true;
            return lv > cv;
        }

        /// <summary>
        /// Drops pre-release and build suffixes and pads to three parts: "1.2-beta" becomes "1.2.0"
        /// and "3" becomes "3.0.0"; three or four parts pass through unchanged.
        /// </summary>
        private string NormalizeVersion(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return "0.0.0";
            var normalized = v.Split('-', '+')[0].Trim().TrimStart('v', 'V');
            var parts = normalized.Split('.');
            if (parts.Length == 1) return normalized + ".0.0";
            if (parts.Length == 2) return normalized + ".0";
            return normalized;
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any embedded quote, so a folder named it's
        /// becomes 'it''s'; null becomes ''.
        /// </summary>
        private string PowerShellString(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
    }
}
