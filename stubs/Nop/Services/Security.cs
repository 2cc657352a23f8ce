// Stand-in for nopCommerce (Nop.Services.Security): permission names and text encryption / password hashing.
using System.Security.Cryptography;
using System.Text;
using Nop.Core.Domain.Security;

namespace Nop.Services.Security;

/// <summary>Names of the standard permissions.</summary>
public static class StandardPermission
{
    public static class Configuration
    {
        public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
    }
}

public interface IEncryptionService
{
    string CreateSaltKey(int size);
    string CreatePasswordHash(string password, string saltkey, string passwordFormat);
    string EncryptText(string plainText, string encryptionPrivateKey = "");
}

public class EncryptionService : IEncryptionService
{
    private readonly SecuritySettings _securitySettings;

    public EncryptionService(SecuritySettings securitySettings)
    {
        _securitySettings = securitySettings;
    }

    /// <summary>Random salt, Base64 of <paramref name="size"/> bytes.</summary>
    public string CreateSaltKey(int size) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));

    /// <summary>Hex hash (algorithm named by <paramref name="passwordFormat"/>, e.g. SHA512) of password + salt.</summary>
    public string CreatePasswordHash(string password, string saltkey, string passwordFormat)
    {
        using var hash = IncrementalHash.CreateHash(new HashAlgorithmName(passwordFormat.ToUpperInvariant()));
        hash.AppendData(Encoding.UTF8.GetBytes(string.Concat(password, saltkey)));
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>AES (CBC, random IV written before the cipher text), Base64.</summary>
    public string EncryptText(string plainText, string encryptionPrivateKey = "")
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(encryptionPrivateKey) ? _securitySettings.EncryptionKey : encryptionPrivateKey);
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. cipher]);
    }
}
