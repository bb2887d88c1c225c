namespace MailPreviewer.Desktop.Models;

/// <summary>
/// Obraz osadzony, do którego treść HTML odwołuje się przez cid:. ContentId is as stored in the
/// message, angle brackets included when present.
/// </summary>
internal sealed record EmlInlineImage(string ContentId, string ContentType, byte[] Data);
