using Fast.Core.CallerId;
using Fast.Core.Net;
using Fast.Core.Util;

namespace Fast.Windows.CallerId;

/// <summary>
/// Hands each incoming call that a caller ID unit reports to the server.
/// </summary>
internal static class CallerIdCalls {
    /// <summary>
    /// Failures are logged and swallowed, so a server error never reaches the reader loops that
    /// call this.
    /// </summary>
    public static async Task Publish(FastApi api, CallerIdEvent e, string label) {
        Log.Info("CallerId", $"Incoming call via {label}");
        try {
            await api.CallerId(e.Phone, e.Name);
        }
        catch (Exception ex) {
            Log.Warn("CallerId", "Could not publish the call", ex);
        }
    }
}
