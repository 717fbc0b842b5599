/*
 * Runs the launch page. It loads saved settings into the profile picker and input fields, checks
 * those fields into a SimulatorSettings, and writes device profiles back through SettingsStore
 * before it opens a BrowserWindow. Sessions from ViewportLaunch.ListSaved become clickable cards,
 * rebuilt on construction and on every activation. The _isRefreshingProfiles flag keeps combo-box
 * reloads done in code from persisting settings as if the user had picked a profile.
 */
using System;
using System.IO;
using System.Windows;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

namespace Renromex.ViewPort;

/// <summary>Start page that captures the target website and device metrics.</summary>
public partial class MainWindow : Window
{
/// <summary>
/// Set only while RefreshProfileList rebinds the combo box, so the SelectionChanged events that
/// rebinding raises do not save settings.
/// </summary>
private bool _isRefreshingProfiles;
/// <summary>
/// Working copy that every edit changes in place and then saves whole; LoadSettings replaces it
/// with whatever SettingsStore.Load returns.
/// </summary>
private AppSettings _appSettings = AppSettings.CreateDefault();

public MainWindow()
{
InitializeComponent();
LoadSettings();
RefreshSavedSessions();
}

protected override void OnActivated(EventArgs e)
{
base.OnActivated(e);
// Refreshing on each activation picks up changes to saved sessions made while another window was
// active.
RefreshSavedSessions();
}

internal void RefreshSavedSessions()
{
try
{
var sessions = new List<SavedSessionCard>();
foreach (var entry in ViewportLaunch.ListSaved())
{
var session = entry.Session;
// The window icon is the fallback when a session has no thumbnail bytes or they fail to decode.
ImageSource thumbnail = Icon;
if (session.Thumbnail is { Length: > 0 } bytes)
{
try
{
using var stream = new MemoryStream(bytes);
thumbnail = WebsiteIcon.Decode(stream);
}
catch (Exception exception) when (WebsiteIcon.IsIconError(exception))
{
// Use the app icon for unreadable saved thumbnails.
}
}

// ElementAtOrDefault gives null when ActiveTab is out of range (for example, ActiveTab 3 with two
// tabs), so the card falls back to the URL in the session's settings.
var address = session.Tabs.ElementAtOrDefault(session.ActiveTab) ?? entry.Settings.Url;
var website = Uri.TryCreate(address, UriKind.Absolute, out var uri)
? uri.Host
: address;
sessions.Add(new SavedSessionCard(entry.Id, entry.Settings.Title, website, thumbnail));
}

SavedSessionsList.ItemsSource = sessions;
// With no sessions the whole card is hidden; on a swallowed IO or access error the previous list
// and visibility stay as they were.
SavedSessionsCard.Visibility = sessions.Count == 0
? Visibility.Collapsed
: Visibility.Visible;
}
catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
{
// A transient profile read should not block the main launch page.
}
}

private void OpenSavedSession_Click(object sender, RoutedEventArgs e)
{
// The item template binds Tag to the session Id; clicks from any other sender are ignored.
if (sender is not Button { Tag: Guid id }) return;
var launch = ViewportLaunch.Open(id);
// A null launch is reported, and the list is reloaded so the stale card can disappear.
if (launch is null)
{
ShowStatus("This session is already open or is no longer available.", true);
RefreshSavedSessions();
return;
}
ShowStatus(string.Empty, false);
new BrowserWindow(launch.Settings, launch).Show();
}

private void About_Click(object sender, RoutedEventArgs e)
{
new AboutWindow { Owner = this }.ShowDialog();
}

private void LoadSettings()
{
_appSettings = SettingsStore.Load();
UrlTextBox.Text = _appSettings.Url;
// The saved title picks the profile, with the first profile as the fallback.
RefreshProfileList(_appSettings.SelectedProfileTitle);
}

private void RefreshProfileList(string selectedTitle)
{
_isRefreshingProfiles = true;
// Clearing ItemsSource first forces a rebind even though the same list instance, edited in place,
// is assigned again.
ProfileComboBox.ItemsSource = null;
ProfileComboBox.ItemsSource = _appSettings.Profiles;
// Titles match case-insensitively; with no match the first profile is used, and with an empty list
// nothing is selected and the fields keep their text.
ProfileComboBox.SelectedItem = _appSettings.Profiles
.FirstOrDefault(profile => string.Equals(profile.Title, selectedTitle, StringComparison.OrdinalIgnoreCase))
?? _appSettings.Profiles.FirstOrDefault();
_isRefreshingProfiles = false;

if (ProfileComboBox.SelectedItem is DeviceProfile selected)
{
// Called directly because the flag stopped the SelectionChanged handler from applying the profile.
ApplyProfile(selected);
}
}

private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
if (_isRefreshingProfiles || ProfileComboBox.SelectedItem is not DeviceProfile selected)
{
return;
}

ApplyProfile(selected);
_appSettings.SelectedProfileTitle = selected.Title;
// The current URL text is persisted along with the chosen profile, without validation.
_appSettings.Url = UrlTextBox.Text.Trim();
SettingsStore.Save(_appSettings);
ShowStatus(string.Empty, false);
}

