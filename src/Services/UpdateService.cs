using System;

namespace CalreRia.Services
{
    /// <summary>
    /// Carries the version text the update dialog shows after "v".
    /// </summary>
    public class UpdateInfo
    {
        public bool Available { get; set; }
        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string AssetName { get; set; }
    }

    /// <summary>
    /// Percent is expected in 0..100; Eta is null when no time-left estimate is available.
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
}
