using System.Text.Json.Nodes;

namespace Fast.Core.Bridge;

// What a POS page asks the shell to do, carried out by whoever owns the window.
public interface IBridgeHost
{
    // Posts an event with its detail back to the page.
    void Dispatch(string eventName, JsonObject? detail);

    // Routes a POS page into one of the Core settings pages.
    void OpenSettings(SettingsRoute route);
}

// Which Core settings page a POS page names. A bounded id rather than a page
// type, so the value cannot be made to open anything but one of these.
public enum SettingsRoute
{
    /// <summary>
    /// Each member is one page a POS page may reach, and adding one widens that set.
    /// </summary>
    Printers,
    Pairing,
}
