namespace MailPreviewer.Desktop.Models;

/// <summary>
/// Odczytana wiadomość EML/MSG: nagłówki, treść tekstowa, HTML, obrazy osadzone i załączniki.
/// </summary>
/// <param name="Date">Null when the message has no date.</param>
/// <param name="TextBody">Null when no text/plain or text/html part was found.</param>
/// <param name="TextConvertedFromHtml">True when TextBody was made from the HTML body.</param>
internal sealed record EmlMessageSummary(
    string FilePath,
    string From,
    string To,
    string Subject,
    DateTimeOffset? Date,
    string? TextBody,
    bool TextConvertedFromHtml,
    string? HtmlBody)
{
    /// <summary>Parts referenced from the HTML body as cid:, decoded.</summary>
    public IReadOnlyList<EmlInlineImage> InlineImages { get; init; } = [];

    public IReadOnlyList<EmlAttachment> Attachments { get; init; } = [];
}
