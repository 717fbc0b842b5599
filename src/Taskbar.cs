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
    /// Opens an existing launch. Returns null when its folder or launch.json is missing or
    /// unreadable, when it has no settings, or when another Open holds its lease.
    /// </summary>
    public static ViewportLaunch? Open(Guid id)
    {
        string directory = Path.Combine(Root, id.ToString("N"));
        FileStream? lease = null;
        try
        {
            // FileShare.None makes a second lease on the same folder fail, in this process or
            // another, until the first is disposed.
            lease = new FileStream(Path.Combine(directory, "lease"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            if (Read(directory) is { Settings: not null } data)
                return new ViewportLaunch(id, lease, directory, data);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
        lease?.Dispose();
        return null;
    }

    /// <summary>
    /// Creates the folder for a new launch with a new profile id and no saved session. Returns
    /// null on IO or access errors.
    /// </summary>
    public static ViewportLaunch? Open(Guid id, SimulatorSettings settings)
    {
        string directory = Path.Combine(Root, id.ToString("N"));
        FileStream? lease = null;
        try
        {
            Directory.CreateDirectory(directory);
            lease = new FileStream(Path.Combine(directory, "lease"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            LaunchData data = new(settings, Guid.NewGuid(), null);
            Save(directory, data);
            return new ViewportLaunch(id, lease, directory, data);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            lease?.Dispose();
            return null;
        }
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
/// Writes a window's AppUserModel properties, which group its taskbar button by session and give
/// a pinned button the command, name and icon that reopen the session. A null value clears its
/// property; the window must clear them all before it closes.
/// </summary>
internal static class WindowTaskbarIdentity
{
    /// <summary>
    /// The property set of the AppUserModel keys: 2 RelaunchCommand, 3 RelaunchIconResource,
    /// 4 RelaunchDisplayNameResource and 5 ID.
    /// </summary>
    static readonly Guid AppUserModel = new("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");

    /// <summary>
    /// Shell failures are ignored, since the window works without a taskbar identity.
    /// </summary>
    public static void Set(IntPtr window, string? appId, string? relaunchCommand, string? displayName, string? displayIcon)
    {
        try
        {
            // The relaunch properties are written before the ID that the taskbar reads them with.
            Write(window, (2, relaunchCommand), (4, displayName), (3, displayIcon), (5, appId));
        }
        catch (COMException)
        {
        }
    }

    /// <summary>
    /// Writing the ID again after the icon makes the taskbar read the new icon. COMException
    /// reaches the caller.
    /// </summary>
    public static void RefreshIcon(IntPtr window, string appId, string iconPath)
        => Write(window, (3, iconPath + ",0"), (5, appId));

    /// <summary>
    /// Tells the shell that the icon file at path changed, so cached copies are read again.
    /// </summary>
    public static void NotifyIconChanged(string path) => SHChangeNotify(0x2000, 0x0005, path, IntPtr.Zero);

    static void Write(IntPtr window, params (uint Id, string? Value)[] properties)
    {
        Guid iid = typeof(IPropertyStore).GUID;
        IPropertyStore store = SHGetPropertyStoreForWindow(window, ref iid);
        try
        {
            foreach ((uint id, string? value) in properties)
            {
                PropertyKey key = new(AppUserModel, id);
                // VT_LPWSTR (31) holds a string; VT_EMPTY (0) removes the property.
                PropVariant variant = new() { Type = (ushort)(value is null ? 0 : 31), Value = value is null ? IntPtr.Zero : Marshal.StringToCoTaskMemUni(value) };
                try { store.SetValue(ref key, ref variant); }
                finally { Marshal.FreeCoTaskMem(variant.Value); }
            }
            store.Commit();
        }
        finally { Marshal.ReleaseComObject(store); }
    }

    [DllImport("shell32.dll", PreserveSig = false)]
    static extern IPropertyStore SHGetPropertyStoreForWindow(IntPtr window, ref Guid iid);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern void SHChangeNotify(int eventId, uint flags, string path, IntPtr unused);

    [ComImport, Guid("886D8EEB-8CF2-4446-8D02-CDBA1DBDCF99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPropertyStore
    {
        // Only SetValue and Commit are called; the others keep the interface's slot order.
        void GetCount(out uint count);
        void GetAt(uint index, out PropertyKey key);
        void GetValue(ref PropertyKey key, out PropVariant value);
        void SetValue(ref PropertyKey key, ref PropVariant value);
        void Commit();
    }

    readonly record struct PropertyKey(Guid FormatId, uint PropertyId);

    /// <summary>
    /// PROPVARIANT: the type at 0 and the value at 8. Its size is 24 bytes on 64-bit Windows and
    /// 16 on 32-bit, so 24 covers both.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    struct PropVariant
    {
        [FieldOffset(0)] public ushort Type;
        [FieldOffset(8)] public IntPtr Value;
    }
}

/// <summary>
/// Stored inside launch.json as part of the launch data; System.Text.Json writes the thumbnail and
/// cookie byte arrays as base64 strings. SavedAt sets the order of ListSaved.
/// </summary>
internal sealed record SavedViewport(string[] Tabs, int ActiveTab, int Width, int Height, byte[]? Thumbnail, byte[]? SessionCookies, DateTimeOffset SavedAt);
