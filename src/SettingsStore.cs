/*
 * Loads AppSettings from the per-user file, falling back to two legacy paths in order and to
 * defaults on any exception while reading. Data in the single-device shape or from a legacy path is
 * rewritten to the current file where that can be written.
 */
using System.Text.Json;
using System.IO;
using System.Linq;

namespace Renromex.ViewPort;

/// <summary>Reads and stores the per-user settings below LocalAppData.</summary>
public static class SettingsStore
{
private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
private static readonly string SettingsDirectory = Path.Combine(LocalAppData, "Renromex ViewPort");
private static readonly string SettingsFile = Path.Combine(SettingsDirectory, "settings.json");

private static readonly JsonSerializerOptions JsonOptions = new()
{
PropertyNameCaseInsensitive = true,
WriteIndented = true
};

public static AppSettings Load()
{
try
{
// FirstOrDefault(File.Exists) takes the first path that exists, with the current file checked
// first.
var settingsFile = new[]
{
SettingsFile,
Path.Combine(LocalAppData, "ViewRig", "settings.json"),
Path.Combine(LocalAppData, "DeviceSim", "settings.json")
}.FirstOrDefault(File.Exists);
if (settingsFile is null) return AppSettings.CreateDefault();

var loadedFromLegacyLocation = settingsFile != SettingsFile;
var json = File.ReadAllText(settingsFile);
using var document = JsonDocument.Parse(json);
// TryGetProperty is case-sensitive, unlike deserialization. JSON without "Profiles", or whose
// profiles deserialize to none, falls through to the single-device reading.
if (document.RootElement.TryGetProperty("Profiles", out _))
{
var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
if (settings is not null && settings.Profiles.Count > 0)
{
// Pixel ratios outside 0.5 to 4 are reset to 1, so a stored 6 becomes 1.
settings.Profiles = settings.Profiles
.Select(profile => profile.DevicePixelRatio is >= 0.5 and <= 4
? profile
: profile with { DevicePixelRatio = 1 })
.ToList();
if (loadedFromLegacyLocation)
{
// Copying to the current path means the next Load finds it first.
try
{
Save(settings);
}
catch
{
// A failed copy keeps the loaded settings; the legacy file is read again next time.
}
}
return settings;
}
}

var legacy = JsonSerializer.Deserialize<SimulatorSettings>(json, JsonOptions);
if (legacy is not null)
{
var migrated = new AppSettings
{
Url = legacy.Url,
SelectedProfileTitle = legacy.Title,
Profiles = [new DeviceProfile(
legacy.Title,
legacy.ViewportWidth,
legacy.ViewportHeight,
legacy.DevicePixelRatio is >= 0.5 and <= 4 ? legacy.DevicePixelRatio : 1,
legacy.IsMobile,
legacy.UserAgent)]
};
try
{
Save(migrated);
}
catch
{
// A failed rewrite keeps the migrated settings; the old file is read again next time.
}
return migrated;
}
}
catch
{
// Launching with defaults is safer than blocking because the settings file is corrupt.
}

// Reached on any exception while reading.
return AppSettings.CreateDefault();
}

public static void Save(AppSettings settings)
{
// CreateDirectory does nothing when the folder already exists.
Directory.CreateDirectory(SettingsDirectory);
var json = JsonSerializer.Serialize(settings, JsonOptions);
File.WriteAllText(SettingsFile, json);
}
}
