/*
 * Exercises SettingsStore.Load and Save against the redirected LocalApplicationData folder. Each
 * test starts with no current or legacy settings folder, and Write seeds a settings.json under a
 * chosen folder name. The tests cover these cases: a missing or corrupt file falls back to the
 * defaults, a save round-trips, files in either legacy shape are migrated to the current path, and
 * out-of-range pixel ratios are reset.
 */
using System.Text.Json;
using Xunit;

namespace Renromex.ViewPort.Tests;

public class SettingsStoreTests
{
    /// <summary>
    /// The path the store is expected to write and later read.
    /// </summary>
    static readonly string Current = Path.Combine(TestDataFolder.LocalAppData, "Renromex ViewPort", "settings.json");

    public SettingsStoreTests()
    {
        // xUnit builds a new instance for each test, so this runs before every test. It removes
        // the current folder and both legacy folders, so no file from an earlier test leaks into
        // the next one.
        foreach (string name in new[] { "Renromex ViewPort", "ViewRig", "DeviceSim" })
        {
            string folder = Path.Combine(TestDataFolder.LocalAppData, name);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }

    static void Write(string folder, string json)
    {
        Directory.CreateDirectory(Path.Combine(TestDataFolder.LocalAppData, folder));
        File.WriteAllText(Path.Combine(TestDataFolder.LocalAppData, folder, "settings.json"), json);
    }

    [Fact]
    public void LoadWithoutAFileGivesTheDefaults()
    {
        // Guards that the folder really points into the temp directory before the store reads
        // anything.
        Assert.StartsWith(Path.GetTempPath(), TestDataFolder.LocalAppData);
        AppSettings settings = SettingsStore.Load();
        Assert.Equal(AppSettings.CreateDefault().Profiles, settings.Profiles);
        Assert.Equal("MacBook Pro: 1280x800", settings.SelectedProfileTitle);
        // Loading the defaults does not write a file.
        Assert.False(File.Exists(Current));
    }

    [Fact]
    public void SaveThenLoadRoundTrips()
    {
        AppSettings saved = new()
        {
            Url = "https://example.org/page",
            SelectedProfileTitle = "Phone",
            Profiles = [new DeviceProfile("Phone", 1080, 2400, 2.5, true, "Agent/1.0")]
        };
        SettingsStore.Save(saved);

        AppSettings loaded = SettingsStore.Load();
        Assert.Equal(saved.Url, loaded.Url);
        Assert.Equal(saved.SelectedProfileTitle, loaded.SelectedProfileTitle);
        // Profiles are compared by equality, so every constructor value, including ratio, mobile
        // flag and agent, must survive the trip.
        Assert.Equal(saved.Profiles, loaded.Profiles);
        // Only the constructor values are stored, not the derived CSS size or display name.
        Assert.DoesNotContain("CssViewportWidth", File.ReadAllText(Current));
    }

    [Fact]
    public void ACorruptFileGivesTheDefaults()
    {
        // Malformed JSON must not throw out of Load.
        Write("Renromex ViewPort", "{ \"Profiles\": [ not json");
        Assert.Equal(AppSettings.CreateDefault().Profiles, SettingsStore.Load().Profiles);
    }

    [Fact]
    public void LegacyFilesAreMigratedToTheCurrentFile()
    {
        // ViewRig is read before DeviceSim, and its profiles are copied to the current path.
        Write("ViewRig", """{ "Url": "https://viewrig.example/", "SelectedProfileTitle": "Rig", "Profiles": [ { "Title": "Rig", "ViewportWidth": 800, "ViewportHeight": 600 } ] }""");
        // This legacy shape is flat and describes one device, with no Profiles list.
        Write("DeviceSim", """{ "Title": "Sim", "Url": "https://sim.example/", "ViewportWidth": 390, "ViewportHeight": 844 }""");
        Assert.Equal("https://viewrig.example/", SettingsStore.Load().Url);
        Assert.Contains("viewrig.example", File.ReadAllText(Current));

        // A single-device file becomes one profile, selected, and is rewritten in the new shape.
        Directory.Delete(Path.GetDirectoryName(Current)!, true);
        // With the current and ViewRig folders gone, only DeviceSim remains, so this Load has to
        // migrate from it.
        Directory.Delete(Path.Combine(TestDataFolder.LocalAppData, "ViewRig"), true);
        AppSettings migrated = SettingsStore.Load();
        Assert.Equal("https://sim.example/", migrated.Url);
        Assert.Equal("Sim", migrated.SelectedProfileTitle);
        // Values the legacy file omits take the DeviceProfile constructor's defaults.
        Assert.Equal([new DeviceProfile("Sim", 390, 844)], migrated.Profiles);
        // The rewritten file has a Profiles property, which shows it uses the current shape.
        Assert.True(JsonDocument.Parse(File.ReadAllText(Current)).RootElement.TryGetProperty("Profiles", out _));
    }

    [Fact]
    public void PixelRatiosOutsideTheRangeAreResetToOne()
    {
        // 6 and 0.4 fall outside the accepted range, while 4 is kept, so 4 is within it.
        Write("Renromex ViewPort", """{ "Profiles": [ { "Title": "A", "ViewportWidth": 800, "ViewportHeight": 600, "DevicePixelRatio": 6 }, { "Title": "B", "ViewportWidth": 800, "ViewportHeight": 600, "DevicePixelRatio": 0.4 }, { "Title": "C", "ViewportWidth": 800, "ViewportHeight": 600, "DevicePixelRatio": 4 } ] }""");
        Assert.Equal([1.0, 1.0, 4.0], SettingsStore.Load().Profiles.Select(profile => profile.DevicePixelRatio));
    }
}
