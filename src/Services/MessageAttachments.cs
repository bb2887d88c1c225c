/*
 * Lists the attachments of EML messages (MimeKit) and MSG messages (MsgReader) and saves a chosen
 * one to disk. Listing and saving both select items through MimeEntities or MsgAttachments, so an
 * EmlAttachment's Index is a position in the same filtered list on both sides. SaveAsync never
 * reuses the parsed message: it reopens the file, selects again and checks that index and
 * sanitized name still match, and throws InvalidDataException with ChangedMessage if they do not.
 * Data goes to a temporary file in the destination folder. That file is moved over the destination
 * and then marked with a Zone.Identifier stream.
 */
using MailPreviewer.Desktop.Models;
using MimeKit;
using MimeKit.Text;
using Attachment = MsgReader.Outlook.Storage.Attachment;
using Message = MsgReader.Outlook.Storage.Message;

namespace MailPreviewer.Desktop.Services;

/// <summary>
/// Listowanie i zapisywanie załączników wiadomości EML/MSG.
///
/// Bezpieczeństwo: plik wiadomości jest nieufny. Zapis odwołuje się do elementu z ostatniego listowania
/// po indeksie i nazwie, które są ponownie sprawdzane przy zapisie. Nazwa użyta do zapisu jest
/// sanityzowana i nigdy nie jest ścieżką podaną w pliku wiadomości.
/// </summary>
internal static class MessageAttachments
{
    /// <summary>
    /// At most this many attachments are listed. Items referenced inline from the HTML body do not
    /// count toward it.
    /// </summary>
    public const int MaxListed = 50;
    /// <summary>Limit liczby obserwowanych elementów, aby wiadomość nie mogła zużyć pamięci.</summary>
    private const int MaxScanned = 256;
    /// <summary>Największy obsługiwany rozmiar pliku wiadomości; większe pliki są odrzucane przed wczytaniem do pamięci.</summary>
    internal const long MaxMessageBytes = 25L * 1024 * 1024;
    /// <summary>
    /// Thrown when the index or name from the earlier listing no longer matches the file on disk.
    /// </summary>
    private const string ChangedMessage = "Plik wiadomości zmienił się od otwarcia. Otwórz go ponownie.";

    /// <summary>
    /// Built once and compared case-insensitively, so "nul" and "Com3" match as well.
    /// </summary>
    private static readonly HashSet<string> ReservedNames = BuildReservedNames();

    /// <summary>
    /// Holds CON, PRN, AUX, NUL and COM1–COM9, LPT1–LPT9: 22 names in all.
    /// </summary>
    private static HashSet<string> BuildReservedNames()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CON", "PRN", "AUX", "NUL" };
        for (var i = 1; i <= 9; i++)
        {
            names.Add($"COM{i}");
            names.Add($"LPT{i}");
        }

