/*
 * Describes a signed client distribution: game version, the executable's relative path and each
 * file's path, size and SHA-256, plus the Base64 signature.
 */
namespace Kodokuna.Patching;

public sealed class PatchManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string GameVersion { get; set; } = "0.1.0-lan";
    public string Executable { get; set; } = "KodokunaNetworkTest.exe";
    public List<PatchFile> Files { get; set; } = [];

    public string Signature { get; set; } = string.Empty;
}

public sealed class PatchFile
{
    public string Path { get; set; } = string.Empty;
    public long Length { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}
