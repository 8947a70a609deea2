using Fast.Core.Net;

namespace Fast.Core.Support;

// The window the POS page runs in, as remote support drives it.
public interface ISupportShell : IFrameSource
{
    string? CurrentUrl { get; }

    System.Threading.Tasks.Task Reload();

    System.Threading.Tasks.Task ClearCache();

    // Tells the running page that a new version of it is out.
    System.Threading.Tasks.Task ApplyPageUpdate();

    System.Threading.Tasks.Task Input(System.Collections.Generic.IReadOnlyList<SupportInputEvent> events);
}
