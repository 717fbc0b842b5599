/*
 * Saves the browser's session-only cookies as JSON encrypted for the current Windows user, and
 * later adds them back to a cookie manager. Also finds a site icon by trying three sources in
 * order: the web app manifest, the page's icon links, then the favicon. The manifest and link
 * sources run a script in the page through DevTools that draws the image onto a 256×256 canvas and
 * returns a PNG, whose header is checked before decoding. Every result has its transparent margins
 * cropped off. EncodeIco packs rendered sizes into an ICO, and SaveIco writes it only when the
 * bytes changed.
 */
namespace Renromex.ViewPort;

using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

internal sealed record SavedViewportEntry(Guid Id, SimulatorSettings Settings, SavedViewport Session);
internal static class ViewportSessionCookies
{
    private sealed record SessionCookie(string Name, string Value, string Domain,
        string Path, bool HttpOnly, bool Secure, CoreWebView2CookieSameSiteKind SameSite);

    /// <summary>
    /// Passing an empty URI asks for cookies of every site. Only cookies with IsSession set are
    /// kept, and the 5-second wait throws TimeoutException. Returns null when there are none, which
    /// Restore treats as nothing to do.
    /// </summary>
    public static async Task<byte[]?> SaveAsync(CoreWebView2CookieManager manager)
    {
        var cookies = await manager.GetCookiesAsync(string.Empty).WaitAsync(TimeSpan.FromSeconds(5));
        var saved = cookies.Where(cookie => cookie.IsSession).Select(cookie =>
            new SessionCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path,
            cookie.IsHttpOnly, cookie.IsSecure, cookie.SameSite)).ToArray();
        if (saved.Length == 0) return null;
        var json = JsonSerializer.SerializeToUtf8Bytes(saved);
        // CurrentUser scope means only the same Windows user can decrypt the data. The plaintext
        // JSON is zeroed even if Protect throws.
        try { return ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    public static void Restore(CoreWebView2CookieManager manager, byte[]? encrypted)
    {
        if (encrypted is null) return;
        // Unprotect throws CryptographicException when the data was made by another user or was
        // altered. That exception is not caught here.
        var json = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
        try
        {
            // A JSON null gives an empty loop rather than an exception.
            foreach (var saved in JsonSerializer.Deserialize<SessionCookie[]>(json) ?? [])
            {
                var cookie = manager.CreateCookie(saved.Name, saved.Value, saved.Domain, saved.Path);
                cookie.IsHttpOnly = saved.HttpOnly;
                cookie.IsSecure = saved.Secure;
                cookie.SameSite = saved.SameSite;
                manager.AddOrUpdateCookie(cookie);
            }
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }
}
internal static class WebsiteIcon
{
    /// <summary>
    /// The order here sets the order of both the ICO directory entries and the image data, largest
    /// first.
    /// </summary>
    private static readonly int[] IconSizes = [256, 128, 64, 48, 32, 24, 16];

    /// <summary>
    /// Tries each source in turn. An exception that passes IsIconError sends it to the next source,
    /// and any other exception propagates. A source whose image is fully transparent also falls
    /// through, because CropVisiblePixels returns null.
    /// </summary>
    public static async Task<BitmapSource?> LoadAsync(CoreWebView2 browser)
    {
        try
        {
            if (await LoadManifestIconAsync(browser) is { } manifestIcon &&
                CropVisiblePixels(manifestIcon) is { } cleanManifestIcon)
                return cleanManifestIcon;
        }
        catch (Exception exception) when (IsIconError(exception)) { }

        try
        {
            // Collects href values of link elements whose rel contains icon, matched
            // case-insensitively. The list is reversed so the last-declared link is tried first. A
            // minimum size of 1 accepts any image that decodes.
            if (await RasterizeAsync(browser, "Array.from(document.querySelectorAll('link[rel~=\"icon\" i][href]'), link => link.href).reverse()", 1)
                is { } pageIcon &&
                CropVisiblePixels(pageIcon) is { } cleanPageIcon)
                return cleanPageIcon;
        }
        catch (Exception exception) when (IsIconError(exception)) { }

        try
        {
            if (string.IsNullOrEmpty(browser.FaviconUri)) return null;
            using var stream = await browser.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
            return CropVisiblePixels(Decode(stream));
        }
        catch (Exception exception) when (IsIconError(exception)) { return null; }
    }

    private static async Task<BitmapSource?> LoadManifestIconAsync(CoreWebView2 browser)
    {
        // The DevTools reply carries the manifest URL and its raw text in data. A missing URL or
        // empty data means there is no usable manifest.
        using var response = JsonDocument.Parse(await browser.CallDevToolsProtocolMethodAsync(
            "Page.getAppManifest", "{}").WaitAsync(TimeSpan.FromSeconds(3)));
        if (!response.RootElement.TryGetProperty("url", out var urlElement) ||
            !Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out var manifestUrl) ||
            !response.RootElement.TryGetProperty("data", out var dataElement) ||
            dataElement.GetString() is not { Length: > 0 } data)
            return null;

        using var manifest = JsonDocument.Parse(data);
        if (!manifest.RootElement.TryGetProperty("icons", out var icons) ||
            icons.ValueKind != JsonValueKind.Array) return null;
        var candidates = new List<(string Url, int Size)>();
        foreach (var icon in icons.EnumerateArray())
        {
            // src is resolved relative to the manifest URL, so a relative path works. Only http
            // and https results are kept.
            if (icon.ValueKind != JsonValueKind.Object ||
                GetString(icon, "src") is not { } source ||
                !Uri.TryCreate(manifestUrl, source, out var iconUrl) ||
                iconUrl.Scheme is not ("http" or "https"))
                continue;
            // A missing purpose counts as any. An icon is kept if any or maskable is listed, so
            // "monochrome" is skipped but "maskable monochrome" is kept. An empty purpose string
            // splits to nothing and is also kept.
            var purposes = (GetString(icon, "purpose") ?? "any")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (purposes.Length > 0 &&
                !purposes.Contains("any", StringComparer.OrdinalIgnoreCase) &&
                !purposes.Contains("maskable", StringComparer.OrdinalIgnoreCase)) continue;
            // Takes the largest listed size, with unreadable entries and a missing list counting
            // as 0. For example, "48x48 192x144" reads as 48 and 144, so the size is 144.
            var size = (GetString(icon, "sizes") ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(ReadIconSize)
                .DefaultIfEmpty()
                .Max();
            candidates.Add((iconUrl.AbsoluteUri, size));
        }
        // The sort is stable, so equal sizes keep manifest order. Duplicates are removed, and at
        // most four URLs are taken, matching the script's own slice.
        var iconUrls = candidates.OrderByDescending(icon => icon.Size)
            .Select(icon => icon.Url).Distinct().Take(4).ToArray();
        if (iconUrls.Length == 0) return null;
        // A JSON string array is also a valid JavaScript array literal, so it can be spliced in as
        // the URL expression.
        return await RasterizeAsync(browser, JsonSerializer.Serialize(iconUrls), 32);
    }

    private static async Task<BitmapSource?> RasterizeAsync(
        CoreWebView2 browser, string urlsExpression, int minimumSize)
    {
        // awaitPromise and returnByValue make Runtime.evaluate return the promise's resolved
        // string as result.value. Cross-origin images request anonymous CORS so the canvas can be
        // read back by toDataURL. Each load races a 1.5-second timer. The first non-null result in
        // list order wins, not the first one to finish.
        var expression = JsonSerializer.Serialize(new
        {
            expression = $$"""
            (async () => {
                const load = async url => {
                    const parsed = new URL(url);
                    if (!['http:', 'https:', 'data:'].includes(parsed.protocol)) throw new Error();
                    const image = new Image();
                    if (parsed.protocol !== 'data:' && parsed.origin !== location.origin) image.crossOrigin = 'anonymous';
                    image.src = url;
                    await image.decode();
                    if (Math.min(image.naturalWidth, image.naturalHeight) < {{minimumSize}}) throw new Error();
                    const canvas = document.createElement('canvas');
                    canvas.width = canvas.height = 256;
                    const scale = 256 / Math.max(image.naturalWidth, image.naturalHeight);
                    const width = image.naturalWidth * scale, height = image.naturalHeight * scale;
                    canvas.getContext('2d').drawImage(image, (256 - width) / 2, (256 - height) / 2, width, height);
                    return canvas.toDataURL('image/png');
                };
                const images = ({{urlsExpression}}).slice(0, 4).map(url => Promise.race([
                    load(url).catch(() => null), new Promise(resolve => setTimeout(() => resolve(null), 1500))
                ]));
                return (await Promise.all(images)).find(Boolean) ?? null;
            })()
            """,
            awaitPromise = true,
            returnByValue = true
        });
        using var response = JsonDocument.Parse(await browser.CallDevToolsProtocolMethodAsync(
            "Runtime.evaluate", expression).WaitAsync(TimeSpan.FromSeconds(3)));
        // Rejects a value that is missing, not a string, longer than 400,000 characters, or not a
        // base64 PNG data URL.
        if (!response.RootElement.TryGetProperty("result", out var result) ||
            GetString(result, "value") is not { Length: <= 400_000 } dataUrl ||
            !dataUrl.StartsWith("data:image/png;base64,", StringComparison.Ordinal))
            return null;
        var bytes = Convert.FromBase64String(dataUrl["data:image/png;base64,".Length..]);
        // In a PNG, bytes 12–15 hold the IHDR chunk type and bytes 16–23 hold the big-endian width
        // and height. Requiring 256×256 confirms the image came from the script's canvas.
        if (bytes.Length < 24 || !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8) ||
            BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4)) != 256 ||
            BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4)) != 256) return null;
        using var stream = new MemoryStream(bytes);
        return Decode(stream);
    }

    private static string? GetString(JsonElement element, string name)
    {
        // TryGetProperty throws InvalidOperationException when element is not an object.
        // LoadAsync's filter covers that exception.
        if (!element.TryGetProperty(name, out var property) ||
            property.ValueKind != JsonValueKind.String) return null;
        return property.GetString();
    }

    /// <summary>
    /// "any" counts as 256. "WxH" gives the smaller side, so "192X96" gives 96. Anything else, such
    /// as "512x", gives 0.
    /// </summary>
    private static int ReadIconSize(string size)
    {
        if (size.Equals("any", StringComparison.OrdinalIgnoreCase)) return 256;
        var dimensions = size.ToLowerInvariant().Split('x');
        return dimensions is [var width, var height] &&
            int.TryParse(width, out var imageWidth) && int.TryParse(height, out var imageHeight)
            ? Math.Min(imageWidth, imageHeight) : 0;
    }
    /// <summary>
    /// OnLoad reads all pixels now, so the caller may dispose the stream right after.
    /// </summary>
    public static BitmapSource Decode(Stream stream) => BitmapFrame.Create(stream,
        BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    public static BitmapSource DecodeIco(Stream stream) => new IconBitmapDecoder(stream,
            BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames.MaxBy(frame => frame.PixelWidth)!;

    private static BitmapSource? CropVisiblePixels(BitmapSource source)
    {
        // Shrinking first caps the pixel scan below at 256×256.
        if (Math.Max(source.PixelWidth, source.PixelHeight) > 256)
            source = Render(source, 256);
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var pixels = new byte[width * height * 4];
        converted.CopyPixels(pixels, width * 4, 0);
        int left = width, top = height, right = -1, bottom = -1;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // Byte 3 of each Bgra32 pixel is alpha. Pixels with alpha under 16 count as empty.
                if (pixels[(y * width + x) * 4 + 3] < 16) continue;
                left = Math.Min(left, x); top = Math.Min(top, y);
                right = Math.Max(right, x); bottom = Math.Max(bottom, y);
            }
        // If no pixel was visible, right is still -1 and the result is null. Otherwise it is the
        // bounding box, e.g. x from 20 to 235 gives width 216.
        return right < left ? null : new CroppedBitmap(source,
            new Int32Rect(left, top, right - left + 1, bottom - top + 1));
    }

    /// <summary>
    /// Fits the image inside a square of side size, centred, with transparent padding. For example,
    /// 200×100 into 64 gives scale 0.32 and a 64×32 image drawn at y 16.
    /// </summary>
    public static BitmapSource Render(BitmapSource source, int size)
    {
        var scale = (double)size / Math.Max(source.PixelWidth, source.PixelHeight);
        var width = source.PixelWidth * scale;
        var height = source.PixelHeight * scale;
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen())
            context.DrawImage(source, new Rect((size - width) / 2, (size - height) / 2, width, height));
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap read-only, so it can be used from other threads.
        bitmap.Freeze();
        return bitmap;
    }

    public static byte[] EncodeIco(BitmapSource source)
    {
        var pngs = IconSizes.Select(size =>
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(Render(source, size)));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }).ToArray();
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        // ICO header: reserved 0, type 1 for icon, and the image count.
        writer.Write((ushort)0); writer.Write((ushort)1); writer.Write((ushort)pngs.Length);
        // Image data starts after the 6-byte header and the 16-byte entries: 6 + 16 × 7 = 118.
        var offset = 6 + 16 * pngs.Length;
        for (var i = 0; i < pngs.Length; i++)
        {
            // One byte holds each dimension, so 256 wraps to 0, which ICO reads as 256. Render
            // output is square, so height equals width.
            writer.Write((byte)(IconSizes[i] % 256)); writer.Write((byte)(IconSizes[i] % 256));
            // The ushort 0 fills both the colour-count and reserved bytes, followed by 1 plane and
            // 32 bits per pixel.
            writer.Write((ushort)0); writer.Write((ushort)1); writer.Write((ushort)32);
            writer.Write(pngs[i].Length); writer.Write(offset);
            offset += pngs[i].Length;
        }
        foreach (var png in pngs) writer.Write(png);
        return output.ToArray();
    }

    public static bool SaveIco(byte[] icon, string path)
    {
        // Returns false and writes nothing when the file already has identical bytes.
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(icon)) return false;
        // Writing to a sibling file and then moving it over path replaces the old icon in one step
        // instead of overwriting it in place.
        var temp = path + ".pending";
        File.WriteAllBytes(temp, icon);
        File.Move(temp, path, true);
        return true;
    }

    /// <summary>
    /// Exceptions of these types count as a failed icon source in LoadAsync. Other types are not
    /// caught there.
    /// </summary>
    public static bool IsIconError(Exception ex) =>
        ex is COMException or InvalidOperationException or ArgumentException or IOException or FormatException
        or NotSupportedException or UnauthorizedAccessException or JsonException or TimeoutException;
}
