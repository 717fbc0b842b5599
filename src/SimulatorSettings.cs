/*
 * Describes a viewport to simulate: a physical pixel size, a device pixel ratio, a mobile flag and
 * a browser identity, either bound to a URL or kept as a named profile. Both records get their CSS
 * size from DeviceMetrics.ToCssPixels, and the profile marks its derived members JsonIgnore so
 * only its constructor values are serialized.
 */
namespace Renromex.ViewPort;

public sealed record SimulatorSettings(
    string Title,
    string Url,
    int ViewportWidth,
    int ViewportHeight,
    double DevicePixelRatio = 1.0,
    bool IsMobile = false,
    string UserAgent = "")
{
    /// The inner viewport size in CSS pixels.
    public int CssViewportWidth => DeviceMetrics.ToCssPixels(ViewportWidth, DevicePixelRatio);

    public int CssViewportHeight => DeviceMetrics.ToCssPixels(ViewportHeight, DevicePixelRatio);
}

public sealed record DeviceProfile(
    string Title,
    int ViewportWidth,
    int ViewportHeight,
    double DevicePixelRatio = 1.0,
    bool IsMobile = false,
    string UserAgent = "")
{
    /// The inner viewport size in CSS pixels.
    [System.Text.Json.Serialization.JsonIgnore]
    public int CssViewportWidth => DeviceMetrics.ToCssPixels(ViewportWidth, DevicePixelRatio);

    [System.Text.Json.Serialization.JsonIgnore]
    public int CssViewportHeight => DeviceMetrics.ToCssPixels(ViewportHeight, DevicePixelRatio);

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName => DevicePixelRatio == 1.0
        ? $"{Title} ({ViewportWidth} × {ViewportHeight}{(IsMobile ? ", mobile" : string.Empty)})"
        : $"{Title} ({ViewportWidth} × {ViewportHeight} @{DevicePixelRatio:0.##}x → {CssViewportWidth} × {CssViewportHeight} CSS)";
}

public static class DeviceMetrics
{
    /// How many CSS pixels a physical viewport dimension occupies at this device pixel ratio.
    public static int ToCssPixels(int physicalPixels, double devicePixelRatio)
        => Math.Max(1, (int)Math.Round(physicalPixels / devicePixelRatio, MidpointRounding.AwayFromZero));
}
