using MailPreviewer.Desktop.Services;
using MailPreviewer.Licensing;
using Microsoft.UI.Xaml.Controls;

namespace MailPreviewer.Tests;

public class LicenseTextTests
{
    private static readonly LicenseInfo Standard = new("Firma", new DateOnly(2026, 6, 30), false);

    private static LicenseStatus Status(AccessKind kind, int daysLeft, LicenseInfo? info = null,
        LicenseErrorCode keyError = LicenseErrorCode.Ok, string? notice = null)
        => new(kind, daysLeft, info, keyError, notice, "ABCD-1234-EF56-7890");

    [Fact]
    public void Banner_matches_each_licence_state()
    {
        Assert.Equal((InfoBarSeverity.Informational, "Wersja demonstracyjna"), Title(Status(AccessKind.Demo, 29)));
        Assert.Contains("Dziś kończy się", LicenseText.Banner(Status(AccessKind.Demo, 0))!.Value.Message);
        Assert.Equal((InfoBarSeverity.Informational, "Wdrożenie pilotażowe"),
            Title(Status(AccessKind.Licensed, 200, Standard with { IsPilot = true })));
        Assert.Null(LicenseText.Banner(Status(AccessKind.Licensed, 31, Standard)));
        var nearEnd = LicenseText.Banner(Status(AccessKind.Licensed, 1, Standard))!.Value;
        Assert.Equal((InfoBarSeverity.Warning, "Licencja ważna do 30.06.2026 (pozostało: 1 dzień). Skontaktuj się w sprawie odnowienia."),
            (nearEnd.Severity, nearEnd.Message));
        Assert.Contains("jeszcze 5 dni.", LicenseText.Banner(Status(AccessKind.GraceActive, 5, Standard))!.Value.Message);
        var locked = LicenseText.Banner(Status(AccessKind.Locked, 0, Standard, LicenseErrorCode.Expired, "L050"))!.Value;
        Assert.Equal(InfoBarSeverity.Error, locked.Severity);
        Assert.EndsWith(" Wykryto cofnięcie zegara systemowego (L050).", locked.Message);
    }

    [Fact]
    public void Description_names_state_customer_and_key_error()
    {
        Assert.Equal("Tryb demonstracyjny. Pozostało: 29 dni.\nZapisany klucz nie działa: " +
                     LicenseText.DescribeError(LicenseErrorCode.WrongInstallation) + " (L006).",
            LicenseText.Describe(Status(AccessKind.Demo, 29, keyError: LicenseErrorCode.WrongInstallation)));
        Assert.Equal("Licencja pilotażowa ważna do 30.06.2026 (pozostało: 3 dni).\nKlient: Firma",
            LicenseText.Describe(Status(AccessKind.Licensed, 3, Standard with { IsPilot = true })));
        Assert.StartsWith("Licencja wygasła 30.06.2026. Okres przejściowy: 2 dni.",
            LicenseText.Describe(Status(AccessKind.GraceActive, 2, Standard)));
        Assert.Equal("Licencja wygasła 30.06.2026, okres przejściowy minął. Otwieranie wiadomości jest zablokowane.\nKlient: Firma",
            LicenseText.Describe(Status(AccessKind.Locked, 0, Standard, LicenseErrorCode.Expired)));
    }

    [Fact]
    public void Import_failure_names_installation_code_storage_or_key_error()
    {
        var usable = new LicenseVerification(LicenseErrorCode.Ok, Standard);

        Assert.Contains("(L040)", LicenseText.DescribeImportFailure(new ImportResult(false, usable, "L040")));
        Assert.EndsWith("(L052).", LicenseText.DescribeImportFailure(new ImportResult(false, usable, "L052")));
        Assert.Equal(LicenseText.DescribeError(LicenseErrorCode.BadSignature) + " (L004)",
            LicenseText.DescribeImportFailure(new ImportResult(false, new LicenseVerification(LicenseErrorCode.BadSignature, null), null)));
    }

    private static (InfoBarSeverity, string) Title(LicenseStatus status)
    {
        var banner = LicenseText.Banner(status)!.Value;
        return (banner.Severity, banner.Title);
    }
}