private void ApplyProfile(DeviceProfile profile)
{
TitleTextBox.Text = profile.Title;
WidthTextBox.Text = profile.ViewportWidth.ToString();
HeightTextBox.Text = profile.ViewportHeight.ToString();
// Formatted invariantly with up to two decimals, so 2.0 shows as "2" and 1.5 as "1.5".
PixelRatioComboBox.Text = profile.DevicePixelRatio.ToString("0.##", CultureInfo.InvariantCulture);
MobileCheckBox.IsChecked = profile.IsMobile;
UserAgentTextBox.Text = profile.UserAgent;
// Refreshes the preview once every field is set, instead of relying on the controls' change
// events.
UpdateEffectiveViewportPreview();
}

private void SaveProfile_Click(object sender, RoutedEventArgs e)
{
if (!TryReadInputs(out var settings, out var error))
{
ShowStatus(error, true);
return;
}

SaveProfile(settings);
ShowStatus($"Saved device ‘{settings.Title}’.", false);
}

private void OpenSimulator_Click(object sender, RoutedEventArgs e)
{
if (!TryReadInputs(out var settings, out var error))
{
ShowStatus(error, true);
return;
}

// Opening the simulator also persists the device it uses.
SaveProfile(settings);
ShowStatus(string.Empty, false);
new BrowserWindow(settings).Show();
}

private void SaveProfile(SimulatorSettings settings)
{
var profile = new DeviceProfile(
settings.Title,
settings.ViewportWidth,
settings.ViewportHeight,
settings.DevicePixelRatio,
settings.IsMobile,
settings.UserAgent);

// Profiles are keyed by title case-insensitively: saving "Pixel 7" when "pixel 7" exists replaces
// that entry, and the stored title takes the new casing.
var existingIndex = _appSettings.Profiles.FindIndex(existing =>
string.Equals(existing.Title, profile.Title, StringComparison.OrdinalIgnoreCase));

if (existingIndex >= 0)
{
_appSettings.Profiles[existingIndex] = profile;
}
else
{
_appSettings.Profiles.Add(profile);
}

_appSettings.Url = settings.Url;
_appSettings.SelectedProfileTitle = profile.Title;
SettingsStore.Save(_appSettings);
// Reloading the list selects the saved profile and applies it to the fields again.
RefreshProfileList(profile.Title);
}

private void DeleteProfile_Click(object sender, RoutedEventArgs e)
{
if (ProfileComboBox.SelectedItem is not DeviceProfile selected)
{
return;
}

// Keeps at least one profile, so RefreshProfileList always has something to select.
if (_appSettings.Profiles.Count == 1)
{
ShowStatus("At least one saved device is required.", true);
return;
}

_appSettings.Profiles.Remove(selected);
// The first remaining profile becomes the new selection.
var replacement = _appSettings.Profiles[0];
_appSettings.SelectedProfileTitle = replacement.Title;
_appSettings.Url = UrlTextBox.Text.Trim();
SettingsStore.Save(_appSettings);
RefreshProfileList(replacement.Title);
ShowStatus($"Deleted device ‘{selected.Title}’.", false);
}

