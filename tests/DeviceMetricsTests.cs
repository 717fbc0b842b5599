/*
 * Checks how device pixels become CSS pixels and how the default settings and single profiles
 * report their sizes and display names.
 */
using Xunit;

namespace Renromex.ViewPort.Tests;

public class DeviceMetricsTests
{
    [Fact]
    public void CssPixelsRoundHalvesAwayFromZeroAndNeverFallBelowOne()
    {
        // 3 / 2.0 = 1.5, which is expected to come out as 2.
        Assert.Equal(2, DeviceMetrics.ToCssPixels(3, 2.0));
        // 1280 / 3.0 ≈ 426.67, which rounds to 427.
        Assert.Equal(427, DeviceMetrics.ToCssPixels(1280, 3.0));
        // 1 / 4.0 = 0.25 would round to 0, but the result is held at 1.
        Assert.Equal(1, DeviceMetrics.ToCssPixels(1, 4.0));
    }

    [Fact]
    public void TheDefaultSelectionNamesAPresetAndPresetsGiveTheirCssSizes()
    {
        AppSettings settings = AppSettings.CreateDefault();
        Assert.Contains(settings.Profiles, profile => profile.Title == settings.SelectedProfileTitle);
        // The sequences are compared element by element, so the default profiles must keep this
        // order.
        Assert.Equal(
            [(1920, 1080), (1280, 800), (440, 956), (834, 1210)],
            settings.Profiles.Select(profile => (profile.CssViewportWidth, profile.CssViewportHeight)));
    }

    [Fact]
    public void DisplayNamesShowTheMobileFlagAtRatioOneAndTheCssSizeOtherwise()
    {
        Assert.Equal("Phone (390 × 844, mobile)", new DeviceProfile("Phone", 390, 844, 1.0, true).DisplayName);
        // 1668 / 2 = 834 and 2420 / 2 = 1210. At ratio 1.0 the CSS size equals the device size, so
        // only the mobile flag is shown.
        Assert.Equal("Tab (1668 × 2420 @2x → 834 × 1210 CSS)", new DeviceProfile("Tab", 1668, 2420, 2.0, true).DisplayName);
    }
}
