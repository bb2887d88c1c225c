namespace MailPreviewer.Licensing;

/// <summary>Rodzaj dostępu wynikający ze stanu licencji.</summary>
public enum AccessKind
{
    Demo,
    DemoExpired,
    Licensed,
    GraceActive,
    Locked,
    /// <summary>The licence could not be evaluated.</summary>
    Restricted
}

/// <summary>
/// Result of checking a key; shown as L and three digits. Notices (L040, L050…) are strings kept
/// apart from these codes.
/// </summary>
public enum LicenseErrorCode
{
    /// <summary>Not evaluated.</summary>
    None = 0,
    Ok = 1,
    BadFormat = 2,
    UnknownKeyId = 3,
    BadSignature = 4,
    BadPayload = 5,
    WrongInstallation = 6,
    Expired = 7
}

/// <summary>Dane licencji z podpisanego klucza.</summary>
public sealed record LicenseInfo(string Customer, DateOnly Expires, bool IsPilot);

/// <summary>
/// Stan licencji dla okna. DaysLeft counts days of the demo, of the licence or of the grace
/// period, depending on Kind; Notice is one of the L0xx notices or null.
/// </summary>
public readonly record struct LicenseStatus(
    AccessKind Kind,
    int DaysLeft,
    LicenseInfo? Info,
    LicenseErrorCode KeyError,
    string? Notice,
    string MachineCode)
{
    public bool CanOpenMessages => Kind is AccessKind.Demo or AccessKind.Licensed or AccessKind.GraceActive;
}

/// <summary>
/// Wynik weryfikacji klucza. Info is set once signature and payload are good, even for another
/// installation or an expired key.
/// </summary>
public sealed record LicenseVerification(LicenseErrorCode Error, LicenseInfo? Info)
{
    public bool IsUsable => Error == LicenseErrorCode.Ok;

    public string Code => $"L{(int)Error:000}";
}

/// <summary>Wynik wklejenia klucza w oknie licencji.</summary>
public sealed record ImportResult(bool Saved, LicenseVerification Verification, string? Notice);
