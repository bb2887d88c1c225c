using MimeKit.Text;

namespace MailPreviewer.Desktop.Services;

/// <summary>
/// Zamiana HTML na zwykły tekst do widoku tekstowego, gdy wiadomość ma tylko treść HTML.
/// Entities are decoded, the content of script, style and head is dropped, whitespace runs become
/// one space, and br and block elements start a new line.
/// </summary>
internal sealed class HtmlToText : TextConverter
{
    private static readonly HashSet<HtmlTagId> BlockElements =
    [
        HtmlTagId.P, HtmlTagId.Div, HtmlTagId.TR, HtmlTagId.LI, HtmlTagId.UL, HtmlTagId.OL,
        HtmlTagId.Table, HtmlTagId.BlockQuote, HtmlTagId.HR,
        HtmlTagId.H1, HtmlTagId.H2, HtmlTagId.H3, HtmlTagId.H4, HtmlTagId.H5, HtmlTagId.H6
    ];

    public override TextFormat InputFormat => TextFormat.Html;

    public override TextFormat OutputFormat => TextFormat.Text;

    public override void Convert(TextReader reader, TextWriter writer)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(writer);
        var tokenizer = new HtmlTokenizer(reader) { DecodeCharacterReferences = true };
        // skipUntil is the element whose content is being dropped. atLineStart and pendingSpace
        // keep blank runs and leading spaces out of the text.
        HtmlTagId? skipUntil = null;
        var atLineStart = true;
        var pendingSpace = false;

        while (tokenizer.ReadNextToken(out var token))
        {
            if (token is HtmlTagToken tag)
            {
                if (skipUntil is { } skipped)
                {
                    // A head that is never closed ends where the body starts.
                    if ((tag.IsEndTag && tag.Id == skipped) || (skipped == HtmlTagId.Head && tag.Id == HtmlTagId.Body))
                    {
                        skipUntil = null;
                    }
                }
                else if (!tag.IsEndTag && !tag.IsEmptyElement
                         && tag.Id is HtmlTagId.Script or HtmlTagId.Style or HtmlTagId.Head)
                {
                    skipUntil = tag.Id;
                }
                else if (tag.Id == HtmlTagId.Br || (BlockElements.Contains(tag.Id) && !atLineStart))
                {
                    writer.WriteLine();
                    atLineStart = true;
                    pendingSpace = false;
                }
                else if (tag.IsEndTag && tag.Id is HtmlTagId.TD or HtmlTagId.TH)
                {
                    pendingSpace = !atLineStart;
                }

                continue;
            }

            if (skipUntil is not null || token.Kind != HtmlTokenKind.Data)
            {
                continue;
            }

            foreach (var c in ((HtmlDataToken)token).Data)
            {
                // HTML whitespace only: a decoded &nbsp; stays in the text.
                if (c is ' ' or '\t' or '\n' or '\r' or '\f')
                {
                    pendingSpace = !atLineStart;
                    continue;
                }

                if (pendingSpace)
                {
                    writer.Write(' ');
                    pendingSpace = false;
                }

                writer.Write(c);
                atLineStart = false;
            }
        }
    }
}
