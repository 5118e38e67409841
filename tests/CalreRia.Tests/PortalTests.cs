/*
 * Runs ApiService and UpdateService against the portal from PortalFixture over real HTTP on
 * loopback. All tests share one portal, so each one makes fresh accounts with random emails and
 * compares online counts before and after instead of checking fixed numbers. Sign-in, register,
 * online, balance and news tests check the parsed replies. The update tests check the version
 * comparison, and that an install leaves a patched config, the release files and a script in the
 * temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CalreRia.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace CalreRia.Tests
{
    public class PortalTests : IClassFixture<PortalFixture>
    {
        private readonly PortalFixture _portal;
        private readonly ApiService _api;

        public PortalTests(PortalFixture portal)
        {
            _portal = portal;
            _api = new ApiService(portal.Config());
        }

        private static string NewEmail()
        {
            // A new GUID per call keeps accounts apart across tests, since the portal refuses an
            // email it already has.
            return Guid.NewGuid().ToString("N") + "@example.test";
        }

        [Fact]
        public async Task SignInGivesATokenAndAWrongPasswordGivesThePortalsMessage()
        {
            string email = NewEmail();
            // Only creates the account; the result is not needed.
            await _api.RegisterAsync(email, "secret");

            var login = await _api.LoginAsync(email, "secret");
            var wrong = await _api.LoginAsync(email, "wrong");

            Assert.True(login.success);
            Assert.False(string.IsNullOrWhiteSpace(login.token));
            Assert.Equal(email, login.account.username);
            Assert.False(wrong.success);
            Assert.Equal("Invalid username or password.", wrong.message);
        }

        [Fact]
        public async Task SignInPostsAgainToWhereTheHostRedirectsIt()
        {
            string email = NewEmail();
            await _api.RegisterAsync(email, "secret");
            await using var moved = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning" });
            // The portal maps /api/login only for POST, so this passes only if ApiService follows
            // the redirect by posting its fields again at the new address.
            moved.MapPost("/api/login", () => Results.Redirect(_portal.Url + "/api/login"));
            await moved.StartAsync();

            var login = await new ApiService(_portal.Config(moved.Urls.First(), moved.Urls.First())).LoginAsync(email, "secret");

            Assert.True(login.success);
            Assert.Equal(email, login.account.username);
        }

        [Fact]
        public async Task RegisterGivesATokenAndTheSameEmailAgainGivesThePortalsMessage()
        {
            string email = NewEmail();

            var registered = await _api.RegisterAsync(email, "secret");
            var again = await _api.RegisterAsync(email, "other");

            Assert.True(registered.success);
            Assert.False(string.IsNullOrWhiteSpace(registered.token));
            Assert.Equal(email, registered.account.username);
            Assert.False(again.success);
            Assert.Equal("The email has already been taken.", again.message);
        }

        [Fact]
        public async Task PlayersOnlineCountSignedInAccountsBySide()
        {
            var before = await _api.GetOnlineAsync();
            // Registering also signs in, and that counts as online.
            await _api.RegisterAsync(NewEmail(), "secret");
            await _api.RegisterAsync(NewEmail(), "secret");

            var after = await _api.GetOnlineAsync();

            Assert.Equal(before.online_count + 2, after.online_count);
            // Portal ids are consecutive, so two new accounts get one odd and one even id whatever
            // came before: ids 5 and 6 add one to Alliance (odd) and one to Horde (even).
            Assert.Equal(before.alliance + 1, after.alliance);
            Assert.Equal(before.horde + 1, after.horde);
        }

        [Fact]
        public async Task PlayersOnlineFallBackToTheSecondHostAndThrowWhenEveryHostFails()
        {
            // Binding port 0 yields a free port, and stopping the listener leaves nothing on it,
            // so connections to that address are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string closed = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The first host is refused, so the answer must come from the second, the portal.
            var online = await new ApiService(_portal.Config(closed, _portal.Url)).GetOnlineAsync();

            Assert.Equal((await _api.GetOnlineAsync()).online_count, online.online_count);
            // With every host refused the last failure surfaces as HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => new ApiService(_portal.Config(closed, closed)).GetOnlineAsync());
        }

        [Fact]
        public async Task BalanceIsTheBattlePaySetOnThePortal()
        {
            string email = NewEmail();
            var registered = await _api.RegisterAsync(email, "secret");
            // Billing otherwise answers 0, so the balance is set directly on the in-process
            // portal.
            _portal.Portal.SetBattlePay(email, 250);

            var balance = await _api.GetBalanceAsync(registered.token);

            Assert.True(balance.success);
            Assert.Equal(250, balance.battle_pay);
        }

        [Theory]
        [InlineData("")]
        [InlineData("unknown-token")]
        public async Task BalanceWithoutAKnownTokenIsZero(string token)
        {
            // Both tokens get a 401 from the portal, whose body has success false and no
            // battle_pay, so the parsed value stays 0.
            var balance = await _api.GetBalanceAsync(token);

            Assert.False(balance.success);
            Assert.Equal(0, balance.battle_pay);
        }

        [Fact]
        public async Task NewsListsThePostsOfTheDataFile()
        {
            var news = await _api.GetNewsAsync();

            // Relies on the data file holding three posts; the portal orders them newest first by
            // comparing published_at as ordinal strings.
            Assert.Equal(3, news.count);
            Assert.Equal(new[] { "Winter event", "New launcher", "Servers are open" }, news.posts.Select(p => p.title));
            Assert.Equal("Snow falls on every capital city.", news.posts[0].excerpt);
        }

        [Fact]
        public async Task UpdateCheckOffersOnlyANewerTagWhenEnabled()
        {
            var config = _portal.Config();
            var info = await new UpdateService(config).CheckAsync();

            // Expected not available: a leading v on the current version does not count when it is
            // compared with the latest tag.
            config.update.currentVersion = "v1.1.0";
            var same = await new UpdateService(config).CheckAsync();
            config.update.currentVersion = "1.0.0";
            // Disabled updates are not offered even though 1.0.0 is older.
            config.update.enabled = false;
            var disabled = await new UpdateService(config).CheckAsync();

            Assert.True(info.Available);
            Assert.Equal("1.1.0", info.LatestVersion);
            Assert.Equal(_portal.Url + "/download/CalreRia.zip", info.DownloadUrl);
            Assert.False(same.Available);
            Assert.False(disabled.Available);
        }

        [Fact]
        public async Task UpdateInstallDownloadsExtractsPatchesTheVersionAndStartsTheScript()
        {
            var service = new UpdateService(_portal.Config());
            var info = await service.CheckAsync();
            string temp = Directory.CreateDirectory(Path.Combine(_portal.Root, "tmp")).FullName;
            // From the test's build folder up to the repository's stubs folder, placed first on
            // PATH so the programs the install starts are looked up there first.
            string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
            string oldTemp = Environment.GetEnvironmentVariable("TMPDIR"), oldPath = Environment.GetEnvironmentVariable("PATH");
            var reports = new ListProgress();
            try
            {
                // TMPDIR is where .NET finds the temp path on Unix, so the update's files land in
                // the fixture's tmp folder, which the asserts search.
                Environment.SetEnvironmentVariable("TMPDIR", temp);
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + oldPath);
                await service.DownloadAndPrepareInstallAsync(info, reports);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TMPDIR", oldTemp);
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }

            string config = Directory.GetFiles(temp, "LauncherConfig.json", SearchOption.AllDirectories).Single();
            // The extracted copy of the release config, written at 1.0.0 by the fixture, now holds
            // the latest version.
            Assert.Equal("1.1.0", (string)JsonNode.Parse(File.ReadAllText(config))["update"]["currentVersion"]);
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(config), "CalreRia.dll")));
            // Exactly one update script, matched by its name pattern, must exist, and its first
            // three bytes are checked.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(Directory.GetFiles(temp, "CalreRiaUpdate_*.ps1").Single()).Take(3));
            // Download progress must reach 100, and the last report must be the restart step.
            Assert.Contains(reports.Items, r => r.Status == "Downloading update..." && r.Percent == 100);
            Assert.Equal(("Restarting launcher...", 100.0), (reports.Items.Last().Status, reports.Items.Last().Percent));
        }

        /// <summary>
        /// Records reports at once on the calling thread, unlike Progress&lt;T&gt;, which posts
        /// them to a captured context, so Items is complete when the awaited install returns.
        /// </summary>
        private class ListProgress : IProgress<UpdateProgressInfo>
        {
            public List<UpdateProgressInfo> Items { get; } = new List<UpdateProgressInfo>();

            public void Report(UpdateProgressInfo value)
            {
                Items.Add(value);
            }
        }
    }
}
