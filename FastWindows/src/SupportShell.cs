using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.Json.Nodes;
using Fast.Core.Net;
using Fast.Core.Support;
using Microsoft.Web.WebView2.Core;

namespace Fast.Windows;

/// <summary>
/// Exposes the POS to the support desk by driving the window that is already there, so
/// screenshots and taps exercise exactly what the cashier sees rather than a model of it.
/// </summary>
internal sealed class SupportShell : ISupportShell, IFrameSource
{
    /// <summary>How long a tap is held down for, and the gap before the next event begins.</summary>
    private const int TapMs = 60;
    /// <summary>
    /// Applied after every event, recognised or not, so consecutive events reach the page as
    /// separate gestures.
    /// </summary>
    private const int GapMs = 40;
    /// <summary>
    /// A swipe becomes one wheel event per 16 ms of its duration, capped at 30. For example, 200 ms
    /// gives 12 steps, 1000 ms gives 30, and anything under 16 ms still gives 1.
    /// </summary>
    private const int ScrollStepMs = 16;
    private const int MaxScrollSteps = 30;

    /// <summary>
    /// Successively smaller JPEGs are tried until one fits the upload ceiling, so a desk
    /// that asked for an unusually generous image still gets one the transport accepts.
    /// </summary>
    private static readonly long[] Qualities = [70L, 55L, 40L, 28L];

    private readonly MainForm _form;
    /// <summary>
    /// Batches that arrive together are played one after another, never interleaved, so one batch's
    /// events cannot land between another's press and release.
    /// </summary>
    private readonly SemaphoreSlim _inputGate = new(1, 1);
    private static readonly Dictionary<string, (string Key, int Code, string? Text)> Keys = new()
    {
        ["enter"] = ("Enter", 13, "\r"),
        ["backspace"] = ("Backspace", 8, null),
        ["tab"] = ("Tab", 9, null),
        ["escape"] = ("Escape", 27, null),
    };

    public SupportShell(MainForm form) => _form = form;

    public bool IsVisible => _form.IsCapturable;
    public string? CurrentUrl => _form.CurrentUrl;

    public Task Reload() => _form.OnUi(core => { core.Reload(); return Task.CompletedTask; });

    /// <summary>
    /// Deletes the page's disk cache and reloads it.
    /// </summary>
    public Task ClearCache() => _form.OnUi(async core =>
    {
        await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
        core.Reload();
    });

    /// <summary>
    /// Tells the running page that an update has arrived. The page listens for the event.
    /// </summary>
    public Task ApplyPageUpdate() => _form.OnUi(core =>
        core.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('fast-app-update'))"));

