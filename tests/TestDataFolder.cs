using System.Runtime.CompilerServices;

namespace Renromex.ViewPort.Tests;

internal static class TestDataFolder
{
    /// <summary>
    /// Runs before any test, so every type that reads LocalApplicationData gets a new temporary
    /// folder instead of the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void Redirect()
    {
        string folder = Path.Combine(Path.GetTempPath(), "renromex-viewport-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
