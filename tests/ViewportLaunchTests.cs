/*
 * Exercises ViewportLaunch, which stores each launch in its own id-named folder under Taskbar in
 * the app data folder. Open with settings creates a launch, and Open with only an id reopens it. A
 * held launch blocks further Opens until it is disposed. Saved sessions are listed newest first.
 * Unknown, corrupt or incomplete launch files give null rather than an exception.
 */
using Xunit;

namespace Renromex.ViewPort.Tests;

public class ViewportLaunchTests
{
    /// <summary>
    /// Launch folders are named by the id in "N" format and hold launch.json.
    /// </summary>
    static readonly string Root = Path.Combine(TestDataFolder.LocalAppData, "Renromex ViewPort", "Taskbar");
    static readonly SimulatorSettings Phone = new("Phone", "https://example.com/", 1080, 2400, 2.5, true, "Agent/1.0");

    /// <summary>
    /// Only the save time varies between sessions, and ListSaved is expected to order by it.
    /// </summary>
    static SavedViewport Session(DateTimeOffset savedAt) =>
        new(["https://example.com/a", "https://example.com/b"], 1, 2400, 1080, [1, 2], [3, 4], savedAt);

    [Fact]
    public void ANewLaunchReopensByIdWithItsSettingsAndProfile()
    {
        Guid id = Guid.NewGuid();
        Guid profileId;
        // Open returns a nullable launch, so the created one is asserted non-null with the
        // null-forgiving operator.
        using (ViewportLaunch launch = ViewportLaunch.Open(id, Phone)!)
        {
            Assert.Equal(id, launch.Id);
            profileId = launch.ProfileId;
        }

        using ViewportLaunch reopened = ViewportLaunch.Open(id)!;
        Assert.Equal(Phone, reopened.Settings);
        Assert.Equal(profileId, reopened.ProfileId);
        // No session was saved, so nothing comes back.
        Assert.Null(reopened.Saved);
    }

    [Fact]
    public void AHeldLaunchCannotBeOpenedAgainUntilDisposed()
    {
        Guid id = Guid.NewGuid();
        // The launch is created and released at once, so the next Open reopens it by id alone.
        ViewportLaunch.Open(id, Phone)!.Dispose();
        ViewportLaunch first = ViewportLaunch.Open(id)!;
        // While the first launch is held, a second Open returns null instead of throwing.
        Assert.Null(ViewportLaunch.Open(id));
        first.Dispose();
        using ViewportLaunch? second = ViewportLaunch.Open(id);
        Assert.NotNull(second);
    }

    [Fact]
    public void SavedSessionsAreListedNewestFirstAndEndingOneDropsIt()
    {
        using ViewportLaunch older = ViewportLaunch.Open(Guid.NewGuid(), Phone)!;
        using ViewportLaunch newer = ViewportLaunch.Open(Guid.NewGuid(), Phone)!;
        // Two years back, against one year for the newer launch, so newer must be listed first.
        older.SaveSession(Session(DateTimeOffset.Now.AddYears(-2)));
        newer.SaveSession(Session(DateTimeOffset.Now.AddYears(-1)));

        // ListSaved covers every launch under the shared folder, so only this test's two ids are
        // kept.
        Guid[] listed = ViewportLaunch.ListSaved().Select(entry => entry.Id).Where(id => id == older.Id || id == newer.Id).ToArray();
        Assert.Equal([newer.Id, older.Id], listed);
        SavedViewportEntry entry = ViewportLaunch.ListSaved().Single(entry => entry.Id == newer.Id);
        Assert.Equal(Phone, entry.Settings);
        Assert.Equal(["https://example.com/a", "https://example.com/b"], entry.Session.Tabs);

        // EndSession drops the saved session, and Dispose releases the hold so the id can be
        // opened again below.
        newer.EndSession();
        newer.Dispose();
        Assert.DoesNotContain(ViewportLaunch.ListSaved(), entry => entry.Id == newer.Id);
        using ViewportLaunch ended = ViewportLaunch.Open(newer.Id)!;
        Assert.Null(ended.Saved);
        Assert.Equal(Phone, ended.Settings);
        // Reopening after an ended session keeps the settings but gives a new profile id.
        Assert.NotEqual(newer.ProfileId, ended.ProfileId);
    }

    [Fact]
    public void UnknownOrUnreadableLaunchesGiveNull()
    {
        // No folder exists for a fresh id.
        Assert.Null(ViewportLaunch.Open(Guid.NewGuid()));

        Guid corrupt = Guid.NewGuid();
        Directory.CreateDirectory(Path.Combine(Root, corrupt.ToString("N")));
        // The folder exists, but its launch.json cannot be parsed.
        File.WriteAllText(Path.Combine(Root, corrupt.ToString("N"), "launch.json"), "{ not json");
        Assert.Null(ViewportLaunch.Open(corrupt));

        Guid noSettings = Guid.NewGuid();
        Directory.CreateDirectory(Path.Combine(Root, noSettings.ToString("N")));
        // Valid JSON without Settings also counts as unreadable.
        File.WriteAllText(Path.Combine(Root, noSettings.ToString("N"), "launch.json"), $$"""{ "ProfileId": "{{Guid.NewGuid()}}" }""");
        Assert.Null(ViewportLaunch.Open(noSettings));
        // A failed read releases its lease, so the folder can be opened once it is mended.
        File.WriteAllText(Path.Combine(Root, noSettings.ToString("N"), "launch.json"), $$"""{ "Settings": { "Title": "T", "Url": "https://example.com/", "ViewportWidth": 800, "ViewportHeight": 600 }, "ProfileId": "{{Guid.NewGuid()}}" }""");
        using ViewportLaunch? mended = ViewportLaunch.Open(noSettings);
        // This Open succeeds only because the failed read above released its hold.
        Assert.NotNull(mended);
    }
}
