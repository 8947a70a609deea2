namespace Fast.Core.Update;

/// <summary>
/// One downloadable build in an update manifest: where it is and its SHA-256.
/// </summary>
public sealed record UpdateFile(string Url, string Sha256);
