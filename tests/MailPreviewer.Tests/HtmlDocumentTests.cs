using MailPreviewer.Desktop.Models;
using MailPreviewer.Desktop.Services;

namespace MailPreviewer.Tests;

public class HtmlDocumentTests
{
    [Fact]
    public void Document_keeps_formatting_and_png_but_drops_active_and_external_content()
    {
        const string html =
            "<p onclick=\"steal()\" style=\"color: red; background-image: url(cid:bg)\"><b>Witaj</b></p>" +
            "<script>alert(1)</script><img src=\"https://tracker.example/p.gif\">" +
            "<a href=\"https://phish.example/login\">Zaloguj</a><form action=\"https://x.example\"><input></form>" +
            "<iframe src=\"https://x.example\"></iframe><img src=\"cid:logo@x\">";
        EmlInlineImage[] images = [new("<Logo@X>", "application/octet-stream", TestMessages.Png)];

        Assert.Null(EmailHtmlDocumentBuilder.GetRejectionReason(html));
        var document = new EmailHtmlDocumentBuilder().BuildDocument(html, images);

        Assert.StartsWith("<!DOCTYPE html>", document);
        Assert.Contains("<meta charset=\"utf-8\">", document);
        Assert.Contains("Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:\"", document);
        Assert.Contains("<b>Witaj</b>", document);
        Assert.Contains("color", document);
        Assert.Contains(">Zaloguj</a>", document);
        Assert.Contains($"<img src=\"data:image/png;base64,{Convert.ToBase64String(TestMessages.Png)}\">", document);
        foreach (var removed in new[] { "<script", "alert", "onclick", "url(", "tracker.example", "href", "phish.example", "<form", "<iframe", "cid:" })
        {
            Assert.DoesNotContain(removed, document, StringComparison.OrdinalIgnoreCase);
        }
    }

    [Fact]
    public void Cid_image_that_is_not_a_png_loses_its_source_even_when_declared_as_png()
    {
        EmlInlineImage[] images = [new("gif@x", "image/png", "GIF89a"u8.ToArray())];

        var document = new EmailHtmlDocumentBuilder().BuildDocument("<img alt=\"obraz\" src=\"cid:gif@x\">", images);

        Assert.Contains("<img alt=\"obraz\">", document);
        Assert.DoesNotContain("src=", document);
    }

    [Fact]
    public void Body_over_five_mebibytes_of_characters_is_rejected()
    {
        var reason = EmailHtmlDocumentBuilder.GetRejectionReason(new string('a', 5 * 1024 * 1024 + 1));

        Assert.NotNull(reason);
        Assert.Null(EmailHtmlDocumentBuilder.GetRejectionReason(new string('a', 5 * 1024 * 1024)));
    }
}