        return names;
    }

    /// <summary>
    /// Each entry's Index is its position in the filtered list, and that is what SaveAsync later
    /// looks up.
    /// </summary>
    public static IReadOnlyList<EmlAttachment> ListMime(MimeMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The filter skips parts that the HTML body shows inline and stops at MaxListed or
        // MaxScanned.
        var entities = MimeEntities(message);
        var result = new List<EmlAttachment>(entities.Count);
        for (var i = 0; i < entities.Count; i++)
        {
            // Only a MimePart has decodable content to measure. An embedded message, or content
            // that cannot be measured, gets -1.
            var size = entities[i] is MimePart part ? EstimateSize(part) : -1L;
            // The last argument is true exactly when a size estimate was available.
            result.Add(new EmlAttachment(i, GetMimeName(entities[i], i), size, size >= 0));
        }

        return result.AsReadOnly();
    }

    /// <summary>
    /// Mirrors ListMime for MSG files, with the same filter limits and the same positional index.
    /// </summary>
    public static IReadOnlyList<EmlAttachment> ListMsg(Message message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Only real Attachment objects not referenced inline are kept. Other items from the
        // collection are skipped.
        var attachments = MsgAttachments(message);
        var result = new List<EmlAttachment>(attachments.Count);
        for (var i = 0; i < attachments.Count; i++)
        {
            long size;
            try
            {
                // Reading Data loads the attachment's bytes. A missing payload gives -1.
                size = attachments[i].Data?.Length ?? -1L;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Ten element jest uszkodzony, ale pozostałe nadal można wyświetlić i zapisać.
                size = -1L;
            }

            // The last argument is always false for MSG entries.
            result.Add(new EmlAttachment(i, GetMsgName(attachments[i], i), size, false));
        }

        return result.AsReadOnly();
    }

    /// <summary>Zwraca zapisaną objętość i czy system oznaczył plik jako pobrany z Internetu.</summary>
    public static async Task<(long Bytes, bool Blocked)> SaveAsync(
        string messagePath, EmlAttachment attachment, string destinationPath, CancellationToken cancellationToken = default)
    {
        // Every argument is checked before any file is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(messagePath);
        ArgumentNullException.ThrowIfNull(attachment);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // Both paths are made absolute so the comparison below catches relative or differently
        // written forms of the same file.
        var source = Path.GetFullPath(messagePath);
        var destination = Path.GetFullPath(destinationPath);
        // Writing over the message file would destroy the source while it is being read back.
        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Nie można zapisać załącznika w miejscu pliku wiadomości.");
        }

        // A destination with no parent folder, such as a root path, cannot hold the temporary
        // file.
        var folder = Path.GetDirectoryName(destination)
            ?? throw new InvalidOperationException("Nieprawidłowe miejsce zapisu.");
        // Dane trafiają najpierw do pliku tymczasowego, a docelowy plik powstaje dopiero po udanym zapisie.
        var temporary = Path.Combine(folder, $".{Guid.NewGuid():N}.tmp");
        // Assigned only inside the try, after the stream has been flushed.
        long written;
        try
        {
            // CreateNew fails rather than reuse an existing file. The random GUID name makes a
            // clash unlikely.
            await using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
            {
                // The format is chosen by extension alone: ".msg" in any case goes to MsgReader,
                // and anything else is parsed as MIME.
                if (IsMsg(source))
                {
                    // MsgReader works synchronously, so the read runs on the thread pool. The
                    // token can only stop it from starting.
                    var bytes = await Task.Run(() => ReadMsgData(source, attachment), cancellationToken)
                        .ConfigureAwait(false);
                    await output.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // The MIME path streams the decoded content straight into the temporary file.
                    await WriteMimeAsync(source, attachment, output, cancellationToken).ConfigureAwait(false);
                }

                // Flushing before reading Length makes the reported byte count match what reached
                // the file.
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                // The byte count comes from the temporary file's length after the flush.
                written = output.Length;
            }

            // The temporary file is in the destination folder, so this is a move within one
            // volume. It replaces an existing file of the same name.
            File.Move(temporary, destination, overwrite: true);
        }
        catch
        {
            // Any failure, including cancellation, removes the partial temporary file and is
            // rethrown unchanged.
            TryDelete(temporary);
            throw;
        }

        // The mark is written only after the move, so it lands on the final file. The returned
        // flag says whether it was written.
        var blocked = TryMarkAsFromInternet(destination);
        return (written, blocked);
    }

    /// <summary>
    /// Case-insensitive, so ".MSG" also counts.
    /// </summary>
    private static bool IsMsg(string path)
        => string.Equals(Path.GetExtension(path), ".msg", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shared by listing and saving, so both see the same order and the same filtering for a given
    /// file.
    /// </summary>
    private static List<MimeEntity> MimeEntities(MimeMessage message)
    {
        // Parts whose Content-ID appears as "cid:" in this HTML are shown inline in the body, so
        // they are left out.
        var html = message.HtmlBody;
        var result = new List<MimeEntity>();
        // At most 256 entities are examined, even if fewer than 50 pass the filter.
        foreach (var entity in message.Attachments.Take(MaxScanned))
        {
            // Stops as soon as 50 entries are collected.
            if (result.Count >= MaxListed)
            {
                break;
            }

            // Only leaf parts and embedded messages are kept. Multipart containers are skipped.
            if (entity is MimePart or MessagePart && !IsReferencedInline(entity.ContentId, html))
            {
                result.Add(entity);
            }
        }

        return result;
    }

    /// <summary>
    /// The same name is computed again at save time and compared exactly, so this must stay
    /// deterministic for a given entity and index.
    /// </summary>
    private static string GetMimeName(MimeEntity entity, int index)
    {
        var isMessage = entity is MessagePart;
        // An embedded message has no MimePart file name, so it falls back to the disposition file
        // name and then the content-type name.
        string? raw = entity switch
        {
            MimePart part => part.FileName,
            MessagePart message => message.ContentDisposition?.FileName ?? message.ContentType.Name,
            _ => null
        };
        // Fallbacks are numbered from 1: index 0 gives "zalacznik-1", or "wiadomosc-1.eml" for an
        // embedded message.
        var name = SanitizeFileName(raw, isMessage ? $"wiadomosc-{index + 1}.eml" : $"zalacznik-{index + 1}");
        // An embedded message named "Report" becomes "Report.eml". A name that already has an
        // extension is kept.
        if (isMessage && Path.GetExtension(name).Length == 0)
        {
            name += ".eml";
        }

        return name;
    }

    /// <summary>
    /// Estimates the decoded size from the stored content's length without decoding it.
    /// </summary>
    private static long EstimateSize(MimePart part)
    {
        var content = part.Content;
        var stream = content?.Stream;
        // A stream that cannot seek has no known Length, so the size is reported as unknown.
        if (content is null || stream is null || !stream.CanSeek)
        {
            return -1;
        }

        var encoded = stream.Length;
        // Base64 stores 3 bytes in 4 characters, so 4000 stored bytes give an estimate of 3000.
        // Other encodings count the stored length as it is.
        return content.Encoding == ContentEncoding.Base64 ? encoded * 3L / 4L : encoded;
    }

    /// <summary>
    /// Reparses the message from disk and writes the decoded content of the entry the listing
    /// pointed to.
    /// </summary>
    private static async Task WriteMimeAsync(
        string messagePath, EmlAttachment attachment, Stream output, CancellationToken cancellationToken)
    {
        // Opening with FileShare.Read allows other readers but blocks writers while the message is
        // parsed.
        await using var input = new FileStream(
            messagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The size is checked before parsing, so an oversized file is never loaded.
        if (input.Length > MaxMessageBytes)
        {
            throw new InvalidDataException("W tej wersji można otwierać pliki do 25 MiB.");
        }

        // The whole message is parsed again, so the attachment is taken from the file's current
        // contents and not from the earlier listing.
        using var message = await MimeMessage.LoadAsync(input, cancellationToken).ConfigureAwait(false);
        var entities = MimeEntities(message);
        // An index outside the rebuilt list means the file has fewer qualifying parts than when it
        // was listed.
        if (attachment.Index < 0 || attachment.Index >= entities.Count)
        {
            throw new InvalidDataException(ChangedMessage);
        }

        var entity = entities[attachment.Index];
        // The same index with a different sanitized name also counts as a changed file. The
        // comparison is ordinal and exact.
        if (!string.Equals(GetMimeName(entity, attachment.Index), attachment.FileName, StringComparison.Ordinal))
        {
            throw new InvalidDataException(ChangedMessage);
        }

        // Only the two kinds that the filter keeps are handled. A part without content ends in the
        // default branch.
        switch (entity)
        {
            case MimePart part when part.Content is not null:
                // Content is decoded, so Base64 or quoted-printable is written out as the original
                // bytes.
                await part.Content.DecodeToAsync(output, cancellationToken).ConfigureAwait(false);
                break;
            case MessagePart { Message: not null } embedded:
                // An embedded message is written as a complete MIME message, which matches the
                // ".eml" name given to it.
                await embedded.Message.WriteToAsync(output, cancellationToken).ConfigureAwait(false);
                break;
            default:
                throw new InvalidDataException("Nie udało się odczytać danych załącznika.");
        }
    }

    /// <summary>
    /// The MSG version of the shared filter, with the same inline, MaxScanned and MaxListed rules
    /// as MimeEntities.
    /// </summary>
    private static List<Attachment> MsgAttachments(Message message)
    {
        var html = message.BodyHtml;
        var result = new List<Attachment>();
        // The collection is treated as plain objects, so items that are not Attachment, such as
        // embedded messages, drop out at the type test.
        foreach (var candidate in message.Attachments.Cast<object>().Take(MaxScanned))
        {
            if (result.Count >= MaxListed)
            {
                break;
            }

            // The type test and the inline check are done together. Only items that pass both take
            // a list position.
            if (candidate is Attachment attachment && !IsReferencedInline(attachment.ContentId, html))
            {
                result.Add(attachment);
            }
        }

        return result;
    }

    /// <summary>
    /// MSG names get only the plain "zalacznik-N" fallback and no extension is added.
    /// </summary>
    private static string GetMsgName(Attachment attachment, int index)
        => SanitizeFileName(attachment.FileName, $"zalacznik-{index + 1}");

    /// <summary>
    /// Runs synchronously on the thread pool from SaveAsync and returns the whole attachment as a
    /// byte array.
    /// </summary>
    private static byte[] ReadMsgData(string path, EmlAttachment attachment)
    {
        // Bez tego wstępnego limitu MsgReader i tak cały .msg trafia do pamięci przy otwieraniu.
        if (new FileInfo(path).Length > MaxMessageBytes)
        {
            throw new InvalidDataException("W tej wersji można otwierać pliki do 25 MiB.");
        }

        // The message is reopened from the path so the data comes from the file as it is now.
        using var message = new Message(path, FileAccess.Read);
        var attachments = MsgAttachments(message);
        // Same changed-file checks as the MIME path: the index must be in range and the sanitized
        // name must match exactly.
        if (attachment.Index < 0 || attachment.Index >= attachments.Count)
        {
            throw new InvalidDataException(ChangedMessage);
        }

        var candidate = attachments[attachment.Index];
        // The name is rebuilt from the same index, so it matches the listing only if the item at
        // that position is unchanged.
        if (!string.Equals(GetMsgName(candidate, attachment.Index), attachment.FileName, StringComparison.Ordinal))
        {
            throw new InvalidDataException(ChangedMessage);
        }

        // A missing payload is reported as unreadable data rather than written as an empty file.
        return candidate.Data ?? throw new InvalidDataException("Nie udało się odczytać danych załącznika.");
    }

    /// <summary>
    /// Decides whether an attachment is already shown inside the HTML body, which keeps it out of
    /// the list.
    /// </summary>
    internal static bool IsReferencedInline(string? contentId, string? html)
    {
        // Without a Content-ID or HTML there is nothing to look for, so the attachment is listed.
        if (string.IsNullOrWhiteSpace(contentId) || string.IsNullOrEmpty(html))
        {
            return false;
        }

        // Whitespace and angle brackets are removed, so "<img1@host>" becomes "img1@host".
        var id = contentId.Trim().Trim('<', '>').Trim();
        // The HTML is searched for "cid:img1@host", ignoring case.
        return id.Length > 0 && html.Contains("cid:" + id, StringComparison.OrdinalIgnoreCase);
    }

    // Sanityzacja jest uruchamiana również dla nazw EML/MSG, które parsery już oczyszczają.
    private static string SanitizeFileName(string? raw, string fallback)
    {
        // Turning '/' into '\' lets GetFileName drop folder parts in either style, so
        // "../../run.exe" gives "run.exe". A blank name takes the fallback.
        var name = string.IsNullOrWhiteSpace(raw)
            ? fallback
            : Path.GetFileName(raw.Replace('/', '\\'));
        // Control characters, Unicode format characters such as bidirectional overrides, and
        // characters invalid in file names each become '_'.
        var invalid = Path.GetInvalidFileNameChars();
        // Leading and trailing spaces and trailing dots are then removed, because Windows drops
        // them from file names.
        name = new string(name.Select(c =>
            char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format
            || invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // A name made only of spaces or dots ends up empty here and falls back to the default.
        if (name.Length == 0)
        {
            name = fallback;
        }

        // The extension includes its dot and is capped at 20 characters. The stem is capped at
        // 120, so the result is at most 140 characters.
        var ext = Path.GetExtension(name);
        var stem = Path.GetFileNameWithoutExtension(name);
        // Only the front of a long extension is kept, so its first characters stay the same.
        if (ext.Length > 20)
        {
            ext = ext[..20];
        }

        // Only the front of a long stem is kept.
        if (stem.Length > 120)
        {
            stem = stem[..120];
        }

        // CON, NUL, COM1 itd. są nazwami urządzeń systemu — nie mogą być nazwą załącznika.
        if (ReservedNames.Contains(stem.Split('.')[0]))
        {
            // The text before the first dot is compared, so "nul.txt" becomes "_nul.txt" and
            // "nul.tar.gz" becomes "_nul.tar.gz".
            stem = "_" + stem;
        }

        // The device-name check runs after trimming, so a cut stem is checked too.
        return stem + ext;
    }

    /// <summary>Zapisuje alternatywny strumień Zone.Identifier (Mark of the Web, strefa 3 = Internet).</summary>
    private static bool TryMarkAsFromInternet(string path)
    {
        // Returns true only when the alternate stream was written.
        try
        {
            // The ":Zone.Identifier" suffix names an NTFS alternate data stream of the saved file,
            // not a separate file.
            File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
            return true;
        }
        catch (Exception)
        {
            // System plików nie obsługuje ADS — wtedy ta flaga i tak nie istnieje.
            return false;
        }
    }

    /// <summary>
    /// Used only on the failure path of SaveAsync, so the original exception is rethrown even if
    /// the delete fails.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception)
        {
            // Pozostawiony plik tymczasowy nie zmienia wyniku operacji.
        }
    }
}
