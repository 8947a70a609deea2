using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Fast.Core.Net;
using Fast.Core.Support;
using Fast.Core.Util;

namespace Fast.Windows;

// Lets the office view and use this machine's desktop during a support session. While a session
// is connected a banner stays on screen, so the person at the machine can see that it is live.
//
// Capture covers the whole virtual desktop and is scaled down before it is encoded. Input arrives
// as fractions of the picture and is delivered with SendInput in absolute coordinates across the
// same virtual desktop.
internal sealed class DesktopControl : ISystemControl, IFrameSource
{
    /// <summary>
    /// Used only to marshal banner changes onto the UI thread.
    /// </summary>
    private MainForm _form;

    private const string Tag = "Desktop";

    // Upper bounds on the encoded picture, whatever the caller asks for.
    private const int MaxEdge = 1280;
    private const int MaxBytes = 120 * 1024;

    // How long a tap holds the button. Short enough to read as a tap, long enough that the
    // application notices the press separately from the release.
    private const int TapMs = 60;

    // The pause after each action, so the receiving application does not drop input that
    // arrives back to back.
    private const int GapMs = 40;

    // Scales a swipe's length, as a fraction of the picture, into wheel notches.
    private const int ScrollStep = 24;

    // Keeps one batch of remote input from interleaving with another.
    private readonly SemaphoreSlim _inputGate;

    private SupportBanner? _banner;

    public DesktopControl(MainForm form)
    {
        _form = form;
        // One permit, so at most one batch of input is delivered at a time.
        _inputGate = new SemaphoreSlim(1, 1);
    }

    public bool IsVisible => true;
    public void SetConnected(bool connected)
    {
        // The banner is a form, so it is created and closed on the UI thread.
        _form.RunOnUi(() =>
        {
            if (connected)
            {
                // A second "connected" while the banner is still open does nothing; one that was
                // closed some other way is replaced.
                if (_banner != null && !_banner.IsDisposed)
                {
                    return;
                }

                _banner = new SupportBanner();
                _banner.Show();
                return;
            }

            // Disconnecting with no banner open is harmless.
            _banner?.Close();
            _banner?.Dispose();
            _banner = null;
        });
    }

    // The whole virtual desktop, so a second monitor is in the picture as well.
    public Task<ScreenFrame?> Capture(int maxEdge, int maxBytes) => Task.Run(() =>
    {
        try
        {
            var desk = VirtualScreen();
            using var bitmap = new Bitmap(desk.Width, desk.Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // From the virtual desktop's origin, which is negative when a monitor sits left
                // of or above the primary one.
                graphics.CopyFromScreen(desk.Location, Point.Empty, desk.Size);
            }

            // The caller's limits apply only below the caps: asking for 4000 pixels still gives at
            // most 1280.
            return ScreenJpeg.Encode(bitmap, Math.Min(maxEdge, MaxEdge), Math.Min(maxBytes, MaxBytes));
        }
        catch (Exception e)
        {
            Log.Warn(Tag, "Desktop capture failed", e);
            // A failed capture yields no frame rather than an exception.
            return null;
        }
    });

    public async Task Input(IReadOnlyList<SupportInputEvent> events)
    {
        await _inputGate.WaitAsync();
        try
        {
            // An event missing the value its type needs throws and ends the batch early; the
            // finally still frees the gate.
            foreach (var e in events)
            {
                // Unknown types are ignored but still get the pause after them.
                switch (e.Type)
                {
                    case "tap":
                        await Press(e.X!.Value, e.Y!.Value, TapMs);
                        break;

                    case "swipe" when e.X1 == e.X2 && e.Y1 == e.Y2:
                        // A swipe that does not move is a press held for its duration.
                        await Press(e.X1.Value, e.Y1.Value, (int)e.Ms!.Value);
                        break;

                    case "swipe":
                        Scroll(e);
                        break;

                    case "text":
                        TypeText(e.Text);
                        break;

                    case "key":
                        PressKey(e.Key);
                        break;
                }

                await Task.Delay(GapMs);
            }
        }
        finally
        {
            _inputGate.Release();
        }
    }

    // One press, ungated: the caller holds the gate, so a task that takes the other path in
    // between the two halves cannot land inside it.
    private async Task Press(float x, float y, int holdMs)
    {
        MoveTo(x, y);
        Send(MouseInput(MouseeventfLeftdown));
        // Held between 1 ms and 2 s, whatever the caller asked for.
        await Task.Delay(Math.Clamp(holdMs, 1, 2000));
        Send(MouseInput(MouseeventfLeftup));
    }

    // A swipe that moves scrolls with the wheel, from the point where it started.
    private void Scroll(SupportInputEvent e)
    {
        MoveTo(e.X1!.Value, e.Y1!.Value);

        // Example: starting at 0.8 and ending at 0.3 of the height gives 0.5, times 6 rounds to 3
        // notches, sent as 360. A swipe shorter than about a twelfth of the picture rounds to 0
        // and sends nothing.
        var fingerDown = e.Y1.Value - e.Y2!.Value;
        var fingerRight = e.X1.Value - e.X2!.Value;

        // Whole wheel notches, 120 to a notch.
        var down = (int)Math.Round(fingerDown * (ScrollStep / 4f)) * 120;
        var right = (int)Math.Round(fingerRight * (ScrollStep / 4f)) * 120;

        // The view scrolls the way the finger moved: a positive wheel turn scrolls up, a
        // positive horizontal turn scrolls right.
        if (down != 0)
        {
            Send(WheelInput(MouseeventfWheel, down));
        }

        if (right != 0)
        {
            Send(WheelInput(MouseeventfHwheel, -right));
        }
    }