private bool TryReadInputs(out SimulatorSettings settings, out string error)
{
// Callers read settings only when the method returns true.
settings = null!;

var title = TitleTextBox.Text.Trim();
if (string.IsNullOrWhiteSpace(title))
{
error = "Enter an app title / device name.";
return false;
}

var urlText = UrlTextBox.Text.Trim();
if (!urlText.Contains("://", StringComparison.Ordinal))
{
urlText = "https://" + urlText;
}

// Because && binds tighter than ||, this fails when parsing fails or when the scheme is neither
// http nor https.
if (!Uri.TryCreate(urlText, UriKind.Absolute, out var address)
|| address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)
{
error = "Enter a valid HTTP or HTTPS website address.";
return false;
}

if (!int.TryParse(WidthTextBox.Text, out var width) || width is < 200 or > 7680)
{
error = "Viewport width must be a whole number from 200 to 7680.";
return false;
}

if (!int.TryParse(HeightTextBox.Text, out var height) || height is < 200 or > 4320)
{
error = "Viewport height must be a whole number from 200 to 4320.";
return false;
}

var ratioText = PixelRatioComboBox.Text.Trim();
// Invariant culture is tried first so "1.5" always parses; the current culture then accepts forms
// such as "1,5" where comma is the decimal mark. The range check applies once either parse has
// succeeded.
if (!double.TryParse(ratioText, NumberStyles.Float, CultureInfo.InvariantCulture, out var pixelRatio)
&& !double.TryParse(ratioText, NumberStyles.Float, CultureInfo.CurrentCulture, out pixelRatio)
|| pixelRatio is < 0.5 or > 4)
{
error = "Device pixel ratio must be a number from 0.5 to 4.";
return false;
}

UrlTextBox.Text = address.AbsoluteUri;
PixelRatioComboBox.Text = pixelRatio.ToString("0.##", CultureInfo.InvariantCulture);
settings = new SimulatorSettings(
title,
address.AbsoluteUri,
width,
height,
pixelRatio,
MobileCheckBox.IsChecked == true,
UserAgentTextBox.Text.Trim());
error = string.Empty;
return true;
}

private void ShowStatus(string message, bool isError)
{
StatusTextBlock.Text = message;
StatusTextBlock.Foreground = new SolidColorBrush(isError
? Color.FromRgb(0xB4, 0x23, 0x18)
: Color.FromRgb(0x02, 0x7A, 0x48));
}

private void DeviceMetrics_Changed(object sender, EventArgs e)
{
UpdateEffectiveViewportPreview();
}

/// <summary>Shows the CSS viewport created by the current hardware dimensions and device pixel ratio.</summary>
private void UpdateEffectiveViewportPreview()
{
// Returns quietly while any control it reads is still unassigned, as can happen if change events
// fire during InitializeComponent.
if (EffectiveViewportTextBlock is null
|| WidthTextBox is null
|| HeightTextBox is null
|| PixelRatioComboBox is null)
{
return;
}

// Unlike TryReadInputs there is no range check: any positive ratio gives a preview, and unparsable
// input blanks the text.
if (int.TryParse(WidthTextBox.Text, out var physicalWidth)
&& int.TryParse(HeightTextBox.Text, out var physicalHeight)
&& TryParsePixelRatio(out var pixelRatio)
&& pixelRatio > 0)
{
var cssWidth = DeviceMetrics.ToCssPixels(physicalWidth, pixelRatio);
var cssHeight = DeviceMetrics.ToCssPixels(physicalHeight, pixelRatio);
EffectiveViewportTextBlock.Text = $"Effective CSS viewport: {cssWidth} × {cssHeight}";
}
else
{
EffectiveViewportTextBlock.Text = string.Empty;
}
}

private bool TryParsePixelRatio(out double pixelRatio)
{
var ratioText = PixelRatioComboBox.Text.Trim();
// Uses the same two-culture order as TryReadInputs.
return double.TryParse(ratioText, NumberStyles.Float, CultureInfo.InvariantCulture, out pixelRatio)
|| double.TryParse(ratioText, NumberStyles.Float, CultureInfo.CurrentCulture, out pixelRatio);
}

/// <summary>Stable saved-session data bound by the dedicated launch page.</summary>
private sealed record SavedSessionCard(
Guid Id,
string Title,
string Website,
ImageSource Thumbnail)
{
/// <summary>
/// Bound as both the button's automation name and its tooltip, for example "Reopen Phone,
/// example.com".
/// </summary>
public string AccessibleName => $"Reopen {Title}, {Website}";
}
}
