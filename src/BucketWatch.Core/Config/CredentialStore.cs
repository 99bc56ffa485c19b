/*
 * Keeps secrets in a JSON file that maps each key to a Base64 string holding an AES-encrypted,
 * HMAC-signed value, with the machine key read from a file beside that JSON file. Set loads the
 * whole map, seals the new value and rewrites the file. TryGet unseals one entry and turns every
 * read or crypto failure into a problem text instead of an exception. Only Set creates the machine
 * key, so a read before any save reports a missing key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BucketWatch.Core.Config;

/// <summary>The watches' secrets, encrypted with AES under a random machine key that is kept in
/// the same folder and made on the first save. The service and the window read each other's.</summary>
public static class CredentialStore
{
    public static string? TryGet(string key, out string? problem, string? path = null)
    {
        path ??= Paths.SecretsFile;
        problem = null;
        try
        {
            if (Read(path).TryGetValue(key, out var sealedValue))
                return Unprotect(sealedValue, KeyFile(path, create: false));
            // Reached only when the map has no such key. TokenStore.TryLoad recognises this case
            // by its opening words "No secret", so changing them changes that message too.
            problem = $"No secret is saved under {key}. Edit the watch and enter it, or use 'bucketwatch-svc secret'.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
            or JsonException or FormatException)
        {
            problem = $"The saved secret {key} could not be read ({ex.Message}).";
        }
        return null;
    }

    public static void Set(string key, string secret, string? path = null)
    {
        path ??= Paths.SecretsFile;
        var all = Read(path);
        // Other entries survive because the existing map is loaded first and only this key is
        // replaced before the whole map is written back.
        all[key] = Protect(secret, KeyFile(path, create: true));
        File.WriteAllText(path, JsonSerializer.Serialize(all));
    }

    /// <summary>
    /// A missing file and a file holding JSON null both give an empty map.
    /// </summary>
    private static Dictionary<string, string> Read(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];

    /// <summary>64 random bytes beside the store: the first half encrypts, the second signs.</summary>
    private static byte[] KeyFile(string storePath, bool create)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(storePath))!;
        var file = Path.Combine(dir, "machine.key");
        if (File.Exists(file)) return File.ReadAllBytes(file);
        if (!create) throw new CryptographicException("The machine key is missing.");
        Directory.CreateDirectory(dir);
        var key = new byte[64];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
        File.WriteAllBytes(file, key);
        return key;
    }

    private static string Protect(string plain, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key.Take(32).ToArray();
        aes.GenerateIV();
        var data = Encoding.UTF8.GetBytes(plain);
        using var enc = aes.CreateEncryptor();
        // The sealed layout is IV (16 bytes), then the ciphertext, then a 32-byte HMAC-SHA256 of
        // both; a 5-byte secret pads to one 16-byte block, giving 16 + 16 + 32 = 64 bytes and 88
        // Base64 characters.
        var body = aes.IV.Concat(enc.TransformFinalBlock(data, 0, data.Length)).ToArray();
        using var mac = new HMACSHA256(key.Skip(32).ToArray());
        return Convert.ToBase64String(body.Concat(mac.ComputeHash(body)).ToArray());
    }

    private static string Unprotect(string sealedValue, byte[] key)
    {
        var all = Convert.FromBase64String(sealedValue);
        // 48 bytes is an IV plus a MAC with no ciphertext at all, so anything shorter cannot be a
        // sealed value.
        if (all.Length < 16 + 32) throw new CryptographicException("The saved value is damaged.");
        var body = all.Take(all.Length - 32).ToArray();
        using var mac = new HMACSHA256(key.Skip(32).ToArray());
        // The signature is checked before decrypting, so a value sealed under another machine key
        // fails here rather than decrypting to garbage.
        if (!mac.ComputeHash(body).SequenceEqual(all.Skip(body.Length)))
            throw new CryptographicException("The saved value does not match this computer's key.");
        using var aes = Aes.Create();
        aes.Key = key.Take(32).ToArray();
        aes.IV = body.Take(16).ToArray();
        using var dec = aes.CreateDecryptor();
        return Encoding.UTF8.GetString(dec.TransformFinalBlock(body, 16, body.Length - 16));
    }
}
