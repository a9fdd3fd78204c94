using System.Security.Cryptography;
using System.Text;

namespace ValdaTec.Config;

/// <summary>
/// Seals secrets (the API key) with the Windows data protection API for the current user. Both
/// calls answer null instead of throwing — elsewhere, or when the text can't be opened — so
/// AppConfig keeps its plaintext fallback and never loses a config.
/// </summary>
public static class SecretStore
{
    public static string? Protect(string? plain)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(plain)) return null;
        try
        {
            var sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(sealedBytes);
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException) { return null; }
    }

    public static string? Unprotect(string? sealed64)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(sealed64)) return null;
        try
        {
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(sealed64), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or PlatformNotSupportedException) { return null; }
    }
}
