/*
 * One published package as the update feeds describe it: its version, download address, SHA-256
 * in hex and size in bytes.
 */
namespace Obhod.App;

public sealed record ReleaseInfo(string Version, string Url, string Sha256, long Size);
