/*
 * xUnit runs InitializeAsync once before a class's tests and DisposeAsync after them, so all tests
 * of a class using the fixture share one portal, with its accounts and tokens. Config points both
 * API hosts and the update API at that portal and names the repository calreria/launcher, which
 * releases/latest answers only when it matches the data file's release.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CalreRia.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CalreRia.Tests
{
    /// <summary>
    /// Starts the portal stand-in on a free loopback port, serving a release folder of the test's
    /// own that holds a CalreRia.dll and a LauncherConfig.json at version 1.0.0.
    /// </summary>
    public class PortalFixture : IAsyncLifetime
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("calreria-portal").FullName;
        public string Url { get; private set; }
        public Portal Portal { get; private set; }
        private WebApplication _app;

        public async Task InitializeAsync()
        {
            string release = Directory.CreateDirectory(Path.Combine(Root, "release")).FullName;
            File.WriteAllText(Path.Combine(release, "CalreRia.dll"), "launcher");
            File.WriteAllText(Path.Combine(release, "LauncherConfig.json"), "{\"update\":{\"currentVersion\":\"1.0.0\"}}");

            // Port 0 lets the system pick a free port, and _app.Urls holds the real address once
            // started; --release sets the folder the download endpoint zips.
            _app = Portal.Build(new[] { "--urls", "http://127.0.0.1:0", "--release", release, "--Logging:LogLevel:Default", "Warning" });
            await _app.StartAsync();
            Url = _app.Urls.First();
            // The same singleton the endpoints receive, so tests can call SetBattlePay on it.
            Portal = _app.Services.GetRequiredService<Portal>();
        }

        public LauncherConfig Config(params string[] hosts)
        {
            // With no hosts given, both API hosts are the portal; tests pass others to check
            // redirects and fallback.
            var config = new LauncherConfig { apiHosts = hosts.Length > 0 ? hosts : new[] { Url, Url } };
            config.update.apiUrl = Url;
            config.update.repositoryOwner = "calreria";
            config.update.repositoryName = "launcher";
            return config;
        }

        public async Task DisposeAsync()
        {
            await _app.DisposeAsync();
            Directory.Delete(Root, true);
        }
    }
}
