/*
 * Runs the launcher's main window: it fills the form from saved local settings, restores a
 * remembered session on load, and then fills news and the online count, each in its own try so one
 * failure leaves the other shown. Login and register both end in SignInAsync, which saves the
 * settings and then calls ShowSignedInAsync to show the name and fetch the Battle Pay balance with
 * the token. _settings is shared by every handler, and sign-in writes and saves it before the
 * balance call.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CalreRia.Services;

namespace CalreRia
{
    public partial class MainWindow : Window
    {
        private readonly ApiService _api;
        private readonly LocalSettings _settings;

        public MainWindow(LauncherConfig config)
        {
            InitializeComponent();
            _api = new ApiService(config);
            _settings = LocalSettings.Load();

            UsernameBox.Text = _settings.Username;
            EmailBox.Text = _settings.Email;
            StaySignedInBox.IsChecked = _settings.StaySignedIn;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A token is stored only when stay-signed-in was checked at the last sign-in, so
            // together these tests restore the session without asking for a password.
            if (_settings.StaySignedIn && _settings.Token != "")
                await ShowSignedInAsync(_settings.Username, _settings.Token);

            try
            {
                NewsList.ItemsSource = (await _api.GetNewsAsync()).posts;
            }
            catch
            {
                NewsStatusText.Text = "News is unavailable.";
            }

            try
            {
                var online = await _api.GetOnlineAsync();
                OnlineText.Text = "Players online: " + online.online_count + " (Alliance " + online.alliance + ", Horde " + online.horde + ")";
            }
            catch
            {
                OnlineText.Text = "Players online is unavailable.";
            }
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "";
            try
            {
                var res = await _api.LoginAsync(UsernameBox.Text, PasswordBox.Password);
                // Success also needs a non-blank token; otherwise the portal's message is shown,
                // or its error when the message is blank.
                if (res.success && !string.IsNullOrWhiteSpace(res.token))
                    await SignInAsync(UsernameBox.Text, res.token);
                else
                    StatusText.Text = FailureText(res.message, res.error);
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
            }
        }

        private async void Register_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "";
            try
            {
                var res = await _api.RegisterAsync(EmailBox.Text, PasswordBox.Password);
                if (res.success && !string.IsNullOrWhiteSpace(res.token))
                {
                    _settings.Email = EmailBox.Text;
                    // The shown name is the account's username from the reply when there is one,
                    // else the email as typed.
                    await SignInAsync(res.account?.username ?? EmailBox.Text, res.token);
                }
                else
                {
                    StatusText.Text = FailureText(res.message, res.error);
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
            }
        }

        private async Task SignInAsync(string username, string token)
        {
            bool stay = StaySignedInBox.IsChecked == true;
            _settings.Username = username;
            _settings.StaySignedIn = stay;
            // Without stay-signed-in the saved token is emptied, so the next start shows a
            // signed-out form, while this session still uses the token held in memory.
            _settings.Token = stay ? token : "";
            _settings.Save();

            await ShowSignedInAsync(username, token);
        }

        private async Task ShowSignedInAsync(string username, string token)
        {
            UsernameBox.Text = username;
            AccountText.Text = "Signed in as " + username;
            var balance = await _api.GetBalanceAsync(token);
            // A reply without success, such as a 401 for an unknown token, shows the unavailable
            // text instead of a number.
            BalanceText.Text = balance.success ? "Battle Pay: " + balance.battle_pay : "Battle Pay balance is unavailable.";
        }

        private static string FailureText(string message, string error)
        {
            // Example: message "" and error "Unauthenticated." gives "Unauthenticated."; when both
            // are blank the error is returned as it is.
            return !string.IsNullOrWhiteSpace(message) ? message : error;
        }
    }
}
