/*
 * Runs a device-emulating browser window in which each tab is a WebView2 control. Its core comes
 * from one shared environment and a per-session profile, and it gets the device metrics, touch
 * mode and user agent read from the settings at construction. _browserCores maps each control to
 * its initialized core, and handlers find the selected tab's core through it, so a tab whose
 * initialization has not finished is ignored. Closing takes two passes: OnClosing cancels the
 * first request, ConfirmCloseAsync saves or ends the session and calls Close again with approval
 * set, and OnClosed then deletes a discarded profile and disposes the tabs. The window and taskbar
 * icon follow the active tab's favicon, and a request counter drops stale loads.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Clipboard = System.Windows.Clipboard;

namespace Renromex.ViewPort;

public partial class BrowserWindow : Window
{
    /// <summary>
    /// Parameter object for the Emulation.setDeviceMetricsOverride DevTools call. The
    /// JsonPropertyName attributes supply the camelCase field names the protocol expects, which the
    /// default serializer would otherwise write as PascalCase property names.
    /// </summary>
    private sealed record DeviceMetricsOverride(
        [property: System.Text.Json.Serialization.JsonPropertyName("width")]
        int Width,
        [property: System.Text.Json.Serialization.JsonPropertyName("height")]
        int Height,
        [property: System.Text.Json.Serialization.JsonPropertyName("deviceScaleFactor")]
        double DeviceScaleFactor,
        [property: System.Text.Json.Serialization.JsonPropertyName("mobile")]
        bool Mobile,
        [property: System.Text.Json.Serialization.JsonPropertyName("screenWidth")]
        int ScreenWidth,
        [property: System.Text.Json.Serialization.JsonPropertyName("screenHeight")]
        int ScreenHeight,
        [property: System.Text.Json.Serialization.JsonPropertyName("positionX")]
        int PositionX,
        [property: System.Text.Json.Serialization.JsonPropertyName("positionY")]
        int PositionY);

    /// <summary>
    /// Parameter object for Emulation.setTouchEmulationEnabled, serialized with the protocol's
    /// camelCase field names.
    /// </summary>
    private sealed record TouchEmulation(
        [property: System.Text.Json.Serialization.JsonPropertyName("enabled")]
        bool Enabled,
        [property: System.Text.Json.Serialization.JsonPropertyName("maxTouchPoints")]
        int MaxTouchPoints);

    /// <summary>
    /// One WebView2 environment is shared by every window in the process. Lazy creates it on first
    /// use, and later callers await the same task. A faulted task, or an exception thrown while
    /// starting it, stays cached, so creation is not attempted again.
    /// </summary>
    private static readonly Lazy<Task<CoreWebView2Environment>> BrowserEnvironment =
        new(CreateBrowserEnvironmentAsync);

    /// <summary>
    /// May be null. Icon storage, session saving and the relaunch command all skip themselves when
    /// it is.
    /// </summary>
    private readonly ViewportLaunch? _launch;
    /// <summary>
    /// Names the WebView2 profile Viewport-{id}, so all tabs of this window share cookies and
    /// storage. It is also the fallback taskbar id when there is no launch.
    /// </summary>
    private readonly Guid _sessionId;
    private string? _taskbarIconPath;
    private readonly ImageSource _defaultIcon;
    /// <summary>
    /// Taken from the first tab whose core finishes initializing. It is used for cookie capture and
    /// for deletion on discard.
    /// </summary>
    private CoreWebView2Profile? _profile;
    /// <summary>
    /// Holds only initialized tabs. An entry is added after EnsureCoreWebView2Async and removed by
    /// DisposeBrowser, so a lookup that misses means the tab is still starting or is gone.
    /// </summary>
    private readonly Dictionary<WebView2, CoreWebView2> _browserCores = [];
    /// <summary>
    /// _closed is set in OnClosed and stops async continuations from touching a closed window.
    /// _closeApproved lets the next OnClosing through. _closingSession prevents a second dialog
    /// while one is pending. _destroySession tells OnClosed to delete the profile.
    /// </summary>
    private bool _closed;
    private bool _closeApproved;
    private bool _closingSession;
    private bool _destroySession;
    /// <summary>
    /// Incremented for each icon update. A load that finishes with an older number is discarded.
    /// </summary>
    private int _iconRequest;
    private readonly Uri _startUri;
    /// <summary>
    /// Physical sizes are device pixels, and viewport sizes are the CSS pixels derived from them
    /// with the pixel ratio. Rotate swaps both pairs together, so the two pairs stay in step.
    /// </summary>
    private int _physicalWidth;
    private int _physicalHeight;
    private int _viewportWidth;
    private int _viewportHeight;
    private readonly double _devicePixelRatio;
    private readonly bool _isMobile;
    private readonly string _userAgent;
    /// <summary>
    /// Uses the launch id when there is one, otherwise the session id, written in N format (32 hex
    /// digits, no hyphens).
    /// </summary>
    private string TaskbarId => $"Renromex.ViewPort.Session.{_launch?.Id ?? _sessionId:N}";

    /// <summary>
    /// Starts a new session from the settings under a freshly generated launch id.
    /// </summary>
    public BrowserWindow(SimulatorSettings settings)
        : this(settings, ViewportLaunch.Open(Guid.NewGuid(), settings))
    {
    }

    internal BrowserWindow(SimulatorSettings settings, ViewportLaunch? launch)
    {
        InitializeComponent();
        _launch = launch;
        _sessionId = launch?.ProfileId ?? Guid.NewGuid();
        _defaultIcon = Icon;
        Title = $"{settings.Title} — Renromex ViewPort";
        // A positive saved size overrides the settings' size, so a restored session reopens in the
        // orientation it was saved in.
        _physicalWidth = launch?.Saved?.Width is > 0 ? launch.Saved.Width : settings.ViewportWidth;
        _physicalHeight = launch?.Saved?.Height is > 0 ? launch.Saved.Height : settings.ViewportHeight;
        _viewportWidth = DeviceMetrics.ToCssPixels(_physicalWidth, settings.DevicePixelRatio);
        _viewportHeight = DeviceMetrics.ToCssPixels(_physicalHeight, settings.DevicePixelRatio);
        _devicePixelRatio = settings.DevicePixelRatio;
        _isMobile = settings.IsMobile;
        _userAgent = settings.UserAgent;
        // new Uri throws UriFormatException for a relative or malformed address, so settings.Url
        // must be absolute.
        _startUri = new Uri(settings.Url);
        // Needs the size fields set above. It also lays out the toolbar for the current width.
        UpdateViewportInfo();
        Loaded += BrowserWindow_Loaded;
    }

    /// <summary>
    /// Reopens the saved session's http and https tabs in order, or the start page when none is
    /// left or there is no saved session. The saved cookies go back into the shared profile once
    /// the first tab's core exists, before any tab navigates.
    /// </summary>
    private async void BrowserWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            SavedViewport? saved = _launch?.Saved;
            Uri[] pages = saved?.Tabs.Select(TryWebsiteUri).OfType<Uri>().ToArray() ?? [];
            if (pages.Length == 0)
                pages = [_startUri];
            for (int index = 0; index < pages.Length; index++)
            {
                WebView2 browser = AddTab(pages[index].Host);
                await InitializeBrowserAsync(browser);
                if (index == 0 && saved is not null)
                    ViewportSessionCookies.Restore(browser.CoreWebView2.Profile.CookieManager, saved.SessionCookies);
                browser.CoreWebView2.Navigate(pages[index].AbsoluteUri);
            }

            // ActiveTab counts saved pages; out of range, the last tab added stays selected.
            if (saved is not null && BrowserTabs.Items.OfType<TabItem>().ElementAtOrDefault(saved.ActiveTab) is { } active)
                BrowserTabs.SelectedItem = active;
        }
        catch (ObjectDisposedException)
        {
            // The window closed or the tab was removed while it started.
        }
        catch (Exception ex)
        {
            ShowBrowserError(ex, "The browser could not open the page or restore the saved session.");
        }
    }

    /// <summary>
    /// Runs once the native handle exists, which the taskbar identity calls need.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        string? displayIcon = null;
        if (_launch is not null)
        {
            try
            {
                // If the launch has no icon file yet, the window's starting icon is written there.
                // For a decoded multi-frame icon, the widest frame is used.
                if (!File.Exists(_launch.IconPath) && _defaultIcon is BitmapSource defaultSource)
                {
                    BitmapSource source = defaultSource is BitmapFrame { Decoder.Frames.Count: > 0 } frame
                        ? frame.Decoder!.Frames.MaxBy(static candidate => candidate.PixelWidth) ?? defaultSource
                        : defaultSource;
                    WebsiteIcon.SaveIco(WebsiteIcon.EncodeIco(source), _launch.IconPath);
                }

                // The bytes are read once and used for both the window icon and the taskbar copy.
                byte[] icon = File.ReadAllBytes(_launch.IconPath);
                using MemoryStream stream = new(icon);
                Icon = WebsiteIcon.DecodeIco(stream);
                _taskbarIconPath = _launch.StoreTaskbarIcon(icon);
                // The ",0" suffix selects the first icon in the file, in the path,index form
                // Windows uses for icon locations.
                displayIcon = _taskbarIconPath + ",0";
            }
            catch (Exception ex) when (WebsiteIcon.IsIconError(ex))
            {
            }
        }

        // The command reopens this session by its launch id. Without a launch, or with an unknown
        // process path, no command is set.
        string? relaunchCommand = _launch is null || Environment.ProcessPath is not { } processPath
            ? null
            : $"\"{processPath}\" --viewport {_launch.Id:N}";
        WindowTaskbarIdentity.Set(
            new WindowInteropHelper(this).Handle,
            TaskbarId,
            relaunchCommand,
            Title,
            displayIcon
        );
    }

    /// <summary>
    /// The first pass is cancelled and hands off to ConfirmCloseAsync. After that method sets
    /// _closeApproved and calls Close again, this pass clears the taskbar identity and lets the
    /// close continue.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // A cancellation set by another handler is respected before any of the session logic runs.
        if (e.Cancel)
            return;

        if (_closeApproved)
        {
            WindowTaskbarIdentity.Set(new WindowInteropHelper(this).Handle, null, null, null, null);
            return;
        }

        e.Cancel = true;
        if (!_closingSession)
        {
            _closingSession = true;
            // The dialog is queued on the dispatcher rather than shown inside OnClosing, so the
            // close request returns first. _closingSession keeps repeated close clicks from
            // queuing more dialogs.
            _ = Dispatcher.InvokeAsync(ConfirmCloseAsync, DispatcherPriority.Normal);
        }
    }

    /// <summary>
    /// async void because it is run from the dispatcher. Only the exception types in the filter
    /// below are caught here.
    /// </summary>
    private async void ConfirmCloseAsync()
    {
        try
        {
            // The window may have closed between queuing and running.
            if (_closed)
                return;

            SessionCloseWindow dialog = new(_launch is not null) { Owner = this };
            // Dismissing the dialog leaves the session open, and finally clears _closingSession so
            // a later close asks again.
            if (dialog.ShowDialog() != true)
                return;

            if (dialog.Choice == SessionCloseChoice.Save && _launch is not null)
            {
                // The window is disabled while the capture awaits the browser, so tabs can't
                // change mid-save.
                IsEnabled = false;
                SavedViewport state = await CaptureSessionAsync();
                _launch.SaveSession(state);
            }
            else
            {
                // Taken for Destroy, and also for Save when there is no launch. The launch ends
                // its session, and OnClosed deletes the profile.
                _launch?.EndSession();
                _destroySession = true;
            }

            _closeApproved = true;
            // Re-enters OnClosing, which now lets the close through.
            Close();
        }
        catch (Exception ex) when (WebsiteIcon.IsIconError(ex) || ex is CryptographicException)
        {
            ShowBrowserError(ex, "Could not close the viewport. The session is still open.");
        }
        finally
        {
            _closingSession = false;
            // After a successful close, _closed is true and the window is left disabled.
            if (!_closed)
                IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds the saved state from the http and https addresses of initialized tabs in tab order,
    /// the active tab's position among them, the physical size, a PNG thumbnail and the profile's
    /// cookies.
    /// </summary>
    private async Task<SavedViewport> CaptureSessionAsync()
    {
        List<string> pages = [];
        int activeIndex = 0;
        CoreWebView2? activeBrowser = GetActiveBrowser();
        foreach (TabItem tab in BrowserTabs.Items.OfType<TabItem>())
        {
            // Tabs still initializing, and tabs whose address is not http or https, are left out,
            // so the page list can be shorter than the tab count.
            if (tab.Content is not WebView2 control || !_browserCores.TryGetValue(control, out CoreWebView2? browser))
                continue;
            Uri? uri = TryWebsiteUri(browser.Source);
            if (uri is null)
                continue;
            // The index counts saved pages, not tabs. For example, tabs [about:blank, A, B
            // (active)] give pages [A, B] and index 1. If the active tab is skipped, the index
            // stays 0.
            if (ReferenceEquals(browser, activeBrowser))
                activeIndex = pages.Count;
            pages.Add(uri.AbsoluteUri);
        }

        byte[]? thumbnail = null;
        if (activeBrowser is not null)
        {
            try
            {
                using MemoryStream preview = new();
                // The capture is bounded to three seconds. If the resulting exception passes
                // IsIconError, the session is saved without a thumbnail; otherwise it reaches
                // ConfirmCloseAsync.
                await activeBrowser.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, preview)
                    .WaitAsync(TimeSpan.FromSeconds(3));
                preview.Position = 0;
                BitmapSource previewBitmap = WebsiteIcon.Decode(preview);
                // Shrinks so the longer side is at most 384 px and never enlarges. A 1170×2532
                // capture gives 384/2532 ≈ 0.152, about 177×384, while a 300×200 capture keeps
                // scale 1.
                double scale = Math.Min(1, 384.0 / Math.Max(previewBitmap.PixelWidth, previewBitmap.PixelHeight));
                PngBitmapEncoder encoder = new();
                encoder.Frames.Add(BitmapFrame.Create(new TransformedBitmap(previewBitmap, new ScaleTransform(scale, scale))));
                using MemoryStream thumbnailStream = new();
                encoder.Save(thumbnailStream);
                thumbnail = thumbnailStream.ToArray();
            }
            catch (Exception ex) when (WebsiteIcon.IsIconError(ex))
            {
            }
        }

        // If no tab ever initialized, there is no profile and no cookies are saved.
        byte[]? cookieState = _profile?.CookieManager is { } cookieManager
            ? await ViewportSessionCookies.SaveAsync(cookieManager)
            : null;
        return new SavedViewport(
            pages.ToArray(),
            activeIndex,
            _physicalWidth,
            _physicalHeight,
            thumbnail,
            cookieState,
            DateTimeOffset.Now
        );
    }

    /// <summary>
    /// Only absolute http or https addresses pass; anything else, including null, yields null.
    /// </summary>
    private static Uri? TryWebsiteUri(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("https" or "http"))
            return null;
        return uri;
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        try
        {
            // The profile is deleted only on discard. These exception kinds are ignored so the
            // tabs below are still disposed.
            if (_destroySession)
                _profile?.Delete();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or NotImplementedException)
        {
        }

        // Each tab's control is disposed and has its core's handlers detached.
        foreach (TabItem tab in BrowserTabs.Items.OfType<TabItem>())
        {
            if (tab.Content is WebView2 browser)
                DisposeBrowser(browser);
        }

        _launch?.Dispose();
        base.OnClosed(e);

        // Main windows reload their saved-session lists after the launch is disposed, so the save
        // or discard just made shows up.
        foreach (MainWindow main in Application.Current.Windows.OfType<MainWindow>())
            main.RefreshSavedSessions();
    }

    /// <summary>
    /// Creates the tab UI and selects it, but the control has no core yet. InitializeBrowserAsync
    /// must run before the tab is usable, and until then it is absent from _browserCores.
    /// </summary>
    private WebView2 AddTab(string title)
    {
        // The control's size equals the CSS viewport size.
        WebView2 browser = new()
        {
            Width = _viewportWidth,
            Height = _viewportHeight
        };

        TextBlock titleText = new()
        {
            Text = title,
            MaxWidth = 180,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Button close = new()
        {
            Content = "×",
            Width = 22,
            Height = 22,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            ToolTip = "Close tab"
        };
        AutomationProperties.SetName(close, "Close tab");
        StackPanel header = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(4, 2, 2, 2)
        };
        header.Children.Add(titleText);
        header.Children.Add(close);

        // Tag holds the title TextBlock, so title updates and crash marks reach it without walking
        // the header.
        TabItem tab = new()
        {
            Header = header,
            Content = browser,
            Tag = titleText
        };
        close.Click += (_, _) => CloseTab(tab);
        BrowserTabs.Items.Add(tab);
        // Selecting raises SelectionChanged before the core exists, so the window icon resets to
        // the default.
        BrowserTabs.SelectedItem = tab;
        return browser;
    }

    /// <summary>
    /// Every await can outlast the tab or the window. The checks after the awaits throw
    /// ObjectDisposedException when the window closed or the tab was removed, so no handlers are
    /// attached to an abandoned control, and callers must catch it.
    /// </summary>
    private async Task InitializeBrowserAsync(WebView2 browser)
    {
        CoreWebView2Environment environment = await BrowserEnvironment.Value;
        ObjectDisposedException.ThrowIf(_closed || !ContainsBrowser(browser), browser);
        CoreWebView2ControllerOptions options = environment.CreateCoreWebView2ControllerOptions();
        // Every tab of this window uses the same profile name and so shares one profile. Windows
        // with other session ids get separate profiles.
        options.ProfileName = $"Viewport-{_sessionId:N}";
        await browser.EnsureCoreWebView2Async(environment, options);
        ObjectDisposedException.ThrowIf(_closed || !ContainsBrowser(browser), browser);
        CoreWebView2 coreWebView = browser.CoreWebView2;
        _profile ??= coreWebView.Profile;
        // From here on, GetActiveBrowser and FindTab can see this tab.
        _browserCores[browser] = coreWebView;
        coreWebView.Settings.AreDefaultContextMenusEnabled = true;
        coreWebView.Settings.AreDevToolsEnabled = true;
        // An empty or whitespace user agent keeps the runtime default.
        if (!string.IsNullOrWhiteSpace(_userAgent))
            coreWebView.Settings.UserAgent = _userAgent;
        await ApplyDeviceEmulationAsync(coreWebView);
        ObjectDisposedException.ThrowIf(_closed || !ContainsBrowser(browser), browser);
        coreWebView.NewWindowRequested += Browser_NewWindowRequested;
        coreWebView.DocumentTitleChanged += Browser_DocumentTitleChanged;
        coreWebView.WindowCloseRequested += Browser_WindowCloseRequested;
        coreWebView.ProcessFailed += Browser_ProcessFailed;
        coreWebView.HistoryChanged += Browser_HistoryChanged;
        coreWebView.FaviconChanged += Browser_FaviconChanged;
        coreWebView.NavigationCompleted += Browser_IconNavigationCompleted;
        // The new tab was selected when added, so the Back button now reflects its core.
        UpdateBackButton();
    }

    private bool ContainsBrowser(WebView2 browser)
    {
        // Compares tab content by reference, so it turns false once the tab is removed.
        return BrowserTabs.Items.OfType<TabItem>().Any(tab => tab.Content == browser);
    }

    /// <summary>
    /// Sends two DevTools calls built from the current fields. The screen size equals the viewport
    /// and the position is 0,0. Touch is on with 5 points for mobile and off with 1 point for
    /// desktop. It runs at initialization and on each rotation.
    /// </summary>
    private async Task ApplyDeviceEmulationAsync(CoreWebView2 coreWebView)
    {
        string metrics = System.Text.Json.JsonSerializer.Serialize(
            new DeviceMetricsOverride(
                _viewportWidth,
                _viewportHeight,
                _devicePixelRatio,
                _isMobile,
                _viewportWidth,
                _viewportHeight,
                0,
                0
            )
        );
        await coreWebView.CallDevToolsProtocolMethodAsync(
            "Emulation.setDeviceMetricsOverride",
            metrics
        );

        string touch = System.Text.Json.JsonSerializer.Serialize(
            new TouchEmulation(_isMobile, _isMobile ? 5 : 1)
        );
        await coreWebView.CallDevToolsProtocolMethodAsync(
            "Emulation.setTouchEmulationEnabled",
            touch
        );
    }

    /// <summary>
    /// Swaps both size pairs, so 390×844 CSS becomes 844×390, then resizes every tab control and
    /// reapplies emulation to each initialized core. Tabs not yet in _browserCores read the swapped
    /// fields when their initialization reaches emulation.
    /// </summary>
    private async void Rotate_Click(object sender, RoutedEventArgs e)
    {
        (_physicalWidth, _physicalHeight) = (_physicalHeight, _physicalWidth);
        (_viewportWidth, _viewportHeight) = (_viewportHeight, _viewportWidth);
        UpdateViewportInfo();

        try
        {
            // Tabs are handled one after another. An exception stops the remaining tabs and shows
            // a single error.
            foreach (WebView2 browser in BrowserTabs.Items.OfType<TabItem>().Select(tab => tab.Content).OfType<WebView2>())
            {
                browser.Width = _viewportWidth;
                browser.Height = _viewportHeight;
                if (_browserCores.TryGetValue(browser, out CoreWebView2? coreWebView))
                    await ApplyDeviceEmulationAsync(coreWebView);
            }
        }
        catch (Exception ex)
        {
            ShowBrowserError(ex);
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            CoreWebView2? browser = GetActiveBrowser();
            if (browser?.CanGoBack == true)
                browser.GoBack();
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            UpdateBackButton();
        }
    }

    private async void BrowserTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tabs, so only the
        // TabControl's own change is handled.
        if (_closed || e.Source != BrowserTabs)
            return;

        UpdateBackButton();
        // The icon resets at once so the previous tab's favicon doesn't linger while the new one
        // loads.
        Icon = _defaultIcon;
        await UpdateWindowIconAsync(GetActiveBrowser());
    }

    private async void Browser_FaviconChanged(object? sender, object e)
    {
        // Only the active tab's favicon drives the window icon.
        if (_closed || sender is not CoreWebView2 browser || browser != GetActiveBrowser())
            return;
        await UpdateWindowIconAsync(browser);
    }

    private async void Browser_IconNavigationCompleted(
        object? sender,
        CoreWebView2NavigationCompletedEventArgs e
    )
    {
        // The icon is also re-read after each completed navigation of the active tab.
        if (_closed || sender is not CoreWebView2 browser || browser != GetActiveBrowser())
            return;
        await UpdateWindowIconAsync(browser);
    }

    private async Task UpdateWindowIconAsync(CoreWebView2? browser)
    {
        // For example, selecting tab A takes request 1 and selecting B before A's icon arrives
        // takes 2. A's load then returns with 1 ≠ 2 and is dropped.
        int request = ++_iconRequest;
        BitmapSource? bitmap = browser is null
            ? null
            : await WebsiteIcon.LoadAsync(browser);

        if (_closed || request != _iconRequest)
            return;

        // Without a favicon the default icon is shown. The taskbar artwork is reset only when a
        // browser exists, so switching to a tab still initializing leaves the taskbar icon as it
        // was.
        if (bitmap is null || browser is null)
        {
            Icon = _defaultIcon;
            if (browser is not null)
                UpdateTaskbarArtwork(null);
            return;
        }

        try
        {
            // The bitmap is encoded to ICO bytes once and reused for both the window and the
            // taskbar.
            byte[] icon = WebsiteIcon.EncodeIco(bitmap);
            using MemoryStream stream = new(icon);
            Icon = WebsiteIcon.DecodeIco(stream);
            UpdateTaskbarArtwork(icon);
        }
        catch (Exception ex) when (WebsiteIcon.IsIconError(ex))
        {
            Icon = _defaultIcon;
        }
    }

    /// <summary>
    /// With null bytes, the process executable becomes the display icon; otherwise the bytes are
    /// stored through the launch. If the result equals the current path, nothing is refreshed.
    /// After a refresh, the bytes are also written to the launch's icon file, and NotifyIconChanged
    /// runs when SaveIco returns true.
    /// </summary>
    private void UpdateTaskbarArtwork(byte[]? icon)
    {
        if (_launch is null)
            return;

        try
        {
            string? displayIcon = icon is null
                ? Environment.ProcessPath
                : _launch.StoreTaskbarIcon(icon);
            if (displayIcon is null || displayIcon == _taskbarIconPath)
                return;

            WindowTaskbarIdentity.RefreshIcon(
                new WindowInteropHelper(this).Handle,
                TaskbarId,
                displayIcon
            );
            _taskbarIconPath = displayIcon;
            if (icon is not null && WebsiteIcon.SaveIco(icon, _launch.IconPath))
                WindowTaskbarIdentity.NotifyIconChanged(_launch.IconPath);
        }
        catch (Exception ex) when (WebsiteIcon.IsIconError(ex))
        {
        }
    }

    private void Browser_HistoryChanged(object? sender, object e)
    {
        // Only history changes of the active tab affect the Back button.
        if (sender == GetActiveBrowser())
            UpdateBackButton();
    }

    private void UpdateBackButton()
    {
        try
        {
            // If reading CanGoBack throws one of the caught types, the button is disabled.
            BackButton.IsEnabled = GetActiveBrowser()?.CanGoBack == true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            BackButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Clears the disk cache of the active tab's profile, which all tabs of this window share.
    /// Afterwards it reloads only that tab, and only if the tab is still open after the await.
    /// </summary>
    private async void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        CoreWebView2? coreWebView = GetActiveBrowser();
        if (coreWebView is null)
            return;

        ClearCacheButton.IsEnabled = false;
        try
        {
            await coreWebView.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
            if (FindTab(coreWebView) is not null)
                coreWebView.Reload();
        }
        catch (Exception ex)
        {
            // No message is shown once the window has unloaded.
            if (IsLoaded)
                ShowBrowserError(ex, "Could not clear the cache or reload the tab.");
        }
        finally
        {
            ClearCacheButton.IsEnabled = true;
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // An InvalidOperationException from Reload marks the tab as stopped instead of showing an
        // error.
        if (BrowserTabs.SelectedItem is TabItem tab
            && tab.Content is WebView2 control
            && _browserCores.TryGetValue(control, out CoreWebView2? coreWebView))
        {
            try
            {
                coreWebView.Reload();
            }
            catch (InvalidOperationException)
            {
                MarkTabAsCrashed(coreWebView);
            }
        }
    }

    private void Screenshot_Click(object sender, RoutedEventArgs e)
    {
        if (GetActiveBrowser() is null)
            return;
        // Opening the menu from code doesn't set its target the way a right click does, so the
        // target is set here to place the menu at the button.
        ScreenshotButton.ContextMenu!.PlacementTarget = ScreenshotButton;
        ScreenshotButton.ContextMenu.IsOpen = true;
    }

    private async void ScreenshotCurrentView_Click(object sender, RoutedEventArgs e)
    {
        await CaptureScreenshotAsync(fullPage: false, copyToClipboard: false);
    }

    private async void ScreenshotFullPage_Click(object sender, RoutedEventArgs e)
    {
        await CaptureScreenshotAsync(fullPage: true, copyToClipboard: false);
    }

    private async void CopyCurrentView_Click(object sender, RoutedEventArgs e)
    {
        await CaptureScreenshotAsync(fullPage: false, copyToClipboard: true);
    }

    private async void CopyFullPage_Click(object sender, RoutedEventArgs e)
    {
        await CaptureScreenshotAsync(fullPage: true, copyToClipboard: true);
    }

    /// <summary>
    /// The disabled button doubles as a busy flag, so a second request while one runs returns at
    /// once. The image is captured into memory first, then goes to the clipboard or to a chosen PNG
    /// file.
    /// </summary>
    private async Task CaptureScreenshotAsync(bool fullPage, bool copyToClipboard)
    {
        if (!ScreenshotButton.IsEnabled || GetActiveBrowser() is not { } browser)
            return;

        ScreenshotButton.IsEnabled = false;
        try
        {
            using MemoryStream image = new();
            if (fullPage)
                await CaptureFullPageAsync(browser, image);
            else
                await browser.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
            // The window may have closed during the capture, in which case nothing more is done.
            if (!IsLoaded)
                return;

            // Rewinds so the clipboard decoder or the file copy reads from the start.
            image.Position = 0;
            if (copyToClipboard)
            {
                CopyScreenshotToClipboard(image);
                return;
            }

            // The default name gets "-full-page" for full captures plus a local yyyyMMdd-HHmmss
            // timestamp.
            SaveFileDialog dialog = new()
            {
                Title = fullPage ? "Save full-page screenshot" : "Save current-view screenshot",
                FileName = $"ViewPort{(fullPage ? "-full-page" : "")}-{DateTime.Now:yyyyMMdd-HHmmss}.png",
                DefaultExt = ".png",
                Filter = "PNG image (*.png)|*.png"
            };
            // Cancelling the dialog writes nothing.
            if (dialog.ShowDialog(this) == true)
            {
                await using FileStream file = File.Create(dialog.FileName);
                await image.CopyToAsync(file);
            }
        }
        catch (Exception ex)
        {
            if (IsLoaded)
            {
                ShowBrowserError(
                    ex,
                    copyToClipboard
                        ? "Could not copy the screenshot to the clipboard."
                        : "Could not capture or save the screenshot."
                );
            }
        }
        finally
        {
            ScreenshotButton.IsEnabled = true;
        }
    }

    private static void CopyScreenshotToClipboard(Stream image)
    {
        // OnLoad decodes all pixels before returning, so the bitmap no longer depends on the
        // stream the caller disposes afterwards.
        BitmapSource source = BitmapFrame.Create(
            image,
            BitmapCreateOptions.None,
            BitmapCacheOption.OnLoad
        );
        Clipboard.SetImage(source);
    }

    /// <summary>
    /// Clip rectangle for Page.captureScreenshot, serialized with the protocol's field names. Scale
    /// is always sent as 1.
    /// </summary>
    private sealed record LayoutViewport(
        [property: System.Text.Json.Serialization.JsonPropertyName("x")] double X,
        [property: System.Text.Json.Serialization.JsonPropertyName("y")] double Y,
        [property: System.Text.Json.Serialization.JsonPropertyName("width")] double Width,
        [property: System.Text.Json.Serialization.JsonPropertyName("height")] double Height,
        [property: System.Text.Json.Serialization.JsonPropertyName("scale")] int Scale
    );

    /// <summary>
    /// captureBeyondViewport is true so content outside the visible area is included in the image.
    /// </summary>
    private sealed record FullPageScreenshotRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("format")] string Format,
        [property: System.Text.Json.Serialization.JsonPropertyName("fromSurface")] bool FromSurface,
        [property: System.Text.Json.Serialization.JsonPropertyName("captureBeyondViewport")] bool CaptureBeyondViewport,
        [property: System.Text.Json.Serialization.JsonPropertyName("clip")] LayoutViewport Clip
    );

    /// <summary>
    /// Uses cssContentSize from Page.getLayoutMetrics as the clip, rounding width and height up so
    /// a 1280.4-wide page clips at 1281 and loses no edge. The base64 "data" field of the reply is
    /// decoded and written out. GetProperty throws KeyNotFoundException on a missing field, which
    /// the caller reports.
    /// </summary>
    private static async Task CaptureFullPageAsync(CoreWebView2 browser, Stream destination)
    {
        string metricsJson = await browser.CallDevToolsProtocolMethodAsync(
            "Page.getLayoutMetrics",
            "{}"
        );
        using JsonDocument metrics = JsonDocument.Parse(metricsJson);
        JsonElement content = metrics.RootElement.GetProperty("cssContentSize");
        LayoutViewport clip = new(
            content.GetProperty("x").GetDouble(),
            content.GetProperty("y").GetDouble(),
            Math.Ceiling(content.GetProperty("width").GetDouble()),
            Math.Ceiling(content.GetProperty("height").GetDouble()),
            1
        );
        FullPageScreenshotRequest request = new("png", true, true, clip);
        string screenshotJson = await browser.CallDevToolsProtocolMethodAsync(
            "Page.captureScreenshot",
            System.Text.Json.JsonSerializer.Serialize(request)
        );
        using JsonDocument result = JsonDocument.Parse(screenshotJson);
        byte[] bytes = result.RootElement.GetProperty("data").GetBytesFromBase64();
        await destination.WriteAsync(bytes);
    }

    /// <summary>
    /// Null when nothing is selected or when the selected tab is still initializing.
    /// </summary>
    private CoreWebView2? GetActiveBrowser()
    {
        return BrowserTabs.SelectedItem is TabItem { Content: WebView2 control } tab
            && _browserCores.TryGetValue(control, out CoreWebView2? browser)
            ? browser
            : null;
    }

    /// <summary>
    /// Below 680 CSS px the toolbar docks above the text, left-aligned, with a MaxWidth of the
    /// width minus 18 but at least 210. A width of 390 gives 372 and a width of 200 gives 210.
    /// Wider viewports dock the toolbar right with no limit.
    /// </summary>
    private void UpdateViewportInfo()
    {
        bool compact = _viewportWidth < 680;
        DockPanel.SetDock(ToolbarActions, compact ? Dock.Top : Dock.Right);
        ToolbarActions.HorizontalAlignment = compact
            ? System.Windows.HorizontalAlignment.Left
            : System.Windows.HorizontalAlignment.Right;
        ToolbarActions.MaxWidth = compact ? Math.Max(210, _viewportWidth - 18) : double.PositiveInfinity;

        string deviceKind = _isMobile ? "Mobile / touch" : "Desktop";
        // The 0.## format drops trailing zeros, so a ratio of 3 shows as "@3x" and 1.5 as "@1.5x".
        ViewportInfoTextBlock.Text = $"{_viewportWidth} × {_viewportHeight} CSS px · "
            + $"{_physicalWidth} × {_physicalHeight} physical · @{_devicePixelRatio:0.##}x · {deviceKind}";
    }

    private static Task<CoreWebView2Environment> CreateBrowserEnvironmentAsync()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string root = Path.Combine(localAppData, "Renromex ViewPort", "WebView2");
        // Uses the first existing folder of three candidates under LocalApplicationData, or the
        // Renromex ViewPort folder when none exists. All profiles live under this folder.
        string userDataFolder = new[]
            {
                root,
                Path.Combine(localAppData, "ViewRig", "WebView2"),
                Path.Combine(localAppData, "DeviceSim", "WebView2")
            }
            .FirstOrDefault(Directory.Exists) ?? root;
        Directory.CreateDirectory(userDataFolder);
        return CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
    }

    /// <summary>
    /// The deferral keeps the runtime waiting while a tab is created and initialized, and assigning
    /// NewWindow hands the popup's content to that tab's core. Handled is set on failure too, so no
    /// separate window opens. The deferral is completed in finally.
    /// </summary>
    private async void Browser_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        CoreWebView2Deferral? deferral = null;
        try
        {
            deferral = e.GetDeferral();
            // The tab's title starts as the target host, or "New tab" when the URI isn't absolute.
            WebView2 browser = AddTab(Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri) ? uri.Host : "New tab");
            // The control's Parent is the TabItem from AddTab while the tab is open, so this fails
            // once the tab is removed.
            ObjectDisposedException.ThrowIf(_closed || !BrowserTabs.Items.Contains(browser.Parent), browser);
            await InitializeBrowserAsync(browser);
            ObjectDisposedException.ThrowIf(_closed || !BrowserTabs.Items.Contains(browser.Parent), browser);
            e.NewWindow = browser.CoreWebView2;
            e.Handled = true;
        }
        catch (Exception ex)
        {
            e.Handled = true;
            ShowBrowserError(ex);
        }
        finally
        {
            deferral?.Complete();
        }
    }

    private void Browser_DocumentTitleChanged(object? sender, object e)
    {
        if (sender is not CoreWebView2 browser)
            return;

        TextBlock? title = FindTab(browser)?.Tag as TextBlock;
        // A blank document title falls back to "New tab".
        if (title is not null)
            title.Text = string.IsNullOrWhiteSpace(browser.DocumentTitle) ? "New tab" : browser.DocumentTitle;
    }

    private void Browser_WindowCloseRequested(object? sender, object e)
    {
        // A page closing its own window closes its tab, or the whole window when it is the last
        // tab.
        if (sender is CoreWebView2 browser && FindTab(browser) is TabItem tab)
            CloseTab(tab);
    }

    private void Browser_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        if (sender is not CoreWebView2 browser)
            return;

        MarkTabAsCrashed(browser);

        if (browser == GetActiveBrowser())
            BackButton.IsEnabled = false;
    }

    private void MarkTabAsCrashed(CoreWebView2 coreWebView)
    {
        // The tab stays open with its title replaced, and its core stays in the map.
        if (FindTab(coreWebView)?.Tag is TextBlock title)
            title.Text = "Tab stopped — close and reopen";
    }

    private TabItem? FindTab(CoreWebView2 coreWebView)
    {
        // Finds a core's tab through the map. Returns null for a tab that was removed or never
        // initialized.
        return BrowserTabs.Items.OfType<TabItem>().FirstOrDefault(tab =>
            tab.Content is WebView2 control
            && _browserCores.TryGetValue(control, out CoreWebView2? browser)
            && browser == coreWebView);
    }

    private void CloseTab(TabItem tab)
    {
        // Closing the last tab closes the window instead, through the confirmation in OnClosing.
        // If that is dismissed, the tab stays.
        if (BrowserTabs.Items.Count == 1)
        {
            Close();
            return;
        }

        BrowserTabs.Items.Remove(tab);
        if (tab.Content is WebView2 browser)
            DisposeBrowser(browser);
    }

    /// <summary>
    /// Detaches all seven handlers InitializeBrowserAsync attached, then disposes the control, so
    /// events from a dying core no longer reach this window. A control that never initialized is
    /// only disposed.
    /// </summary>
    private void DisposeBrowser(WebView2 browser)
    {
        if (_browserCores.Remove(browser, out CoreWebView2? coreWebView))
        {
            try
            {
                coreWebView.NewWindowRequested -= Browser_NewWindowRequested;
                coreWebView.DocumentTitleChanged -= Browser_DocumentTitleChanged;
                coreWebView.WindowCloseRequested -= Browser_WindowCloseRequested;
                coreWebView.ProcessFailed -= Browser_ProcessFailed;
                coreWebView.HistoryChanged -= Browser_HistoryChanged;
                coreWebView.FaviconChanged -= Browser_FaviconChanged;
                coreWebView.NavigationCompleted -= Browser_IconNavigationCompleted;
            }
            catch (Exception ex) when (ex is InvalidOperationException or COMException)
            {
            }
        }

        try
        {
            browser.Dispose();
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
        }
    }

    /// <summary>
    /// Shows a modal error owned by this window, with the exception message beneath the given text.
    /// The default text belongs to the new-tab path.
    /// </summary>
    private void ShowBrowserError(Exception ex, string message = "The browser could not open the new tab.")
    {
        MessageBox.Show(this, message + "\n\n" + ex.Message, "Renromex ViewPort",
            MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
