using System.Text;
using MailPreviewer.Desktop.Services;

namespace MailPreviewer.Tests;

public class MessageReadingTests
{
    private const string FullEml =
        "From: \"Jan Kowalski\" <jan@example.com>\r\n" +
        "To: Anna Nowak <anna@example.com>\r\n" +
        "Subject: =?UTF-8?Q?Zam=C3=B3wienie?=\r\n" +
        "Date: Mon, 07 Dec 2026 10:15:00 +0100\r\n" +
        "MIME-Version: 1.0\r\n" +
        "Content-Type: multipart/mixed; boundary=\"mixed\"\r\n\r\n" +
        "--mixed\r\nContent-Type: multipart/related; boundary=\"related\"\r\n\r\n" +
        "--related\r\nContent-Type: multipart/alternative; boundary=\"alt\"\r\n\r\n" +
        "--alt\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nTreść tekstowa\r\n" +
        "--alt\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<p>Treść <img src=\"cid:logo@x\"></p>\r\n" +
        "--alt--\r\n" +
        "--related\r\nContent-Type: image/png\r\nContent-ID: <LOGO@x>\r\nContent-Transfer-Encoding: base64\r\n\r\n{png}\r\n" +
        "--related--\r\n" +
        "--mixed\r\nContent-Type: application/pdf\r\nContent-Disposition: attachment; filename=\"umowa.pdf\"\r\n" +
        "Content-Transfer-Encoding: base64\r\n\r\nJVBERi0xLjQKJeLjz9M=\r\n" +
        "--mixed--\r\n";

    private static string WriteEml(string folder, string content)
    {
        var path = Path.Combine(folder, "wiadomosc.eml");
        File.WriteAllText(path, content.Replace("{png}", Convert.ToBase64String(TestMessages.Png)));
        return path;
    }

    [Fact]
    public async Task Eml_comes_back_with_headers_bodies_inline_image_and_attachment_that_saves()
    {
        var folder = TestMessages.NewFolder();
        var path = WriteEml(folder, FullEml);

        var message = await new EmlReader().ReadSummaryAsync(path);

        Assert.Equal("\"Jan Kowalski\" <jan@example.com>", message.From);
        Assert.Equal("\"Anna Nowak\" <anna@example.com>", message.To);
        Assert.Equal("Zamówienie", message.Subject);
        Assert.Equal(new DateTimeOffset(2026, 12, 7, 10, 15, 0, TimeSpan.FromHours(1)), message.Date);
        Assert.Equal("Treść tekstowa", message.TextBody?.Trim());
        Assert.False(message.TextConvertedFromHtml);
        Assert.Contains("cid:logo@x", message.HtmlBody);
        var image = Assert.Single(message.InlineImages);
        Assert.Equal(TestMessages.Png, image.Data);
        var attachment = Assert.Single(message.Attachments);
        Assert.Equal("umowa.pdf", attachment.FileName);

        var destination = Path.Combine(folder, "zapisany.pdf");
        var result = await MessageAttachments.SaveAsync(path, attachment, destination);
        Assert.Equal(Convert.FromBase64String("JVBERi0xLjQKJeLjz9M="), await File.ReadAllBytesAsync(destination));
        Assert.Equal(14, result.Bytes);
    }

    [Fact]
    public async Task Attachment_named_after_a_device_gets_a_prefix_whatever_its_extensions()
    {
        var path = WriteEml(TestMessages.NewFolder(),
            "From: a@example.com\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n" +
            "--b\r\nContent-Type: text/plain\r\n\r\ntekst\r\n" +
            "--b\r\nContent-Disposition: attachment; filename=\"nul.txt\"\r\n\r\nx\r\n" +
            "--b\r\nContent-Disposition: attachment; filename=\"CON.tar.gz\"\r\n\r\nx\r\n" +
            "--b--\r\n");

        var message = await new EmlReader().ReadSummaryAsync(path);

        Assert.Equal(["_nul.txt", "_CON.tar.gz"], message.Attachments.Select(a => a.FileName));
    }

    [Fact]
    public async Task Html_only_eml_gets_text_made_from_the_html()
    {
        var path = WriteEml(TestMessages.NewFolder(),
            "From: a@example.com\r\nSubject: x\r\nContent-Type: text/html; charset=utf-8\r\n\r\n" +
            "<html><head><title>Tytuł</title><style>p { color: red }</style></head><body>" +
            "<script>alert(1)</script><h1>Nagłówek</h1><p>Ala &amp; kot<br>druga   linia</p><div>koniec</div></body></html>");

        var message = await new EmlReader().ReadSummaryAsync(path);

        Assert.True(message.TextConvertedFromHtml);
        Assert.Null(message.Date);
        var lines = message.TextBody!.Split(Environment.NewLine);
        Assert.Equal(["Nagłówek", "Ala & kot", "druga linia", "koniec"], lines.Where(l => l.Length > 0));
    }

    [Fact]
    public async Task Msg_comes_back_with_headers_bodies_inline_image_and_attachment_that_saves()
    {
        var folder = TestMessages.NewFolder();
        var path = Path.Combine(folder, "wiadomosc.msg");
        var data = Encoding.UTF8.GetBytes("dane załącznika");
        TestMessages.WriteMsg(path, "Raport", "Treść raportu", "raport.txt", data);

        var message = await new EmlReader().ReadSummaryAsync(path);

        Assert.Equal("Raport", message.Subject);
        Assert.Equal("Jan Kowalski <jan@example.com>", message.From);
        Assert.Contains("anna@example.com", message.To);
        Assert.Equal("Treść raportu", message.TextBody?.Trim());
        Assert.Contains("cid:logo@x", message.HtmlBody);
        Assert.Equal(TestMessages.Png, Assert.Single(message.InlineImages).Data);
        var attachment = Assert.Single(message.Attachments);
        Assert.Equal("raport.txt", attachment.FileName);

        var destination = Path.Combine(folder, "zapisany.txt");
        await MessageAttachments.SaveAsync(path, attachment, destination);
        Assert.Equal(data, await File.ReadAllBytesAsync(destination));
    }

    [Fact]
    public async Task Oversized_files_and_msg_without_signature_are_refused()
    {
        var folder = TestMessages.NewFolder();
        var large = Path.Combine(folder, "duza.eml");
        using (var file = File.Create(large))
        {
            file.SetLength(25L * 1024 * 1024 + 1);
        }

        var notMsg = Path.Combine(folder, "falszywa.msg");
        File.WriteAllText(notMsg, "From: a@example.com\r\n\r\nto nie jest plik Outlooka");

        var tooLarge = await Assert.ThrowsAsync<InvalidDataException>(() => new EmlReader().ReadSummaryAsync(large));
        Assert.Contains("25 MiB", tooLarge.Message);
        var notOutlook = await Assert.ThrowsAsync<InvalidDataException>(() => new EmlReader().ReadSummaryAsync(notMsg));
        Assert.Contains("Outlook", notOutlook.Message);
    }
}
