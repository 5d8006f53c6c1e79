// Publishes a client folder: builds its manifest, signs it and writes it as manifest.json.
// Usage: PublishManifest <client folder> <executable> <game version> <private key PEM file>
using System.Security.Cryptography;
using System.Text.Json;
using Kodokuna.Patching;

// Any count other than four arguments exits with code 2, apart from code 1 for a failed build.
if (args.Length != 4)
{
    Console.Error.WriteLine("Usage: PublishManifest <client folder> <executable> <game version> <private key PEM file>");
    return 2;
}

string root = Path.GetFullPath(args[0]);
PatchManifest manifest;
try
{
    // A missing folder, a missing executable or a symbolic link raises an IOException here, so the
    // run stops before any key is read.
    manifest = await PatchManifestBuilder.CreateAsync(root, args[1], args[2], CancellationToken.None);
}
catch (IOException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

using (RSA key = RSA.Create())
{
    key.ImportFromPem(File.ReadAllText(args[3]));
    // Sign writes into manifest.Signature, so the signature goes out with the JSON.
    ManifestSignature.Sign(manifest, key);
}
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
File.WriteAllText(Path.Combine(root, "manifest.json"), JsonSerializer.Serialize(manifest, json));

foreach (PatchFile file in manifest.Files)
    Console.WriteLine($"{file.Path}: {file.Length} bytes -> {SafeFilePath.ResolveUnderRoot(root, file.Path)}");
// Verify checks against the publisher's key, not the key just used, so any other key prints
// refused.
Console.WriteLine(ManifestSignature.Verify(manifest)
    ? "Signature: accepted, signed with the publisher's key."
    : "Signature: refused, the key is not the publisher's.");

string secret = AccountJoinSecretStore.GetOrCreate();
Console.WriteLine($"Account join secret: {secret.Length} characters; read back the same: {AccountJoinSecretStore.GetExisting() == secret}");
return 0;
