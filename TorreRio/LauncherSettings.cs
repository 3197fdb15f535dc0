using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lorvinor.Patching;

namespace TorreRio;

// The player's own settings. Their access key lives here, encrypted with the Windows data-protection API so it's tied to their
// account and never needs to travel in plain text or get baked into anything shared.
public sealed class LauncherSettings
{
    public string Channel { get; set; } = "stable";
    public string? InstallRoot { get; set; }

    // Base64 blob produced by DPAPI; null = no key stored.
    public string? ProtectedKey { get; set; }

    private static readonly byte[] KeyEntropy = "TorreRio.AccessKey"u8.ToArray();

    public string? GetKey()
    {
        if (ProtectedKey is null)
            return null;
        try
        {
            // The same entropy bytes and CurrentUser scope must be used as in SetKey, or every
            // stored key fails to decrypt.
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(ProtectedKey), KeyEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Callers cannot tell an undecryptable key from no key; both yield null.
            return null;        // Corrupt or copied from another profile — treat as unset.
        }
    }

    public void SetKey(string? key)
    {
        // An empty string clears the stored key rather than encrypting an empty value.
        ProtectedKey = string.IsNullOrEmpty(key)
            ? null
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), KeyEntropy, DataProtectionScope.CurrentUser));
    }

    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvinor");
    public static string DefaultInstallRoot => Path.Combine(DataDir, "Game");

    /// <summary>
    /// Each channel gets its own subfolder, so channels never share an install.
    /// </summary>
    public string InstallDir(string channel) => Path.Combine(InstallRoot ?? DefaultInstallRoot, channel);

    private static string FilePath => Path.Combine(DataDir, "launcher-settings.json");

    public static LauncherSettings Load()
    {
        try
        {
            // Unreadable or malformed settings fall back to defaults, losing the channel, folder
            // and key until the next Save.
            return File.Exists(FilePath) ? Json.Parse<LauncherSettings>(File.ReadAllBytes(FilePath)) : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException)
        {
            return new();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(DataDir);
        // Writes the whole file in one call; the key is only ever saved in its protected form.
        File.WriteAllBytes(FilePath, Json.Bytes(this));
    }
}
