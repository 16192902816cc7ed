/*
 * Checks that GET_APP_INFO answers with the version, the test's data folder and a windowed state,
 * and that CLOSE_APP then ends the program with exit code 0.
 */
namespace BelbeVik.Tests;

public class AppTests
{
    [Fact]
    public void GetAppInfoAnswersThenCloseAppEndsTheProgram()
    {
        using var app = new App();
        var info = app.Request("{\"action\":\"GET_APP_INFO\"}", "APP_INFO");
        Assert.Equal("3.0.0", info.GetProperty("version").GetString());
        Assert.Equal(app.DataDir, info.GetProperty("dataDir").GetString());
        Assert.False(info.GetProperty("isFullscreen").GetBoolean());

        app.Send("{\"action\":\"CLOSE_APP\"}");
        Assert.Equal(0, app.ExitCode());
    }
}
