/*
 * Tests the patching library: how PatchManifestBuilder lists a client folder and what it refuses,
 * how ManifestSignature checks signatures, how SafeFilePath resolves paths, and how the join
 * secret is kept. Each patching test works in its own temporary folder from NewFolder.
 * AccountJoinSecretStoreTests sets a fresh XDG_DATA_HOME in its constructor, and xUnit builds one
 * instance per test.
 */
using System.Security.Cryptography;
using System.Text;
using Kodokuna.Patching;

namespace Kodokuna.Patching.Tests;

public sealed class PatchingTests
{
    private static string NewFolder() => Directory.CreateTempSubdirectory("kodokuna-").FullName;

    [Fact]
    public async Task CreateAsync_ListsTheClientFolder()
    {
        string root = NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        File.WriteAllText(Path.Combine(root, "bin", "data.pak"), "dados");
        File.WriteAllText(Path.Combine(root, "Game.exe"), "executável");
        File.WriteAllText(Path.Combine(root, "manifest.json"), "{}");

        // Paths use forward slashes in the order the assertion fixes. manifest.json, the file the
        // publisher writes, is left out.
        PatchManifest manifest = await PatchManifestBuilder.CreateAsync(root, "Game.exe", "1.2.0", CancellationToken.None);

        Assert.Equal(["bin/data.pak", "Game.exe"], manifest.Files.Select(f => f.Path));
        byte[] exe = File.ReadAllBytes(Path.Combine(root, "Game.exe"));
        Assert.Equal(exe.Length, manifest.Files[1].Length);
        // The hash is SHA-256 of the file's bytes, as upper-case hex.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(exe)), manifest.Files[1].Sha256);
        Assert.Equal(("1.2.0", "Game.exe"), (manifest.GameVersion, manifest.Executable));
    }

    [Fact]
    public async Task CreateAsync_RefusesMissingFolderMissingExecutableAndLinks()
    {
        string root = NewFolder();
        File.WriteAllText(Path.Combine(root, "Game.exe"), "x");
        // Each failure is an IOException or a subclass of it, which the publisher catches.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => PatchManifestBuilder.CreateAsync(Path.Combine(root, "none"), "Game.exe", "1", CancellationToken.None));
        await Assert.ThrowsAsync<FileNotFoundException>(() => PatchManifestBuilder.CreateAsync(root, "Other.exe", "1", CancellationToken.None));
        File.CreateSymbolicLink(Path.Combine(root, "link.dat"), Path.Combine(root, "Game.exe"));
        await Assert.ThrowsAsync<IOException>(() => PatchManifestBuilder.CreateAsync(root, "Game.exe", "1", CancellationToken.None));
    }

    [Fact]
    public void Verify_AcceptsOnlyThePublishersKey()
    {
        // A fresh 3072-bit key is not the publisher's. Sign still writes valid base64, yet Verify
        // refuses it. A blank signature and a non-base64 one are refused without throwing.
        var manifest = new PatchManifest { Files = [new PatchFile { Path = "Game.exe", Length = 1, Sha256 = "AB" }] };
        using RSA key = RSA.Create(3072);
        ManifestSignature.Sign(manifest, key);
        Assert.NotEmpty(Convert.FromBase64String(manifest.Signature));
        Assert.False(ManifestSignature.Verify(manifest));
        manifest.Signature = " ";
        Assert.False(ManifestSignature.Verify(manifest));
        manifest.Signature = "não é base64";
        Assert.False(ManifestSignature.Verify(manifest));
    }

    [Fact]
    public void ResolveUnderRoot_ResolvesANestedPath()
    {
        string root = NewFolder();
        // Forward slashes become the platform's separator, nested under root.
        Assert.Equal(Path.Combine(root, "bin", "data.pak"), SafeFilePath.ResolveUnderRoot(root, "bin/data.pak"));
    }

    /// <summary>
    /// Each case throws InvalidDataException: a parent escape, an absolute path, an empty segment
    /// and a wildcard character.
    /// </summary>
    [Theory]
    [InlineData("../outside.dat")]
    [InlineData("/etc/passwd")]
    [InlineData("bin//data.pak")]
    [InlineData("bin/da?ta.pak")]
    public void ResolveUnderRoot_RefusesUnsafePaths(string path) =>
        Assert.Throws<InvalidDataException>(() => SafeFilePath.ResolveUnderRoot(NewFolder(), path));
}

/// <summary>
/// Each test gets its own LocalApplicationData (XDG_DATA_HOME), so no user's secret is touched.
/// </summary>
public sealed class AccountJoinSecretStoreTests
{
    public AccountJoinSecretStoreTests() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("kodokuna-").FullName);

    [Fact]
    public void GetOrCreate_WritesTheSecretOnce()
    {
        // With no secret stored, GetExisting throws. GetOrCreate writes the secret once, and later
        // calls read the same value back.
        Assert.Throws<InvalidOperationException>(AccountJoinSecretStore.GetExisting);
        string secret = AccountJoinSecretStore.GetOrCreate();
        Assert.Equal(secret, AccountJoinSecretStore.GetOrCreate());
        Assert.Equal(secret, AccountJoinSecretStore.GetExisting());
    }

    [Fact]
    public void GetOrCreate_PrefersTheEnvironmentAndDoesNotStoreIt()
    {
        // A 32-byte value in base64 is taken from KODOKUNA_AUTH_JOIN_SECRET and nothing is
        // written. A short value throws. The finally clears the variable for later tests.
        string configured = Convert.ToBase64String(Encoding.UTF8.GetBytes(new string('k', 32)));
        try
        {
            Environment.SetEnvironmentVariable("KODOKUNA_AUTH_JOIN_SECRET", configured);
            Assert.Equal(configured, AccountJoinSecretStore.GetOrCreate());
            Assert.Empty(Directory.EnumerateFileSystemEntries(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!));
            Environment.SetEnvironmentVariable("KODOKUNA_AUTH_JOIN_SECRET", "curta");
            Assert.Throws<InvalidOperationException>(AccountJoinSecretStore.GetOrCreate);
        }
        finally
        {
            Environment.SetEnvironmentVariable("KODOKUNA_AUTH_JOIN_SECRET", null);
        }
    }
}
