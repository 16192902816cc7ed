/*
 * Tests the file actions: a picker driven by keystrokes into its dialog, config saves that keep a
 * backup used when the main file is broken, and a cache that is saved, loaded and cleared. SAVE
 * actions send no reply, so WaitForFile polls the disk instead.
 */
namespace BelbeVik.Tests;

public class FileTests
{
    [Theory]
    [InlineData("PICK_M3U_FILE", "M3U_FILE_SELECTED", "list.m3u", "#EXTM3U\n#EXTINF:-1,Kanal Ğüş Русский\nhttp://127.0.0.1/live/1.ts\n")]
    [InlineData("PICK_SUBTITLE_FILE", "SUBTITLE_FILE_SELECTED", "film.srt", "1\n00:00:01,000 --> 00:00:02,500\nMerhaba ğ\n")]
    public void PickerSendsThePickedFile(string action, string reply, string fileName, string content)
    {
        using var app = new App();
        var path = Path.Combine(app.DataDir, fileName);
        File.WriteAllText(path, content);
        // The loaded main window is found before the picker opens and is then handed to Window
        // when the dialog is looked up.
        var main = app.LoadedWindow();
        app.Send($"{{\"action\":\"{action}\"}}");

        var dialog = app.Window(main);
        // The full path is typed with a 20 ms pause between keys, and Return confirms it.
        App.Keys(dialog, "type", "--delay", "20", path);
        App.Keys(dialog, "key", "Return");
        var picked = app.Reply(reply);
        Assert.Equal(fileName, picked.GetProperty("fileName").GetString());
        Assert.Equal(content, picked.GetProperty("content").GetString());
        // Only the M3U reply is expected to carry filePath.
        if (action == "PICK_M3U_FILE") Assert.Equal(path, picked.GetProperty("filePath").GetString());
    }

    [Fact]
    public void SaveConfigKeepsABackupThatLoadConfigFallsBackTo()
    {
        using var app = new App();
        var config = Path.Combine(app.DataDir, "config.json");
        const string first = "{\"volume\":40,\"name\":\"birinci ş\"}", second = "{\"volume\":70,\"list\":[1,2]}";
        app.Send($"{{\"action\":\"SAVE_CONFIG\",\"data\":{first}}}");
        // Waiting here makes sure the first version is on disk before the second save, so that it
        // becomes the backup.
        WaitForFile(config, first);
        app.Send($"{{\"action\":\"SAVE_CONFIG\",\"data\":{second}}}");
        WaitForFile(config, second);

        Assert.Equal(first, File.ReadAllText(config + ".bak"));
        Assert.Equal(second, app.Request("{\"action\":\"LOAD_CONFIG\"}", "CONFIG_LOADED").GetProperty("config").GetRawText());
        // With a broken main file, LOAD_CONFIG falls back to the backup, and GetRawText shows the
        // JSON comes back exactly as it was saved.
        File.WriteAllText(config, "not json {");
        Assert.Equal(first, app.Request("{\"action\":\"LOAD_CONFIG\"}", "CONFIG_LOADED").GetProperty("config").GetRawText());
    }

    [Fact]
    public void CacheIsSavedLoadedAndCleared()
    {
        using var app = new App();
        var cache = Path.Combine(app.DataDir, "catalog_cache.json");
        const string data = "{\"channels\":[{\"name\":\"Kanal ğ\"}]}";
        app.Send($"{{\"action\":\"SAVE_CACHE\",\"data\":{data}}}");
        WaitForFile(cache, data);

        Assert.Equal(data, app.Request("{\"action\":\"LOAD_CACHE\"}", "CACHE_LOADED").GetProperty("cache").GetRawText());
        app.Request("{\"action\":\"CLEAR_CACHE\"}", "CACHE_CLEARED");
        Assert.False(File.Exists(cache));
        // After CLEAR_CACHE, the cache comes back as JSON null, not as an error.
        Assert.Equal("null", app.Request("{\"action\":\"LOAD_CACHE\"}", "CACHE_LOADED").GetProperty("cache").GetRawText());
    }

    private static void WaitForFile(string path, string content)
    {
        // Polls up to 100 times at 100 ms, about 10 s. The final assert then fails with the
        // expected and actual text, or throws if the file never appeared.
        for (var tries = 0; tries < 100 && !(File.Exists(path) && File.ReadAllText(path) == content); tries++) Thread.Sleep(100);
        Assert.Equal(content, File.ReadAllText(path));
    }
}
