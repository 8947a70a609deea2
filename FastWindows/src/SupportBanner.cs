using System.Drawing;
using System.Windows.Forms;

namespace Fast.Windows;

/// <summary>
/// A thin fixed strip at the top of the screen while any support session is active: the
/// only local signal that someone may be viewing. A real but click-through window that
/// stays on top and never takes focus.
/// </summary>
internal sealed class SupportBanner : Form
{
    /// <summary>
    /// Transparent together with Layered lets clicks pass through to the windows below. NoActivate
    /// keeps focus on the working window, and ToolWindow keeps the strip out of Alt+Tab.
    /// </summary>
    private const int WsExTransparent = 0x20;
    private const int WsExTopmost = 0x08;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x8000000;
    private const int WsExLayered = 0x80000;

    public SupportBanner()
    {
        this.FormBorderStyle = FormBorderStyle.None;
        this.ShowInTaskbar = false;
        this.TopMost = true;
        this.StartPosition = FormStartPosition.Manual;
        this.BackColor = Color.FromArgb(180, 30, 30);
        this.Opacity = 0.92;
        this.Height = 34;
        this.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Text = "garronor support is connected to this computer",
        });
        // Width and position are set once, from the primary screen only.
        this.PlaceAcrossTop();
    }

    /// <summary>
    /// Span the full width of the primary screen, anchored at its top edge.
    /// </summary>
    private void PlaceAcrossTop()
    {
        var area = Screen.PrimaryScreen?.Bounds
            ?? new Rectangle(0, 0, 1280, 800);
        this.Width = area.Width;
        this.Location = new Point(area.X, area.Y);
    }

    /// <summary>
    /// Showing the banner must not pull focus from the window the user is typing in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var p = base.CreateParams;
            p.ExStyle |= WsExTransparent | WsExTopmost | WsExToolWindow
                       | WsExNoActivate | WsExLayered;
            return p;
        }
    }
}
