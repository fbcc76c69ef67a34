using System.Text;

namespace LanraRio.Tests;

public sealed class ProfileTests
{
    [Fact]
    public void VisualProfileRoundTripsAndInvalidOneIsRefused()
    {
        var path = Path.GetTempFileName();
        try
        {
            var source = new Settings(path) { Accent = "#00FF88", Opacity = .8, ExpandedW = 700, Layout = "Stack", WidgetOrder = ["Notes", "Media", "Stats"] };
            AppearanceProfile.From(source).Write(path);
            var target = new Settings(path);
            AppearanceProfile.Read(path).Apply(target);
            Assert.Equal(("#00FF88", .8, 700d, "Stack"), (target.Accent, target.Opacity, target.ExpandedW, target.Layout));
            Assert.Equal(source.WidgetOrder, target.WidgetOrder);

            // Raising ExpandedW to 5000 puts it out of range, and Read must then throw instead of
            // loading or repairing the profile.
            File.WriteAllText(path, File.ReadAllText(path).Replace("700", "5000"));
            Assert.Throws<InvalidDataException>(() => AppearanceProfile.Read(path));
        }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData("""{"installed":{"client_id":" id.apps ","client_secret":"secret"}}""", null)]
    [InlineData("""{"web":{"client_id":"id","client_secret":"secret"}}""", GoogleOAuthConfiguration.NotDesktopMessage)]
    [InlineData("""{"installed":{"client_id":"id"}}""", GoogleOAuthConfiguration.InvalidMessage)]
    [InlineData("""{"installed":{"client_id":"id","client_secret":" "}}""", GoogleOAuthConfiguration.InvalidMessage)]
    public void OAuthClientFileMustBeAnInstalledClient(string json, string? error)
    {
        // On success the client id is trimmed, so " id.apps " becomes "id.apps". A "web" client, a
        // missing secret or a blank secret each give a null client with its message.
        var (client, message) = GoogleOAuthConfiguration.Parse(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        Assert.Equal(error, message);
        if (error is null) Assert.Equal(("id.apps", "secret"), (client!.ClientId, client.ClientSecret));
        else Assert.Null(client);
    }
}
