/*
 * Checks fullscreen changes from page actions and from the F11 key, and that Escape is passed back
 * to the page.
 */
namespace BelbeVik.Tests;

public class WindowTests
{
    /// <summary>
    /// Waits for the next FULLSCREEN_CHANGED and returns the state it reports.
    /// </summary>
    private static bool Fullscreen(App app) => app.Reply("FULLSCREEN_CHANGED").GetProperty("isFullscreen").GetBoolean();

    [Fact]
    public void PageTogglesEntersAndExitsFullscreen()
    {
        using var app = new App();
        app.Send("{\"action\":\"TOGGLE_FULLSCREEN\"}");
        Assert.True(Fullscreen(app));
        app.Send("{\"action\":\"TOGGLE_FULLSCREEN\"}");
        Assert.False(Fullscreen(app));

        app.Send("{\"action\":\"ENTER_FULLSCREEN\"}");
        Assert.True(Fullscreen(app));
        // GET_APP_INFO reports the same state as the change message.
        Assert.True(app.Request("{\"action\":\"GET_APP_INFO\"}", "APP_INFO").GetProperty("isFullscreen").GetBoolean());
        app.Send("{\"action\":\"EXIT_FULLSCREEN\"}");
        Assert.False(Fullscreen(app));
    }

    [Fact]
    public void F11TogglesFullscreen()
    {
        using var app = new App();
        var window = app.LoadedWindow();
        // F11 pressed in the window toggles fullscreen just as TOGGLE_FULLSCREEN does.
        App.Keys(window, "key", "F11");
        Assert.True(Fullscreen(app));
        App.Keys(window, "key", "F11");
        Assert.False(Fullscreen(app));
    }

    [Fact]
    public void EscapeIsPostedToTheLoadedPage()
    {
        using var app = new App();
        App.Keys(app.LoadedWindow(), "key", "Escape");
        // The reply serves only as a wait, so the test passes once ESCAPE_PRESSED arrives.
        app.Reply("ESCAPE_PRESSED");
    }
}
