/*
 * Keeps per-window launch data on disk, in folders named by a GUID under the local application
 * data. Each folder holds launch.json and icon files named by their content hash. A ViewportLaunch
 * holds a FileStream lease until it is disposed. It exposes the settings, profile id and saved
 * session it was built from, and it rewrites launch.json when a session is saved or ended.
 * ListSaved scans the folders and returns those that have a saved session, newest first.
 */
using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32.SafeHandles;

namespace Renromex.ViewPort;

internal sealed class ViewportLaunch : IDisposable
{
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renromex ViewPort", "Taskbar");
    readonly FileStream _lease;
    readonly string _directory;

    ViewportLaunch(Guid id, FileStream lease, string directory, LaunchData data)
    {
        Id = id;
        _lease = lease;
        _directory = directory;
        Settings = data.Settings;
        ProfileId = data.ProfileId;
        Saved = data.Saved;
    }

    public Guid Id { get; }
    public SimulatorSettings Settings { get; }
    public Guid ProfileId { get; }
    public SavedViewport? Saved { get; }
    public string IconPath => Path.Combine(_directory, "website.ico");

    public string StoreTaskbarIcon(byte[] icon)
    {
        // The file name is the hex SHA-256 of the icon bytes, so identical icons share one file,
        // and an existing file is reused rather than written again.
        string path = Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(icon)) + ".ico");
        if (!File.Exists(path))
            WebsiteIcon.SaveIco(icon, path);
        return path;
    }

    /// <summary>
    /// Drops the saved session and gives the folder a new profile id, but keeps Settings.
    /// </summary>
    public void EndSession() => Save(_directory, new LaunchData(Settings, Guid.NewGuid(), null));
    /// <summary>
    /// Keeps the current profile id and stores the session, so ListSaved will include this folder.
    /// </summary>
    public void SaveSession(SavedViewport saved) => Save(_directory, new LaunchData(Settings, ProfileId, saved));

    public static IReadOnlyList<SavedViewportEntry> ListSaved()
    {
        var entries = new List<SavedViewportEntry>();
        if (!Directory.Exists(Root))
            return entries;
        foreach (string directory in Directory.EnumerateDirectories(Root))
        {
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out Guid id))
                continue;
            try
            {
                LaunchData? data = Read(directory);
                // Folders with no settings or no saved session are skipped; read errors and bad
                // JSON are caught below and skipped as well.
                if (data?.Settings is { } settings && data.Saved is { } saved)
                    entries.Add(new SavedViewportEntry(id, settings, saved));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
        }
        return entries.OrderByDescending(entry => entry.Session.SavedAt).ToArray();
    }

    /// <summary>
    /// Disposal only releases the lease stream; the folder and its files stay on disk.
    /// </summary>
    public void Dispose() => _lease.Dispose();

    static LaunchData? Read(string directory)
    {
        // FileShare.Delete lets another process rename or replace launch.json while this read is
        // open.
        using var stream = File.Open(Path.Combine(directory, "launch.json"), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        return JsonSerializer.Deserialize<LaunchData>(stream);
    }

    static void Save(string directory, LaunchData data)
    {
        // Writes to launch.pending first and then moves it over launch.json, so launch.json is
        // replaced whole rather than rewritten in place.
        string temp = Path.Combine(directory, "launch.pending");
        File.WriteAllText(temp, JsonSerializer.Serialize(data));
        File.Move(temp, Path.Combine(directory, "launch.json"), overwrite: true);
    }

    sealed record LaunchData(SimulatorSettings Settings, Guid ProfileId, SavedViewport? Saved);
}

/// <summary>
/// Stored inside launch.json as part of the launch data; System.Text.Json writes the thumbnail and
/// cookie byte arrays as base64 strings. SavedAt sets the order of ListSaved.
/// </summary>
internal sealed record SavedViewport(string[] Tabs, int ActiveTab, int Width, int Height, byte[] Thumbnail, byte[] SessionCookies, DateTimeOffset SavedAt);
