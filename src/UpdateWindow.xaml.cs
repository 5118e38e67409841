/*
 * Dialog that offers a launcher update and runs it. Clicking Update disables all three buttons and
 * calls DownloadAndPrepareInstallAsync with a Progress<T> that sends reports to UpdateProgress on
 * the UI thread, then shuts the application down so the update script can replace the files. A
 * failure re-enables the buttons and shows the error so the user can try again.
 */
using System;
using System.Windows;
using System.Windows.Input;
using CalreRia.Services;

namespace CalreRia
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateService _service;
        private readonly UpdateInfo _info;
        /// <summary>
        /// Blocks a second click while an update runs, and makes Later refuse to close the window
        /// while set.
        /// </summary>
        private bool _started = false;

        public UpdateWindow(UpdateService service, UpdateInfo info, string currentVersion)
        {
            InitializeComponent();
            _service = service;
            _info = info;

            VersionText.Text = "Installed: v" + currentVersion + "  →  Latest: v" + info.LatestVersion;
        }

        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            if (_started) return;
            _started = true;

            LaterButton.IsEnabled = false;
            CloseButton.IsEnabled = false;
            UpdateButton.IsEnabled = false;
            UpdateButton.Content = "Updating...";

            try
            {
                // Progress<T> captures the UI synchronization context here, so UpdateProgress runs
                // on the UI thread.
                var progress = new Progress<UpdateProgressInfo>(UpdateProgress);
                await _service.DownloadAndPrepareInstallAsync(_info, progress);

                StatusText.Text = "Launcher is restarting...";
                PercentText.Text = "100%";
                ProgressFill.Width = ActualProgressWidth();

                // A short pause keeps the final message visible before Shutdown ends this process,
                // the exit the update script is waiting for.
                await System.Threading.Tasks.Task.Delay(900);
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                _started = false;
                LaterButton.IsEnabled = true;
                CloseButton.IsEnabled = true;
                UpdateButton.IsEnabled = true;
                UpdateButton.Content = "Try Again";
                StatusText.Text = "Update failed: " + ex.Message;
            }
        }

        private void UpdateProgress(UpdateProgressInfo p)
        {
            StatusText.Text = p.Status ?? "Updating...";
            // Clamped to 0–100; an indeterminate report with no percent shows "..." instead of a
            // number.
            double pct = Math.Max(0, Math.Min(100, p.Percent));
            PercentText.Text = p.IsIndeterminate && pct <= 0 ? "..." : pct.ToString("0.0") + "%";
            // The fill scales with the track width: a 452-wide window gives a 400 track, so 25% is
            // 100 wide.
            ProgressFill.Width = ActualProgressWidth() * pct / 100.0;

            if (p.BytesReceived > 0 && p.TotalBytes > 0)
                SpeedText.Text = FormatBytes(p.BytesReceived) + " / " + FormatBytes(p.TotalBytes);
            else
                SpeedText.Text = "";

            if (p.BytesPerSecond > 1)
            {
                string eta = p.Eta.HasValue ? " • " + FormatTime(p.Eta.Value) + " left" : "";
                EtaText.Text = FormatBytes((long)p.BytesPerSecond) + "/s" + eta;
            }
            else
            {
                EtaText.Text = "";
            }
        }

        private double ActualProgressWidth()
        {
            // The track is the window's Width minus 52, and never negative.
            return Math.Max(0, this.Width - 52);
        }

        /// <summary>
        /// Divides by 1024 until below 1024 or at TB; 1,572,864 bytes gives "1.5 MB", and plain
        /// bytes show no decimal.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            double value = bytes;
            string[] units = new string[] { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            while (value >= 1024 && i < units.Length - 1)
            {
                value /= 1024.0;
                i++;
            }
            return value.ToString(i == 0 ? "0" : "0.0") + " " + units[i];
        }

        /// <summary>
        /// 3725 s gives "1h 2m", 75 s gives "1m 15s" and 9 s gives "9s".
        /// </summary>
        private string FormatTime(TimeSpan time)
        {
            if (time.TotalHours >= 1) return time.ToString("h\\h\\ m\\m");
            if (time.TotalMinutes >= 1) return time.ToString("m\\m\\ s\\s");
            return time.ToString("s\\s");
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            if (_started) return;
            DialogResult = false;
            Close();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press starts dragging the window.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
