// The maker's production public keys are not part of this source. Production is therefore an
// empty set, and this build refuses every licence key (UnknownKeyId, L003); only the 30-day demo
// works. Tests make their own key pair and hand it to LicenseVerifier.
namespace MailPreviewer.Licensing;

/// <summary>Klucze publiczne (ECDSA P-256, SubjectPublicKeyInfo) według identyfikatora klucza.</summary>
public static class LicensePublicKeys
{
    public static IReadOnlyDictionary<string, byte[]> Production { get; } = new Dictionary<string, byte[]>();
}
