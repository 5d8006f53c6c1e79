using System.Security.Cryptography;

namespace Kodokuna.Patching;

public static class PatchManifestBuilder
{
    /// <summary>
    /// Recursively hashes every file under root into an unsigned manifest. It rejects reparse
    /// points and requires executable to match one of the collected relative paths.
    /// </summary>
    public static async Task<PatchManifest> CreateAsync(
        string root,
        string executable,
        string gameVersion,
        CancellationToken cancellationToken)
    {
        root = Path.GetFullPath(root);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"Client distribution folder not found: {root}");

        var manifest = new PatchManifest
        {
            GameVersion = gameVersion,
            Executable = executable
        };

        // Case-insensitive ordinal sorting gives a stable file order, which keeps the signed
        // payload reproducible.
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase);

        foreach (string file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var attributes = File.GetAttributes(file);
            if (attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException($"Symbolic links are not allowed in the client distribution: {file}");

            string relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            // Only a manifest.json directly in root is skipped; for example, sub/manifest.json is
            // still listed.
            if (string.Equals(relative, "manifest.json", StringComparison.OrdinalIgnoreCase))
                continue;

            await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // Convert.ToHexString produces uppercase hex.
            string sha256 = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken));
            // Length is read after hashing, from the same open stream.
            manifest.Files.Add(new PatchFile
            {
                Path = relative,
                Length = input.Length,
                Sha256 = sha256
            });
        }

        // The match is against forward-slash relative paths, so a nested executable must be passed
        // as, for example, bin/Game.exe.
        if (!manifest.Files.Any(f => string.Equals(f.Path, executable, StringComparison.OrdinalIgnoreCase)))
            throw new FileNotFoundException($"The client executable '{executable}' is not present in the distribution folder.");

        return manifest;
    }
}
