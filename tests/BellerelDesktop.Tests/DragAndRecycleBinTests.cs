/*
 * Runs the program in its --drag-surface and --recycle-bin modes under Wine, with no desktop
 * shell, and checks its replies and the screen. Drag tests send begin, show, frame and end
 * requests built from Begin and Visuals, all under one token, then read single screen pixels
 * through Pixel. Recycle-bin tests build a trash directory on disk, start one process per
 * operation and read its first JSON line.
 */
using System.Text.Json;

/// <summary>The --drag-surface and --recycle-bin modes, started as the app starts them, under Wine.</summary>
public sealed class DragAndRecycleBinTests
{
    const string Red = "#FF0000", Blue = "#0000FF";
    /// <summary>
    /// One GUID serves the whole class; begin, show, frame and end must all carry it.
    /// </summary>
    static readonly string Token = Guid.NewGuid().ToString();

    /// <summary>A 40x20 sprite, red on its left half and blue on its right, in premultiplied BGRA.</summary>
    static readonly string Pixels = Convert.ToBase64String(Enumerable.Range(0, 40 * 20)
        .SelectMany(i => i % 40 < 20 ? new byte[] { 0, 0, 255, 255 } : [255, 0, 0, 255]).ToArray());

    /// <summary>
    /// Sprite a sits at x 100 and sprite b at x 300, both 40x20 at the given y; b is flipped and
    /// has the higher z.
    /// </summary>
    static string Visuals(int y) =>
        $$"""[{"id":"a","x":100,"y":{{y}},"width":40,"height":20,"z":0,"flipped":false},{"id":"b","x":300,"y":{{y}},"width":40,"height":20,"z":1,"flipped":true}]""";

    /// <summary>
    /// Builds a begin request with a 1280x800 viewport and the same pixels for both artworks, which
    /// differ only in sampling.
    /// </summary>
    static string Begin(string token, string pixels, string visuals) =>
        $$"""{"id":1,"op":"begin","token":"{{token}}","viewport":{"x":0,"y":0,"width":1280,"height":800},"artwork":[{"id":"a","width":40,"height":20,"pixels":"{{pixels}}","sampling":"auto"},{"id":"b","width":40,"height":20,"pixels":"{{pixels}}","sampling":"pixel"}],"visuals":{{visuals}}}""";

    /// <summary>
    /// Reads one screen pixel with ImageMagick's import on the root window and returns the word of
    /// its text output shaped like #RRGGBB, such as #FF0000.
    /// </summary>
    static string Pixel(int x, int y) =>
        WineHost.Run("import", "-window", "root", "-crop", $"1x1+{x}+{y}", "-depth", "8", "txt:-").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .First(word => word.StartsWith('#') && word.Length == 7);

    static bool Ok(JsonElement reply) => reply.GetProperty("ok").GetBoolean();

    [WineFact]
    public void TheDragSurfaceDrawsMovesAndHidesTheSprites()
    {
        using var host = new WineHost(shell: null);
        var surface = host.Program("--drag-surface");
        Assert.True(Ok(surface.Send(Begin(Token, Pixels, Visuals(100)))));
        Assert.True(Ok(surface.Send($$"""{"id":2,"op":"show","token":"{{Token}}"}""")));
        Thread.Sleep(1000);
        // Samples each sprite 5 px in from both ends. Sprite a reads red then blue. Sprite b is
        // flipped, so it reads blue then red.
        Assert.Equal((Red, Blue, Blue, Red), (Pixel(105, 110), Pixel(135, 110), Pixel(305, 110), Pixel(335, 110)));

        Assert.True(Ok(surface.Send($$"""{"id":3,"op":"frame","token":"{{Token}}","visuals":{{Visuals(300)}}}""")));
        Thread.Sleep(1000);
        // After a frame moves both sprites to y 300, the new spots show them, and the old spot at
        // y 110 no longer reads red.
        Assert.Equal((Red, Blue), (Pixel(105, 310), Pixel(305, 310)));
        Assert.NotEqual(Red, Pixel(105, 110));

        // end hides the sprites, so the last spot no longer reads red.
        Assert.True(Ok(surface.Send($$"""{"id":4,"op":"end","token":"{{Token}}"}""")));
        Thread.Sleep(1000);
        Assert.NotEqual(Red, Pixel(105, 310));
    }

