/*
 * Holds the URL to open, the title of the chosen device profile and the list of profiles.
 * CreateDefault fills in four preset profiles, and the default selection matches one of them by
 * title.
 */
namespace Renromex.ViewPort;

public sealed class AppSettings
{
    /// <summary>
    /// Used both as the default for SelectedProfileTitle and as the second preset's title, so the
    /// default selection names a profile that CreateDefault creates.
    /// </summary>
    const string DefaultProfileTitle = "MacBook Pro: 1280x800";

    public string Url { get; set; } = "https://example.com";

    public string SelectedProfileTitle { get; set; } = DefaultProfileTitle;

    /// <summary>
    /// Empty when the object is built with new; only CreateDefault adds presets.
    /// </summary>
    public List<DeviceProfile> Profiles { get; set; } = new();

    /// <summary>
    /// Builds settings with the default URL and selection plus four presets, the first of which
    /// leaves UserAgent empty.
    /// </summary>
    public static AppSettings CreateDefault()
    {
        // The ratio 1.0 presets have a CSS size equal to their physical size. The phone preset at
        // 3.0 gives 440 × 956 CSS. The tablet, stored 1668 wide by 2420 tall, gives 834 × 1210 at
        // 2.0.
        return new AppSettings
        {
            Profiles =
            [
                new DeviceProfile(
                    "HD Monitor: 1920x1080",
                    1920,
                    1080),
                new DeviceProfile(
                    DefaultProfileTitle,
                    1280,
                    800,
                    1.0,
                    false,
                    "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/154.0.0.0 Safari/537.36"
                ),
                new DeviceProfile(
                    "iPhone 17 Pro Max: 1320x2868",
                    1320,
                    2868,
                    3.0,
                    true,
                    "Mozilla/5.0 (iPhone; CPU iPhone OS 18_6 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/26.0 Mobile/15E148 Safari/604.1"
                ),
                new DeviceProfile(
                    "iPad Pro 11-in (M5): 2420x1668 264 ppi",
                    1668,
                    2420,
                    2.0,
                    true,
                    "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/26.0 Safari/605.1.15"
                )
            ]
        };
    }
}
