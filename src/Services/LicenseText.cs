/*
 * Builds the Polish user-facing texts for license state, given a LicenseStatus, an error code or
 * an import result. Banner returns the severity, title and message for the main window's
 * persistent bar, or null when no bar is shown. Describe gives the fuller text for the license
 * window and adds key-error and notice lines. Both append the same notice suffix from
 * DescribeNotice, so a clock or storage problem is reported in both places. DescribeError and
 * DescribeImportFailure turn key verification failures into messages that carry their L-prefixed
 * code.
 */
using MailPreviewer.Licensing;
using Microsoft.UI.Xaml.Controls;

namespace MailPreviewer.Desktop.Services;

/// <summary>
/// Treści komunikatów licencyjnych po polsku: baner w głównym oknie i okno licencji.
/// </summary>
internal static class LicenseText
{
    /// <summary>
    /// A licensed, non-pilot status gets a warning banner only at or below this many days left: 30
    /// days gives a warning, 31 gives no banner.
    /// </summary>
    private const int ExpiryWarningDays = 30;

    /// <summary>
    /// Picks the Polish singular only for exactly 1 ("1 dzień"); every other count, including 0,
    /// uses "dni", e.g. 5 gives "5 dni".
    /// </summary>
    public static string Days(int count)
    {
        if (count == 1) return "1 dzień";
        return $"{count} dni";
    }

    /// <summary>
    /// The fixed pattern with the invariant culture gives two-digit day, two-digit month and
    /// four-digit year with dots, whatever the system culture.
    /// </summary>
    private static string Date(DateOnly date) => date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Baner trwały w oknie głównym. Null = brak banera (np. licencja bez uwag).</summary>
    public static (InfoBarSeverity Severity, string Title, string Message)? Banner(LicenseStatus status)
    {
        // The notice is worked out first but is only added when one of the arms below produces a
        // banner, so a notice alone never creates a banner.
        var noticeSuffix = DescribeNotice(status.Notice);
        // Arm order matters: the pilot arm comes before the expiry-warning arm, so a pilot license
        // always gets the informational banner, whatever its days left. A licensed status with
        // more than 30 days left, or a Licensed or GraceActive status with null Info, falls to
        // null.
        var banner = status.Kind switch
        {
            AccessKind.Demo => ((InfoBarSeverity, string, string)?)(InfoBarSeverity.Informational,
                "Wersja demonstracyjna",
                status.DaysLeft == 0
                    ? "Dziś kończy się okres demonstracyjny. Potem otwieranie wiadomości zostanie zablokowane."
                    : $"Do końca okresu demonstracyjnego: {Days(status.DaysLeft)}. Potem otwieranie wiadomości zostanie zablokowane."),
            AccessKind.DemoExpired => (InfoBarSeverity.Error,
                "Okres demonstracyjny zakończył się",
                "Otwieranie wiadomości jest zablokowane. Wprowadź klucz licencyjny."),
            AccessKind.Licensed when status.Info is { IsPilot: true } pilot => (InfoBarSeverity.Informational,
                "Wdrożenie pilotażowe",
                $"Licencja pilotażowa ważna do {Date(pilot.Expires)} (pozostało: {Days(status.DaysLeft)})."),
            AccessKind.Licensed when status.Info is { } licensed && status.DaysLeft <= ExpiryWarningDays => (InfoBarSeverity.Warning,
                "Licencja wkrótce wygasa",
                $"Licencja ważna do {Date(licensed.Expires)} (pozostało: {Days(status.DaysLeft)}). Skontaktuj się w sprawie odnowienia."),
            AccessKind.GraceActive when status.Info is { } expired => (InfoBarSeverity.Warning,
                "Licencja wygasła",
                $"Termin minął {Date(expired.Expires)}. Okres przejściowy: " +
                (status.DaysLeft == 0
                    ? "dziś ostatni dzień."
                    : $"jeszcze {Days(status.DaysLeft)}.") +
                " Potem otwieranie wiadomości zostanie zablokowane. Wprowadź nowy klucz."),
            AccessKind.Locked => (InfoBarSeverity.Error,
                "Licencja wygasła",
                "Okres przejściowy minął. Otwieranie wiadomości jest zablokowane. Wprowadź nowy klucz licencyjny."),
            _ => null
        };
        // No banner means the notice is dropped as well.
        if (banner is not { } b)
        {
            return null;
        }

        // The notice is added to the message with a space, and severity and title stay as they
        // are.
        return noticeSuffix is null
            ? b
            : (b.Item1, b.Item2, b.Item3 + " " + noticeSuffix);
    }

