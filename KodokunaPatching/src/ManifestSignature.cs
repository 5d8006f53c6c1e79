/*
 * Signs and verifies PatchManifest instances with RSA-PSS over SHA-256. Sign uses a
 * caller-supplied private key. Verify checks only against the public key embedded here, so a
 * manifest verifies only when it was signed with the matching private key. Both compute the
 * signature over the same canonical JSON payload, which covers every manifest field except
 * Signature itself.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Kodokuna.Patching;

public static class ManifestSignature
{
    public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAxJP0tMnROIYz1LLf2L17
I03YI6VpSiqjK7IB/q47Z4xIl/OTifAZAuXHgjjMwfKVEiwkGWtZanurnkbPyBN1
3ZcZ6PXg7e3ERezUXMUtXE1u/dmbfJifuj7meDN6juDpHQSk7eeh5PCchDzAP9CG
+rJzSui/TCCqoyIdfjMGO8qThI5Q9HgI0ggL/kgWN7+MZsZmRQgK1lKYamj9KjF7
Grm50btEFstvQ0dY2LnanPuEpSpE3wMDuf9BwT2+XsSzt9MA5nZLuv1Pe2yX52JF
YJtHdRQ63nJCitCKxTEiaZVzvGFuaDpbtuRm4zKN9DOCuwFs/XbSMojmEsRQWodN
RBVnh/Dbq3YsPtJW9r/tkjmvUq0yKdzsNU3jZjwsJZ/l6us6LMmvuvHWEC0JF+vZ
nIk4ClL1nZ5QQYXl7HdTjjhUviYyTXBvke8JrfTTFIZvu7qu9h54uCTaF+3uoRDJ
Feu2VkX6S0oQ+Y+GLE7dYogXkb2ol+7NJXfdijnG7GehAgMBAAE=
-----END PUBLIC KEY-----
""";

    public static void Sign(PatchManifest manifest, RSA signingKey)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(signingKey);
        // Signature is not part of the payload, so storing it here leaves the signed bytes
        // unchanged.
        manifest.Signature = Convert.ToBase64String(signingKey.SignData(CreatePayload(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    public static bool Verify(PatchManifest manifest)
    {
        // An unsigned manifest, whose Signature defaults to empty, fails verification without any
        // crypto work.
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Signature))
            return false;

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            return rsa.VerifyData(
                CreatePayload(manifest),
                Convert.FromBase64String(manifest.Signature),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Property names, their order and the order of Files fix the signed bytes, so changing any of
    /// them invalidates existing signatures.
    /// </summary>
    private static byte[] CreatePayload(PatchManifest manifest)
    {
        using var stream = new MemoryStream();
        using var json = new Utf8JsonWriter(stream);
        json.WriteStartObject();
        json.WriteNumber("schemaVersion", manifest.SchemaVersion);
        json.WriteString("gameVersion", manifest.GameVersion);
        json.WriteString("executable", manifest.Executable);
        json.WriteStartArray("files");
        // A null Files list is signed as an empty array.
        foreach (var file in manifest.Files ?? [])
        {
            json.WriteStartObject();
            json.WriteString("path", file.Path);
            json.WriteNumber("length", file.Length);
            json.WriteString("sha256", file.Sha256);
            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteEndObject();
        // The writer buffers its output, so it must be flushed before the stream contents are
        // read.
        json.Flush();
        return stream.ToArray();
    }
}