    [WineFact]
    public void BadDragRequestsResetTheSession()
    {
        using var host = new WineHost(shell: null);
        var surface = host.Program("--drag-surface");
        var begin = Begin(Token, Pixels, Visuals(100));
        // Two begins are refused, each with its own message. One has a token that is not a GUID.
        // The other has 4 base64 characters, which decode to 3 bytes rather than 40 × 20 × 4 =
        // 3200.
        Assert.Equal("Invalid drag token.", surface.Send(Begin("not-a-guid", Pixels, Visuals(100))).GetProperty("message").GetString());
        Assert.Equal("Invalid drag bitmap length.", surface.Send(Begin(Token, "AAAA", Visuals(100))).GetProperty("message").GetString());
        surface.Send(begin);
        // After a begin naming a and b, a frame whose visuals drop b is refused, and the session
        // ends.
        Assert.Equal("Drag membership changed.", surface.Send(
            $$"""{"id":2,"op":"frame","token":"{{Token}}","visuals":[{"id":"a","x":1,"y":1,"width":4,"height":4,"z":0,"flipped":false}]}""").GetProperty("message").GetString());
        // The session is gone: a frame for it is acknowledged and changes nothing.
        Assert.True(Ok(surface.Send($$"""{"id":3,"op":"frame","token":"{{Token}}","visuals":[]}""")));
        surface.Send(begin);
        // With a fresh begin in place, a frame under an unknown token is still answered ok.
        Assert.True(Ok(surface.Send($$"""{"id":4,"op":"frame","token":"{{Guid.NewGuid()}}","visuals":[]}""")));
        Assert.Equal("Unsupported drag operation.", surface.Send($$"""{"id":5,"op":"spin","token":"{{Token}}"}""").GetProperty("message").GetString());
    }

    [WineFact]
    public void TheRecycleBinIsQueriedWatchedOpenedAndEmptied()
    {
        using var host = new WineHost(shell: null);
        // Builds a trash directory in the freedesktop layout under Wine's home: files/ holds the
        // contents and info/ holds one .trashinfo per file. Any old trash is removed first so the
        // counts come from these two items alone.
        var trash = Path.Combine(WineHost.Home, ".local", "share", "Trash");
        if (Directory.Exists(trash)) Directory.Delete(trash, true);
        Directory.CreateDirectory(Path.Combine(trash, "info"));
        Directory.CreateDirectory(Path.Combine(trash, "files"));
        foreach (var (name, size) in new[] { ("first.txt", 5), ("second.txt", 7) })
        {
            File.WriteAllText(Path.Combine(trash, "files", name), new string('x', size));
            File.WriteAllText(Path.Combine(trash, "info", name + ".trashinfo"),
                $"[Trash Info]\nPath=/tmp/{name}\nDeletionDate=2026-12-01T10:00:00\n");
        }
        // query counts both items and sums their sizes: 5 + 7 = 12 bytes.
        Assert.Equal("""{"ok":true,"count":2,"bytes":12}""", host.Program("--recycle-bin", "query").ReadLine());

        var watch = host.Program("--recycle-bin", "watch");
        // watch reports at once with id 0, then answers each id written to its stdin with that id
        // and the current totals. Closing stdin ends it with exit code 0.
        Assert.Equal("""{"ok":true,"id":0,"count":2,"bytes":12}""", watch.ReadLine());
        watch.Process.StandardInput.WriteLine("7");
        Assert.Equal("""{"ok":true,"id":7,"count":2,"bytes":12}""", watch.ReadLine());
        watch.Process.StandardInput.Close();
        Assert.True(watch.Process.WaitForExit(10_000));
        Assert.Equal(0, watch.Process.ExitCode);

        // Wine's explorer doesn't open shell:RecycleBinFolder; the program's part is to start it.
        Assert.Equal("""{"ok":true}""", host.Program("--recycle-bin", "open").ReadLine());
        // After empty, a new query finds 0 items and 0 bytes.
        Assert.Equal("""{"ok":true}""", host.Program("--recycle-bin", "empty").ReadLine());
        Assert.Equal("""{"ok":true,"count":0,"bytes":0}""", host.Program("--recycle-bin", "query").ReadLine());
    }

    [WineFact]
    public void AnUnknownRecycleBinOperationFails()
    {
        using var host = new WineHost(shell: null);
        var program = host.Program("--recycle-bin", "shred");
        // An unknown operation writes ok false with a message, and the process exits with code 1.
        Assert.Equal("""{"ok":false,"error":"Unsupported Recycle Bin operation."}""", program.ReadLine());
        program.Process.WaitForExit();
        Assert.Equal(1, program.Process.ExitCode);
    }
}
