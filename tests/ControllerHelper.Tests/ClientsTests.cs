using System.Net;
using System.Net.Http;
using ControllerHelper.Newsfeed;
using ControllerHelper.Settings;
using ControllerHelper.Updates;

namespace ControllerHelper.Tests;

public class ClientsTests
{
    public ClientsTests() => TestSupport.FreshStart();

    sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    static HttpClient Client(HttpStatusCode status, string body = "") => new(new Answer(status, body));

    [Fact]
    public async Task Newsfeed_CachesAGoodHeadline_AndFallsBackToItWhenTheFetchFails()
    {
        File.Delete(NewsfeedClient.CacheFile);
        Assert.Null(await new NewsfeedClient("http://localhost/news", Client(HttpStatusCode.NotFound)).FetchAsync());

        var fresh = await new NewsfeedClient("http://localhost/news",
            Client(HttpStatusCode.OK, "{\"headline\":\"Hello\",\"url\":\"https://news.example/1\"}")).FetchAsync();
        Assert.Equal("Hello", fresh!.Headline);

        var blank = await new NewsfeedClient("http://localhost/news", Client(HttpStatusCode.OK, "{\"headline\":\" \"}")).FetchAsync();
        Assert.Equal("Hello", blank!.Headline);
        var cached = await new NewsfeedClient("http://localhost/news", Client(HttpStatusCode.InternalServerError)).FetchAsync();
        Assert.Equal("https://news.example/1", cached!.Url);
    }

    [Fact]
    public async Task VersionCheck_CachesAManifestWithAVersion_AndFallsBackToIt()
    {
        File.Delete(VersionCheckClient.CacheFile);
        var fresh = await new VersionCheckClient("http://localhost/v",
            Client(HttpStatusCode.OK, "{\"version\":\"1.4.0\",\"releaseNotes\":\"Notes\"}")).FetchAsync();
        Assert.Equal("1.4.0", fresh!.Version);

        var noVersion = await new VersionCheckClient("http://localhost/v", Client(HttpStatusCode.OK, "null")).FetchAsync();
        Assert.Equal("Notes", noVersion!.ReleaseNotes);
        Assert.Equal("1.4.0", (await new VersionCheckClient("http://localhost/v", Client(HttpStatusCode.BadGateway)).FetchAsync())!.Version);
    }

    [Theory]
    [InlineData("1.3.0", "1.2.27", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.2.1", "1.10.0", false)]
    [InlineData("1.0.0", "1.0.0-beta", true)]
    [InlineData("1.0.0-beta", "1.0.0", false)]
    [InlineData("1.0.0-beta", "1.0.0-alpha", true)]
    [InlineData("1..2", "1.0", false)]
    [InlineData(" ", "1.0", false)]
    public void IsNewer_ComparesNumbersThenSuffixes(string remote, string local, bool newer) =>
        Assert.Equal(newer, VersionCheckClient.IsNewer(remote, local));

    [Fact]
    public void SettingsStore_RoundTripsEveryField_AndTreatsAnUnreadableFileAsFirstLaunch()
    {
        var settings = new PortSelectionSettings
        {
            Uf1In = new PortSelection("UF1", 3),
            BridgeIn = [new PortSelection("Bank A", 1)],
            LoggingEnabled = true,
            SelectedDaw = "Other DAW",
        };
        settings.HotkeyBridgeToggle.Key = (uint)Keys.F9;
        SettingsStore.Save(settings);

        var loaded = SettingsStore.TryLoad()!;
        Assert.Equal(new PortSelection("UF1", 3), loaded.Uf1In);
        Assert.Equal("Bank A", loaded.BridgeIn.Single().Name);
        Assert.True(loaded.LoggingEnabled);
        Assert.True(loaded.StartWithWindows);
        Assert.Equal("Other DAW", loaded.SelectedDaw);
        Assert.Equal((uint)Keys.F9, loaded.HotkeyBridgeToggle.Key);
        Assert.Equal(3u, loaded.HotkeyBridgeToggle.Modifiers);

        File.WriteAllText(SettingsStore.SettingsFile, "{ truncated");
        Assert.Null(SettingsStore.TryLoad());
    }
}
