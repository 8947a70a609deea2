using Fast.Core.Agent;
using Fast.Core.Data;
using Fast.Core.Printing;
using Fast.Core.Support;
using Fast.Core.Update;

namespace Fast.Windows;

// The composition root: holds the services wired together at startup.
internal sealed record Services(
    DeviceCredentials Credentials,
    AppSettings Settings,
    PrinterRepository Printers,
    PrinterSync Sync,
    PrintService PrintService,
    Pairing Pairing,
    PrintAgent Agent,
    SupportAgent Support,
    UpdateState UpdateState,
    WindowsPlatform Platform);
