using System.Text.RegularExpressions;
using Ganss.Xss;
using MailPreviewer.Desktop.Models;

namespace MailPreviewer.Desktop.Services;

/// <summary>
/// Buduje oczyszczony dokument HTML do podglądu w WebView2.
///
/// Bezpieczeństwo: treść HTML wiadomości jest nieufna. Zostaje tylko formatowanie z domyślnej listy
/// HtmlSanitizer, linki bez adresów i obrazy osadzone PNG jako data:. Polityka CSP w dokumencie nie
/// pozwala na nic poza stylami inline i obrazami data:.
/// </summary>
internal sealed class EmailHtmlDocumentBuilder
{
    /// <summary>
    /// Longer bodies cannot be cleaned within the 20 seconds that MainWindow gives BuildDocument.
    /// </summary>
    private const int MaxHtmlCharacters = 5 * 1024 * 1024;

    private const string Header =
        "<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n" +
        "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:\">\n" +
        "</head>\n<body>\n";

    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    private readonly HtmlSanitizer _sanitizer = CreateSanitizer();

    private static HtmlSanitizer CreateSanitizer()
    {
        var sanitizer = new HtmlSanitizer();
        // Only cid: references survive, and only an img src is then turned into an image.
        sanitizer.AllowedSchemes.Clear();
        sanitizer.AllowedSchemes.Add("cid");
        // Links keep their text but lose the address.
        sanitizer.AllowedAttributes.Remove("href");
        sanitizer.AllowedTags.Remove("form");
        // The default pattern refuses '<' and '>'; a url() in any style value is refused as well.
        sanitizer.DisallowCssPropertyValue = new Regex(@"[<>]|url\s*\(", RegexOptions.IgnoreCase);
        return sanitizer;
    }

    /// <summary>Null for a body that can be built, else the warning shown instead of the HTML view.</summary>
    public static string? GetRejectionReason(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        return html.Length > MaxHtmlCharacters
            ? "Treść HTML tej wiadomości jest za duża, aby ją bezpiecznie oczyścić (limit 5 MiB). Pozostawiono widok tekstowy."
            : null;
    }

    public string BuildDocument(string html, IReadOnlyList<EmlInlineImage> images)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentNullException.ThrowIfNull(images);
        using var document = _sanitizer.SanitizeDom(html);
        // A cid: source becomes a data: URI only when its image's bytes are a PNG, whatever type
        // the message declares; every other image source is removed.
        foreach (var image in document.QuerySelectorAll("img"))
        {
            var png = FindPng(image.GetAttribute("src"), images);
            if (png is null)
            {
                image.RemoveAttribute("src");
            }
            else
            {
                image.SetAttribute("src", "data:image/png;base64," + Convert.ToBase64String(png));
            }
        }

        return Header + (document.Body?.InnerHtml ?? string.Empty) + "\n</body>\n</html>\n";
    }

    private static byte[]? FindPng(string? source, IReadOnlyList<EmlInlineImage> images)
    {
        if (source is null || !source.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Content ids are compared without angle brackets and ignoring case, as
        // MessageAttachments.IsReferencedInline matches them.
        var id = Uri.UnescapeDataString(source[4..]).Trim();
        var image = images.FirstOrDefault(candidate =>
            string.Equals(candidate.ContentId.Trim().Trim('<', '>').Trim(), id, StringComparison.OrdinalIgnoreCase));
        return image is not null && image.Data.AsSpan().StartsWith(PngSignature) ? image.Data : null;
    }
}
