using Fast.Core.Net;

namespace Fast.Core.Support;

// Where the screens come from.
public interface IFrameSource
{
    bool IsVisible { get; }

    /// <summary>
    /// Every capture is given both a maxEdge and a maxBytes limit for the frame.
    /// </summary>
    Task<ScreenFrame> Capture(int maxEdge, int maxBytes);
}

// A frame source that also takes input events for remote support.
public interface ISystemControl : IFrameSource
{
    Task Input(IReadOnlyList<SupportInputEvent> events);

    // Whether a support connection is open at all.
    void SetConnected(bool connected);
}
