namespace Kodokuna.Patching;

/// <summary>
/// Turns a manifest-relative path into an absolute path inside root. It rejects rooted paths,
/// empty, "." or ".." segments, and characters such as ':' or '*'. As a final check, the resolved
/// path must still start with root.
/// </summary>
public static class SafeFilePath
{
    public static string ResolveUnderRoot(string root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            throw new InvalidDataException("The manifest contains an invalid path.");

        string[] parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.None);
        if (parts.Any(segment => segment is "" or "." or ".." || segment.IndexOfAny([':', '<', '>', '"', '|', '?', '*']) >= 0))
            throw new InvalidDataException("The manifest contains an unsafe file name.");

        string safeRelative = string.Join(Path.DirectorySeparatorChar, parts);
        // The trailing separator keeps a sibling such as C:\gameX from matching root C:\game. With
        // that root, data/a.bin resolves to C:\game\data\a.bin.
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(fullRoot, safeRelative));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The manifest path escapes its content folder.");

        return full;
    }
}
