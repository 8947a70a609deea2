using Fast.Core.Net;

namespace Fast.Core.Support;

// The window the POS page runs in, as remote support drives it.
public interface ISupportShell : IFrameSource
{
    string? CurrentUrl { get; }

    Task Reload();

    Task ClearCache();

    // Tells the running page that a new version of it is out.
    Task ApplyPageUpdate();

    Task Input(IReadOnlyList<SupportInputEvent> events);
}
