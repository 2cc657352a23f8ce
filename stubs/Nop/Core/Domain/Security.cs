// Stand-in for nopCommerce (Nop.Core.Domain.Security).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Security;

public class SecuritySettings : ISettings
{
    /// <summary>Key of the text encryption (16, 24 or 32 characters).</summary>
    public string EncryptionKey { get; set; } = "nop-stand-in-key-0123456789abcde";
}
