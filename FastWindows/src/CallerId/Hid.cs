/*
 * Lists the HID devices of one vendor and opens them. Find walks the present HID device interfaces
 * through SetupAPI, keeps the paths whose text holds the vendor id, then opens each one briefly to
 * read its attributes, report lengths and product string. Open takes a path from a Device and
 * returns an async FileStream over an overlapped handle. SetOutputReport sends a report through
 * HidD_SetOutputReport on a handle the caller supplies.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Fast.Windows.CallerId;

/// <summary>Finds and opens HID devices by vendor id.</summary>
internal static class Hid
{
  /// <summary>
  /// InputLength and OutputLength stay 0 when the capabilities could not be read, and Product is
  /// null when the device gives no product string or an empty one.
  /// </summary>
  public sealed record Device(string Path, int ProductId, int InputLength, int OutputLength, string? Product);

  /// <summary>List the HID devices with this vendor id.</summary>
  public static List<Device> Find(int vendorId)
  {
    var devices = new List<Device>();
    HidD_GetHidGuid(out var classGuid);
    // Present plus DeviceInterface lists only the interfaces of connected devices; if the call
    // fails, the empty list is returned.
    var set = SetupDiGetClassDevsW(ref classGuid, IntPtr.Zero, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface);
    if (set == InvalidHandle)
      return devices;

    try
    {
      // For vendor id 184 this gives "vid_00b8", matched without regard to case. This is only a
      // prefilter on the path text; Describe checks the real vendor id from the device attributes.
      var needle = $"vid_{vendorId:x4}";
      // SetupAPI needs Size set before the call, and the same struct is reused for every index.
      var data = new DeviceInterfaceData { Size = Marshal.SizeOf<DeviceInterfaceData>() };
      // The loop ends at the first index where enumeration returns false.
      for (uint index = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref classGuid, index, ref data); index++)
      {
        var path = DevicePath(set, ref data);
        if (path is null || !path.Contains(needle, StringComparison.OrdinalIgnoreCase))
          continue;
        if (Describe(path, vendorId) is { } device)
          devices.Add(device);
      }
    }
    finally { SetupDiDestroyDeviceInfoList(set); }
    return devices;
  }

  /// <summary>Open one device for overlapped reads and writes.</summary>
  public static FileStream Open(string path)
  {
    // Both read and write sharing are granted, so other processes can keep the device open. The
    // overlapped flag is what allows the async FileStream below.
    var handle = CreateFileW(path,
      GenericRead | GenericWrite,
      FileShareRead | FileShareWrite,
      IntPtr.Zero, OpenExisting, FileFlagOverlapped, IntPtr.Zero);
    if (handle.IsInvalid)
      throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not open the HID device");
    // Asks the driver to queue up to InputBuffers input reports; the result of this call is not
    // checked.
    HidD_SetNumInputBuffers(handle, InputBuffers);
    // A buffer size of 0 turns off FileStream buffering, and isAsync matches the overlapped
    // handle. The returned stream owns the handle.
    return new FileStream(handle, FileAccess.ReadWrite, 0, isAsync: true);
  }

  /// <summary>
  /// Write one report the slow way, through the class driver.
  /// </summary>
  public static bool SetOutputReport(SafeFileHandle handle, byte[] report)
    => HidD_SetOutputReport(handle, report, report.Length);

  /// <summary>
  /// Uses two calls: the first, with no buffer, only reports the size the detail struct needs.
  /// </summary>
  private static string? DevicePath(IntPtr set, ref DeviceInterfaceData data)
  {
    uint size;
    SetupDiGetDeviceInterfaceDetailW(set, ref data, IntPtr.Zero, 0, out size, IntPtr.Zero);
    if (size == 0)
      return null;

    var detail = Marshal.AllocHGlobal((int)size);
    try
    {
      // The native detail struct's size field must hold 8 in a 64-bit process and 6 in a 32-bit
      // one. The path string begins right after this 4-byte field, which is why it is read from
      // offset 4.
      Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
      if (!SetupDiGetDeviceInterfaceDetailW(set, ref data, detail, size, out _, IntPtr.Zero))
        return null;
      return Marshal.PtrToStringUni(detail + 4);
    }
    finally { Marshal.FreeHGlobal(detail); }
  }

  private static Device? Describe(string path, int vendorId)
  {
    // Access 0 opens the device without read or write rights, which is enough for the HidD_
    // queries. The handle is disposed when Describe returns.
    using var handle = CreateFileW(path, 0, FileShareRead | FileShareWrite, IntPtr.Zero,
      OpenExisting, 0, IntPtr.Zero);
    if (handle.IsInvalid)
      return null;

    var attributes = new HiddAttributes { Size = Marshal.SizeOf<HiddAttributes>() };
    // Also rejects a device whose path matched the needle but whose reported vendor id differs.
    if (!HidD_GetAttributes(handle, ref attributes) || attributes.VendorId != vendorId)
      return null;

    var inputLength = 0;
    var outputLength = 0;
    // Preparsed data is allocated by the driver and must be freed, hence the finally.
    if (HidD_GetPreparsedData(handle, out var preparsed))
    {
      try
      {
        if (HidP_GetCaps(preparsed, out var caps) == HidpStatusSuccess)
        {
          inputLength = caps.InputReportByteLength;
          outputLength = caps.OutputReportByteLength;
        }
      }
      finally { HidD_FreePreparsedData(preparsed); }
    }

    // 127 chars is 254 bytes, the size passed in. Trailing NULs are cut and spaces trimmed, and an
    // empty result becomes null.
    var buffer = new char[127];
    var product = HidD_GetProductString(handle, buffer, buffer.Length * 2)
      ? new string(buffer).TrimEnd('\0').Trim()
      : null;

    return new Device(path, attributes.ProductId, inputLength, outputLength,
      string.IsNullOrEmpty(product) ? null : product);
  }

  [DllImport("hid.dll")]
  private static extern void HidD_GetHidGuid(out Guid guid);

  [DllImport("hid.dll", SetLastError = true)]
  private static extern bool HidD_GetAttributes(SafeFileHandle device, ref HiddAttributes attributes);

  [DllImport("hid.dll", SetLastError = true)]
  private static extern bool HidD_GetPreparsedData(SafeFileHandle device, out IntPtr preparsed);

  [DllImport("hid.dll")]
  private static extern bool HidD_FreePreparsedData(IntPtr preparsed);

  [DllImport("hid.dll")]
  private static extern int HidP_GetCaps(IntPtr preparsed, out HidpCaps caps);

  [DllImport("hid.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool HidD_GetProductString(SafeFileHandle device, [Out] char[] buffer, int bufferBytes);

  [DllImport("hid.dll", EntryPoint = "HidD_SetNumInputBuffers", SetLastError = true)]
  private static extern bool HidD_SetNumInputBuffers(SafeFileHandle device, int count);

  [DllImport("hid.dll", SetLastError = true)]
  private static extern bool HidD_SetOutputReport(SafeFileHandle device, byte[] report, int length);

  [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, IntPtr enumerator, IntPtr parent, uint flags);

  [DllImport("setupapi.dll", SetLastError = true)]
  private static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr deviceInfo, ref Guid classGuid, uint index,
    ref DeviceInterfaceData data);

  [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr set, ref DeviceInterfaceData data, IntPtr detail,
    uint detailSize, out uint requiredSize, IntPtr deviceInfo);

  [DllImport("setupapi.dll")]
  private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
    uint creation, uint flags, IntPtr template);

  // Generic access rights.
  private const uint GenericRead = 0x8000_0000;
  private const uint GenericWrite = 0x4000_0000;
  private const uint FileShareRead = 0x0000_0001;
  private const uint FileShareWrite = 0x0000_0002;
  private const uint OpenExisting = 3;
  private const uint FileFlagOverlapped = 0x4000_0000;

  private const uint DigcfPresent = 0x02;
  private const uint DigcfDeviceInterface = 0x10;

  private const int HidpStatusSuccess = 0x00110000;

  /// <summary>Input buffer count for `HidD_SetNumInputBuffers`.</summary>
  private const int InputBuffers = 512;

  /// <summary>
  /// INVALID_HANDLE_VALUE, which SetupDiGetClassDevsW returns on failure.
  /// </summary>
  private static readonly IntPtr InvalidHandle = new(-1);

  /// <summary>
  /// These structs mirror the native layouts field for field, so their order and types must not
  /// change.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct DeviceInterfaceData
  {
    public int Size;
    public Guid InterfaceClassGuid;
    public int Flags;
    public IntPtr Reserved;

  }

  [StructLayout(LayoutKind.Sequential)]
  private struct HiddAttributes
  {
    public int Size;
    public ushort VendorId;
    public ushort ProductId;
    public ushort VersionNumber;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct HidpCaps
  {
    public ushort Usage;
    public ushort UsagePage;
    public ushort InputReportByteLength;
    public ushort OutputReportByteLength;
    public ushort FeatureReportByteLength;

    /// <summary>
    /// The 17 reserved values keep the count fields that follow at their native offsets.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    public ushort[] Reserved;

    public ushort NumberLinkCollectionNodes;
    public ushort NumberInputButtonCaps;
    public ushort NumberInputValueCaps;
    public ushort NumberInputDataIndices;
    public ushort NumberOutputButtonCaps;
    public ushort NumberOutputValueCaps;
    public ushort NumberOutputDataIndices;
    public ushort NumberFeatureButtonCaps;
    public ushort NumberFeatureValueCaps;
    public ushort NumberFeatureDataIndices;
  }
}
