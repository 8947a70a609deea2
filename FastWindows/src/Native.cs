using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Fast.Windows;

/// <summary>The Win32 calls the shell needs: idle time, the print spooler and staying awake.</summary>
internal static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out nint handle, nint defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(nint handle, int level, ref DocInfo info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(nint handle, byte[] bytes, int count, out int written);

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    /// <summary>How long since anyone last touched the mouse, keyboard or screen.</summary>
    public static TimeSpan IdleFor()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // Both counts are milliseconds since boot in 32 bits, so the subtraction wraps with them.
        return GetLastInputInfo(ref info)
            ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time))
            : TimeSpan.Zero;
    }

    public static nint OpenSpooler(string queue) =>
        OpenPrinter(queue, out var handle, 0) ? handle : throw Failure($"Could not open the Windows printer {queue}");

    /// <summary>Sends the bytes as one RAW document, untouched by the driver.</summary>
    public static void SendRaw(nint handle, byte[] bytes)
    {
        var document = new DocInfo { DocName = "Receipt", DataType = "RAW" };
        if (StartDocPrinter(handle, 1, ref document) == 0) throw Failure("The Windows printer refused the job");
        try
        {
            if (!StartPagePrinter(handle)) throw Failure("The Windows printer refused the page");
            try
            {
                if (!WritePrinter(handle, bytes, bytes.Length, out var written)) throw Failure("Could not send to the Windows printer");
                if (written != bytes.Length) throw new IOException($"The Windows printer took {written} of {bytes.Length} bytes");
            }
            finally { EndPagePrinter(handle); }
        }
        finally { EndDocPrinter(handle); }
    }

    public static void CloseSpooler(nint handle)
    {
        if (handle != 0) ClosePrinter(handle);
    }

    /// <summary>
    /// Keeps the display and the computer awake, or lets them sleep again. It holds for the thread
    /// that calls it, so the UI thread, which lives as long as the window, makes the call.
    /// </summary>
    public static void KeepScreenOn(bool on) =>
        SetThreadExecutionState(on ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous);

    private static IOException Failure(string what) =>
        new($"{what}: {new Win32Exception(Marshal.GetLastPInvokeError()).Message}");
}
