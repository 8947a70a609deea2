namespace Fast.Core.Support;

/// <summary>One captured screen as a JPEG, with its size in pixels.</summary>
public sealed record ScreenFrame(byte[] Jpeg, int Width, int Height);
