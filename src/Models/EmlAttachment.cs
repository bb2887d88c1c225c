namespace MailPreviewer.Desktop.Models;

/// <summary>
/// Załącznik z listy MessageAttachments. Index is its position in that filtered list; Size is -1
/// when unknown and SizeApproximate marks an estimate.
/// </summary>
internal sealed record EmlAttachment(int Index, string FileName, long Size, bool SizeApproximate);
