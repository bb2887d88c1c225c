/*
 * Reads an Outlook .msg file into the EmlMessageSummary used for EML files, so both formats share
 * one model. Read first checks that the file starts with the OLE compound-file signature, then
 * parses with MsgReader. Any parse failure other than cancellation becomes an InvalidDataException
 * with the cause as its inner exception. The attachment list comes from
 * MessageAttachments.ListMsg, the same filter that MessageAttachments.SaveAsync applies later.
 */
using System.Text;
using MailPreviewer.Desktop.Models;
using MimeKit.Text;

namespace MailPreviewer.Desktop.Services;

/// <summary>
/// Odczyt pliku Outlook (.msg).
/// </summary>
internal static class MsgFileReader
{
    /// <summary>
    /// Eight bytes that every file in compound-file format begins with.
    /// </summary>
    private static readonly byte[] CompoundFileSignature = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    /// <summary>
    /// The header check throws its own InvalidDataException outside the try, so that message
    /// reaches the caller without wrapping.
    /// </summary>
    public static EmlMessageSummary Read(string fullPath)
    {
        // Plik .msg musi zaczynać się sygnaturą pliku złożonego OLE; inaczej nie jest wiadomością Outlooka.
        using (var file = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The buffer is sized from the signature, so a file shorter than 8 bytes reads too few
            // bytes and is rejected.
            var header = new byte[CompoundFileSignature.Length];
            // ReadAtLeast with throwOnEndOfStream false returns a short count instead of throwing
            // for a short file.
            if (file.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length
                || !header.AsSpan().SequenceEqual(CompoundFileSignature))
            {
                throw new InvalidDataException(
                    "Plik nie wygląda na wiadomość programu Outlook (.msg).");
            }
        }

        // The header stream is already closed here, so MsgReader can open the file again.
        try
        {
            // Runs only after the header check has passed.
            return ReadCore(fullPath);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The inner exception keeps the parser's error for diagnosis while the caller gets a
            // single exception type.
            throw new InvalidDataException(
                "Nie udało się odczytać pliku MSG. Plik może być uszkodzony lub mieć nieobsługiwany format.", ex);
        }
    }

    /// <summary>
    /// Builds the summary from one MsgReader Message, which is disposed when the method returns.
    /// </summary>
    private static EmlMessageSummary ReadCore(string fullPath)
    {
        using var message = new MsgReader.Outlook.Storage.Message(fullPath, FileAccess.Read);

        // Stays empty when the message has no sender.
        string from = string.Empty;
        var sender = message.Sender;
        // Sender details are read only when a sender object exists.
        if (sender is not null)
        {
            var displayName = sender.DisplayName;
            var email = sender.Email;
            // With a name and an address the result is "Name <address>". With only one of them,
            // that one is used. With neither, it is empty.
            from = string.IsNullOrWhiteSpace(displayName)
                ? (email ?? string.Empty)
                : string.IsNullOrWhiteSpace(email)
                    ? displayName
                    : $"{displayName} <{email}>";
        }

        // A null result from MsgReader becomes an empty string.
        var to = message.GetEmailRecipients(MsgReader.Outlook.RecipientType.To, false, false)
                 ?? string.Empty;

        // The stored plain-text body is used as it is when present.
        var body = message.BodyText;
        var html = message.BodyHtml;
        // Left false when the stored plain-text body is used.
        var textConvertedFromHtml = false;
        // textConvertedFromHtml marks that the plain text was derived from HTML rather than stored
        // in the file.
        if (string.IsNullOrWhiteSpace(body) && !string.IsNullOrWhiteSpace(html))
        {
            // Niektóre klienty wypełniają tylko HTML — wtedy tekst treści powstaje z HTML-a.
            body = new HtmlToText().Convert(html);
            // Set together with the converted body, so the flag is true exactly when the text came
            // from HTML.
            textConvertedFromHtml = true;
        }

        // Blank HTML is passed as null and gives an empty inline-image list, so no HTML rendering
        // is attempted.
        return new EmlMessageSummary(
            fullPath,
            from,
            to,
            message.Subject ?? string.Empty,
            message.SentOn,
            body,
            textConvertedFromHtml,
            string.IsNullOrWhiteSpace(html) ? null : html)
        {
            InlineImages = string.IsNullOrWhiteSpace(html)
                ? []
                : MsgInlineImageReader.Read(message, CancellationToken.None),
            Attachments = MessageAttachments.ListMsg(message)
        };
    }
}
