using MailPreviewer.Desktop.Models;
using MimeKit;

namespace MailPreviewer.Desktop.Services;

/// <summary>
/// Odczyt wiadomości EML (MIME) lub MSG do podsumowania pokazywanego w oknie.
/// </summary>
internal sealed class EmlReader
{
    /// <summary>
    /// The extension alone picks the parser, as in MessageAttachments: .msg goes to MsgFileReader,
    /// anything else is read as MIME. Both refuse a file over 25 MiB before parsing it.
    /// </summary>
    public async Task<EmlMessageSummary> ReadSummaryAsync(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (new FileInfo(fullPath).Length > MessageAttachments.MaxMessageBytes)
        {
            throw new InvalidDataException("W tej wersji można otwierać pliki do 25 MiB.");
        }

        if (string.Equals(Path.GetExtension(fullPath), ".msg", StringComparison.OrdinalIgnoreCase))
        {
            // MsgReader parses synchronously, so this runs on the thread pool.
            return await Task.Run(() => MsgFileReader.Read(fullPath)).ConfigureAwait(false);
        }

        await using var input = new FileStream(
            fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var message = await MimeMessage.LoadAsync(input).ConfigureAwait(false);

        var body = message.TextBody;
        var html = message.HtmlBody;
        var textConvertedFromHtml = false;
        // Niektóre klienty wypełniają tylko HTML — wtedy tekst treści powstaje z HTML-a, jak w MsgFileReader.
        if (string.IsNullOrWhiteSpace(body) && !string.IsNullOrWhiteSpace(html))
        {
            body = new HtmlToText().Convert(html);
            textConvertedFromHtml = true;
        }

        // MimeKit reports a missing or unreadable Date header as DateTimeOffset.MinValue.
        return new EmlMessageSummary(
            fullPath,
            message.From.ToString(),
            message.To.ToString(),
            message.Subject ?? string.Empty,
            message.Date == DateTimeOffset.MinValue ? null : message.Date,
            body,
            textConvertedFromHtml,
            string.IsNullOrWhiteSpace(html) ? null : html)
        {
            InlineImages = ReadInlineImages(message, html),
            Attachments = MessageAttachments.ListMime(message)
        };
    }

    private static List<EmlInlineImage> ReadInlineImages(MimeMessage message, string? html)
    {
        var images = new List<EmlInlineImage>();
        foreach (var part in message.BodyParts.OfType<MimePart>())
        {
            if (part.Content is null || part.ContentId is not { } contentId
                || !MessageAttachments.IsReferencedInline(contentId, html))
            {
                continue;
            }

            using var data = new MemoryStream();
            part.Content.DecodeTo(data);
            images.Add(new EmlInlineImage(contentId, part.ContentType.MimeType, data.ToArray()));
        }

        return images;
    }
}