    // Sent as Unicode rather than by virtual-key code, so the keyboard layout does not matter.
    private void TypeText(string? text)
    {
        // Each UTF-16 unit is sent on its own, so a character outside the basic plane goes as its
        // two surrogates.
        foreach (var ch in text!)
        {
            Send(KeyUnicode(ch, true));
            Send(KeyUnicode(ch, false));
        }
    }

    private void PressKey(string? key)
    {
        // Any other key name is ignored.
        switch (key)
        {
            case "enter":
                TapVk(VkReturn);
                break;
            case "backspace":
                TapVk(VkBack);
                break;
            case "tab":
                TapVk(VkTab);
                break;
            case "escape":
                TapVk(VkEscape);
                break;
            case "back":
                AltLeft();
                break;
        }
    }

    private const ushort VkBack = 0x08;
    private const ushort VkTab = 0x09;
    private const ushort VkReturn = 0x0D;
    private const ushort VkMenu = 0x12;
    private const ushort VkEscape = 0x1B;
    private const ushort VkLeft = 0x25;

    // The picture spans the whole virtual desktop (see [Capture]), so coordinates coming back
    // are expressed over the same rectangle.
    private static Rectangle VirtualScreen() => SystemInformation.VirtualScreen;

    // Absolute coordinates run 0..65535 across the virtual desktop.
    private void MoveTo(float fx, float fy)
    {
        var desk = VirtualScreen();

        // fx and fy run 0..1 across the picture. The desktop origin cancels out, so 0.5 comes out
        // as 32768 whatever the monitor layout.
        float ax = desk.X + fx * (desk.Width - 1);
        float ay = desk.Y + fy * (desk.Height - 1);
        // Max(1, ...) keeps a one-pixel-wide desktop from dividing by zero.
        var dx = (int)Math.Round((ax - desk.X) * 65535.0 / Math.Max(1, desk.Width - 1));
        var dy = (int)Math.Round((ay - desk.Y) * 65535.0 / Math.Max(1, desk.Height - 1));
        Send(MoveInput(dx, dy));
    }

    private void TapVk(ushort vk)
    {
        Send(KeyInput(vk, true));
        Send(KeyInput(vk, false));
    }

    private void AltLeft()
    {
        // Alt is held around the arrow and released last, so the application sees Alt+Left as one
        // chord.
        Send(KeyInput(VkMenu, true));
        Send(KeyInput(VkLeft, true));
        Send(KeyInput(VkLeft, false));
        Send(KeyInput(VkMenu, false));
    }

    private static void Send(INPUT input)
    {
        var inputs = new[] { input };
        // One event per call; a zero return means it was not inserted, which is logged rather than
        // thrown, so the rest of the batch still goes.
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) == 0)
        {
            Log.Warn(Tag, $"SendInput rejected ({Marshal.GetLastWin32Error()})");
        }
    }

    private static INPUT MoveInput(int ax, int ay)
    {
        // VIRTUALDESK maps the coordinates across the whole virtual desktop rather than the
        // primary monitor alone.
        return Mouse(ax, ay, 0, MouseeventfMove | MouseeventfAbsolute | MouseeventfVirtualdesk);
    }

    private static INPUT MouseInput(uint flags) => Mouse(0, 0, 0, flags);

    private static INPUT WheelInput(uint flags, int amount) => Mouse(0, 0, amount, flags);

    private static INPUT Mouse(int dx, int dy, int data, uint flags)
    {
        return new INPUT
        {
            type = InputMouse,
            u = new InputUnion
            {
                mi = new MOUSEINPUT
                {
                    dx = dx,
                    dy = dy,
                    mouseData = data,
                    dwFlags = flags,
                    time = 0,
                    dwExtraInfo = nint.Zero
                }
            }
        };
    }

    private static INPUT KeyInput(ushort vk, bool down) => new()
    {
        type = InputKeyboard,
        u = new InputUnion
        {
            ki = new KEYBDINPUT
            {
                wVk = vk,
                wScan = 0,
                dwFlags = down ? 0 : KeyeventfKeyup,
                time = 0,
                dwExtraInfo = nint.Zero
            }
        }
    };

    private static INPUT KeyUnicode(char ch, bool down) => new()
    {
        type = InputKeyboard,
        u = new InputUnion
        {
            ki = new KEYBDINPUT
            {
                wVk = 0,
                wScan = ch,
                dwFlags = KeyeventfUnicode | (down ? 0 : KeyeventfKeyup),
                time = 0,
                dwExtraInfo = nint.Zero
            }
        }
    };

    private const int InputMouse = 0;
    private const int InputKeyboard = 1;
    private const uint MouseeventfMove = 0x0001;
    private const uint MouseeventfLeftdown = 0x0002;
    private const uint MouseeventfLeftup = 0x0004;
    private const uint MouseeventfWheel = 0x0800;
    private const uint MouseeventfHwheel = 0x1000;
    private const uint MouseeventfAbsolute = 0x8000;
    private const uint MouseeventfVirtualdesk = 0x4000;
    private const uint KeyeventfKeyup = 0x0002;
    private const uint KeyeventfUnicode = 0x0004;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    // Laid out as the native structures: on x64 INPUT is 40 bytes with the union at offset 8,
    // and SendInput is given exactly that size.
    private struct INPUT
    {
        public int type;
        public InputUnion u;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    private struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public int mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }
}
