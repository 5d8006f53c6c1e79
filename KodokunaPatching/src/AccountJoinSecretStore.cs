/*
 * Supplies a shared account join secret, taken first from the KODOKUNA_AUTH_JOIN_SECRET
 * environment variable and otherwise from a text file under the user's local application data
 * folder. GetOrCreate makes and stores a random secret when neither source has one. GetExisting
 * only reads. Both pass every value they return through Validate, which requires Base64 text that
 * decodes to at least 32 bytes.
 */
using System.Security.Cryptography;

namespace Kodokuna.Patching;

public static class AccountJoinSecretStore
{
    private const string EnvironmentName = "KODOKUNA_AUTH_JOIN_SECRET";
    private static string SecretPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PriveMex",
        "Kodokuna",
        "account-join-secret.txt");

    public static string GetOrCreate()
    {
        // A non-blank environment value overrides the file and is returned as is, without
        // trimming.
        string? configured = Environment.GetEnvironmentVariable(EnvironmentName);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            Validate(configured);
            return configured;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(SecretPath)!);
        if (File.Exists(SecretPath))
        {
            string existing = File.ReadAllText(SecretPath).Trim();
            Validate(existing);
            return existing;
        }

        // 32 random bytes encode to 44 Base64 characters, exactly the 32-byte minimum that
        // Validate accepts.
        string created = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        try
        {
            // CreateNew throws if the file appeared after the Exists check. The filtered catch
            // then returns whatever secret is in that file instead.
            using var stream = new FileStream(SecretPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(stream);
            writer.Write(created);
            return created;
        }
        catch (IOException) when (File.Exists(SecretPath))
        {
            string existing = File.ReadAllText(SecretPath).Trim();
            Validate(existing);
            return existing;
        }
    }

    public static string GetExisting()
    {
        string? value = Environment.GetEnvironmentVariable(EnvironmentName);
        // If neither source holds a valid secret, Validate throws.
        string secret = !string.IsNullOrWhiteSpace(value)
            ? value
            : File.Exists(SecretPath) ? File.ReadAllText(SecretPath).Trim() : "";
        Validate(secret);
        return secret;
    }

    private static void Validate(string secret)
    {
        try
        {
            byte[] bytes = Convert.FromBase64String(secret);
            if (bytes.Length >= 32)
                return;
        }
        catch (FormatException)
        {
        }

        throw new InvalidOperationException("A chave privada de acesso da conta está ausente ou inválida.");
    }
}