    /// <summary>Opis stanu dla okna licencji.</summary>
    public static string Describe(LicenseStatus status)
    {
        // Unlike Banner, every kind gets text here. Licensed, GraceActive or Locked with null Info
        // falls to the generic "no valid license" sentence.
        var text = status.Kind switch
        {
            AccessKind.Demo => $"Tryb demonstracyjny. Pozostało: {Days(status.DaysLeft)}.",
            AccessKind.DemoExpired => "Okres demonstracyjny zakończył się. Otwieranie wiadomości jest zablokowane.",
            AccessKind.Licensed when status.Info is { } licensed =>
                $"Licencja {(licensed.IsPilot ? "pilotażowa" : "standardowa")} ważna do {Date(licensed.Expires)} " +
                $"(pozostało: {Days(status.DaysLeft)}).\nKlient: {licensed.Customer}",
            AccessKind.GraceActive when status.Info is { } pending =>
                $"Licencja wygasła {Date(pending.Expires)}. Okres przejściowy: {Days(status.DaysLeft)}.\nKlient: {pending.Customer}",
            AccessKind.Locked when status.Info is { } expired =>
                $"Licencja wygasła {Date(expired.Expires)}, okres przejściowy minął. Otwieranie wiadomości jest zablokowane.\n" +
                $"Klient: {expired.Customer}",
            _ => "Brak ważnej licencji."
        };

        // Expired is left out because the Locked and GraceActive texts already describe expiry.
        if (status.KeyError is not LicenseErrorCode.Ok and not LicenseErrorCode.Expired)
        {
            // The code is shown as "L" plus at least three zero-padded digits of the enum value,
            // e.g. a value of 7 gives "L007".
            text += $"\nZapisany klucz nie działa: {DescribeError(status.KeyError)} (L{(int)status.KeyError:000}).";
        }

        // The notice goes on its own line after any key-error line.
        var noticeSuffix = DescribeNotice(status.Notice);
        if (noticeSuffix is not null)
        {
            text += "\n" + noticeSuffix;
        }

        return text;
    }

    /// <summary>
    /// Codes not listed here, including Ok, give the generic "unknown key error" text.
    /// </summary>
    public static string DescribeError(LicenseErrorCode code) => code switch
    {
        LicenseErrorCode.BadFormat => "Nieprawidłowy format klucza. Skopiuj cały klucz (zaczyna się od S8MP1.).",
        LicenseErrorCode.UnknownKeyId => "Nieznany identyfikator klucza. Klucz może wymagać nowszej wersji aplikacji.",
        LicenseErrorCode.BadSignature => "Podpis klucza jest nieprawidłowy. Klucz został zmieniony lub uszkodzony.",
        LicenseErrorCode.BadPayload => "Klucz zawiera nieprawidłowe dane.",
        LicenseErrorCode.WrongInstallation => "Klucz został wystawiony dla innego komputera. Przekaż sprzedawcy kod instalacji z tego okna.",
        LicenseErrorCode.Expired => "Licencja wygasła i okres przejściowy minął. Poproś o nowy klucz.",
        _ => "Nieznany błąd klucza."
    };

    /// <summary>Komunikat przy nieudanym wklejeniu klucza.</summary>
    public static string DescribeImportFailure(ImportResult result)
    {
        // An undetermined installation code is checked first, because no verification result is
        // meaningful without it.
        if (result.Notice == "L040")
        {
            return "Nie można ustalić kodu instalacji tego komputera (L040).";
        }

        // A key that verified but was not saved gets a storage-permission message instead of a
        // verification error.
        if (result.Verification.IsUsable && !result.Saved)
        {
            return "Klucz jest poprawny, ale nie udało się go zapisać. Sprawdź uprawnienia do folderu " +
                   "%ProgramData%\\Raldalin\\MailPreviewer lub uruchom okno licencji jako administrator (L052).";
        }

        // Any other failure shows the error text followed by the verification's own code in
        // parentheses.
        return DescribeError(result.Verification.Error) + $" ({result.Verification.Code})";
    }

    /// <summary>Uwagi nakładane na stan licencji (np. cofnięcie zegara, brak trwałej tożsamości).</summary>
    public static string? DescribeNotice(string? notice) => notice switch
    {
        "L040" => "Nie można ustalić kodu instalacji komputera (L040).",
        "L050" => "Wykryto cofnięcie zegara systemowego (L050).",
        "L051" => "Plik stanu okresu demonstracyjnego jest uszkodzony (L051).",
        "L052" => "Nie można zapisać stanu licencji (L052). Sprawdź uprawnienia do folderu danych.",
        "L099" => "Nie udało się sprawdzić licencji (L099). Szczegóły w dzienniku błędów.",
        _ => null
    };
}