    /// <summary>
    /// Returns null when the window cannot be captured or the capture comes back empty, so callers
    /// must treat a missing frame as normal.
    /// </summary>
    public async Task<ScreenFrame?> Capture(int maxEdge, int maxBytes)
    {
        if (!_form.IsCapturable)
        {
            return null;
        }

        // The WebView2 must be called on its UI thread, so only the raw capture happens there.
        var jpeg = await _form.OnUi(async core =>
        {
            using var stream = new MemoryStream();
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, stream);
            return stream.ToArray();
        });
        // Shrinking and re-encoding run on the thread pool so they do not hold up the till's UI
        // thread.
        return jpeg == null || jpeg.Length == 0 ? null : await Task.Run(() => Encode(jpeg, maxEdge, maxBytes));
    }

    public async Task Input(IReadOnlyList<SupportInputEvent> events)
    {
        await _inputGate.WaitAsync();
        try
        {
            await _form.OnUi(core => Play(core, events));
        }
        finally
        {
            _inputGate.Release();
        }
    }

    /// <summary>
    /// Shrinks and re-encodes a full-size JPEG, preferring the largest image that fits the upload
    /// ceiling. Returns null when nothing fits.
    /// </summary>
    private static ScreenFrame? Encode(byte[] source, int maxEdge, int maxBytes)
    {
        using var input = new MemoryStream(source);
        using var image = Image.FromStream(input);

        // The image is only ever shrunk, never enlarged. For example, 1920x1080 with maxEdge 960
        // gives a ratio of 0.5 and an image of 960x540.
        var ratio = Math.Min(1d, (double)maxEdge / Math.Max(image.Width, image.Height));
        // Each side is kept at one pixel or more, even when maxEdge is zero or negative.
        var width = Math.Max(1, (int)Math.Round(image.Width * ratio));
        var height = Math.Max(1, (int)Math.Round(image.Height * ratio));

        using var canvas = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(canvas))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(image, 0, 0, width, height);
        }
        var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

        // The pixel size stays fixed and only the JPEG quality drops. The first quality that fits
        // wins, which is the best one available.
        foreach (var quality in Qualities)
        {
            using var buffer = new MemoryStream();
            using var parameters = new EncoderParameters(1)
            {
                Param = [new EncoderParameter(Encoder.Quality, quality)]
            };
            canvas.Save(buffer, encoder, parameters);
            if (buffer.Length <= maxBytes)
            {
                return new ScreenFrame(buffer.ToArray(), width, height);
            }
        }
        // Reached when even the lowest quality is over maxBytes, which always happens when
        // maxBytes is zero or less.
        return null;
    }

    /// <summary>
    /// Drives the browser through DevTools. Each tap is held for a realistic length of time,
    /// so the page under test receives what a finger would deliver.
    /// </summary>
    private static async Task Play(CoreWebView2 core, IReadOnlyList<SupportInputEvent> events)
    {
        // Read once per batch. Coordinates are fractions of the viewport, so x 0.5 on a 1280-wide
        // page becomes 640.
        var (width, height) = await Viewport(core);

        foreach (var e in events)
        {
            switch (e.Type)
            {
                case "tap":
                    // A tap must carry X and Y, and a swipe must carry X1, Y1, X2, Y2 and Ms.
                    await Press(core, e.X!.Value * width, e.Y!.Value * height, TapMs);
                    break;

                // A swipe that ends where it began is a long press, held for the swipe's duration.
                case "swipe" when e.X1 == e.X2 && e.Y1 == e.Y2:
                    await Press(core, e.X1!.Value * width, e.Y1!.Value * height, (int)e.Ms!.Value);
                    break;

                case "swipe":
                    await Scroll(core, e, width, height);
                    break;

                case "text":
                    await Cdp(core, "Input.insertText", new JsonObject { ["text"] = e.Text });
                    break;

                // "back" moves through browser history instead of sending a key. With no history
                // it does nothing.
                case "key" when e.Key == "back":
                    if (core.CanGoBack)
                    {
                        core.GoBack();
                    }
                    break;

                // Key names not in Keys, and unknown event types, send nothing but still wait for
                // the gap.
                case "key" when e.Key != null && Keys.TryGetValue(e.Key, out var key):
                    await PressKey(core, key);
                    break;
            }

            await Task.Delay(GapMs);
        }
    }

    /// <summary>The CSS viewport, because every event is addressed in CSS pixels.</summary>
    private static async Task<(double Width, double Height)> Viewport(CoreWebView2 core)
    {
        var raw = await core.ExecuteScriptAsync("[window.innerWidth, window.innerHeight]");
        var array = JsonNode.Parse(raw)?.AsArray();
        // Falls back to 1280x800 when the script result is not a two-number array.
        return (array?[0]?.GetValue<double>() ?? 1280, array?[1]?.GetValue<double>() ?? 800);
    }

    private static async Task Press(CoreWebView2 core, double x, double y, int holdMs)
    {
        // The pointer is moved before the press so the page sees it arrive at the point first.
        await Mouse(core, "mouseMoved", x, y, buttons: 0);
        await Mouse(core, "mousePressed", x, y, buttons: 1);
        await Task.Delay(holdMs);
        await Mouse(core, "mouseReleased", x, y, buttons: 0);
    }

    /// <summary>
    /// Dispatched as wheel events rather than synthesised drags, so it lands on whichever
    /// element actually scrolls under the point, exactly as the cashier's scroll does. A drag
    /// would be read by the page as a press followed by a pointer movement and trigger any
    /// pointer-driven interaction along the way.
    /// </summary>
    private static async Task Scroll(CoreWebView2 core, SupportInputEvent e, double width, double height)
    {
        var x = e.X1!.Value * width;
        var y = e.Y1!.Value * height;
        // Start minus end, so dragging upward gives a positive deltaY and scrolls down. For
        // example, Y1 0.8 and Y2 0.3 on an 800-high page give deltaY 400.
        var dx = (e.X1.Value - e.X2!.Value) * width;
        var dy = (e.Y1.Value - e.Y2!.Value) * height;

        var steps = (int)Math.Clamp(e.Ms!.Value / ScrollStepMs, 1, MaxScrollSteps);

        await Mouse(core, "mouseMoved", x, y, buttons: 0);
        for (var i = 0; i < steps; i++)
        {
            await Cdp(core, "Input.dispatchMouseEvent", new JsonObject
            {
                ["type"] = "mouseWheel",
                ["x"] = x,
                ["y"] = y,
                ["deltaX"] = dx / steps,
                ["deltaY"] = dy / steps
            });
            await Task.Delay(ScrollStepMs);
        }
    }

    private static async Task PressKey(CoreWebView2 core, (string Key, int Code, string? Text) key)
    {
        var down = new JsonObject
        {
            ["type"] = key.Text != null ? "keyDown" : "rawKeyDown",
            ["key"] = key.Key,
            ["code"] = key.Key,
            ["windowsVirtualKeyCode"] = key.Code,
            ["nativeVirtualKeyCode"] = key.Code
        };
        if (key.Text != null)
        {
            down["text"] = key.Text;
            down["unmodifiedText"] = key.Text;
        }
        await Cdp(core, "Input.dispatchKeyEvent", down);
        await Cdp(core, "Input.dispatchKeyEvent", new JsonObject
        {
            ["type"] = "keyUp",
            ["key"] = key.Key,
            ["code"] = key.Key,
            ["windowsVirtualKeyCode"] = key.Code,
            ["nativeVirtualKeyCode"] = key.Code
        });
    }

    private static Task Mouse(CoreWebView2 core, string type, double x, double y, int buttons) =>
        Cdp(core, "Input.dispatchMouseEvent", new JsonObject
        {
            ["type"] = type,
            ["x"] = x,
            ["y"] = y,
            ["button"] = type == "mouseMoved" ? "none" : "left",
            ["buttons"] = buttons,
            ["clickCount"] = type == "mouseMoved" ? 0 : 1,
            ["pointerType"] = "mouse"
        });

    private static Task Cdp(CoreWebView2 core, string method, JsonObject args) =>
        core.CallDevToolsProtocolMethodAsync(method, args.ToJsonString());
}
