using MailPreviewer.Desktop.Models;
using Attachment = MsgReader.Outlook.Storage.Attachment;
using Message = MsgReader.Outlook.Storage.Message;

namespace MailPreviewer.Desktop.Services;

/// <summary>
/// Obrazy osadzone wiadomości MSG: załączniki, do których treść HTML odwołuje się przez cid:.
/// </summary>
internal static class MsgInlineImageReader
{
    public static IReadOnlyList<EmlInlineImage> Read(Message message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        var html = message.BodyHtml;
        var images = new List<EmlInlineImage>();
        foreach (var attachment in message.Attachments.OfType<Attachment>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!MessageAttachments.IsReferencedInline(attachment.ContentId, html))
            {
                continue;
            }

            byte[]? data;
            try
            {
                data = attachment.Data;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Uszkodzony obraz jest pomijany, tak jak uszkodzony załącznik w MessageAttachments.ListMsg.
                continue;
            }

            if (data is not null)
            {
                images.Add(new EmlInlineImage(
                    attachment.ContentId, attachment.MimeType ?? "application/octet-stream", data));
            }
        }

        return images.AsReadOnly();
    }
}
