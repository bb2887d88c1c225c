namespace MailPreviewer.Desktop.Services;

/// <summary>
/// Dziennik błędów: %LOCALAPPDATA%\Raldalin\MailPreviewer\Logs\errors.log, obok danych WebView2.
/// </summary>
internal static class ErrorLog
{
    /// <summary>
    /// Appends one entry: UTC time, operation, the file path if any, then the exception's type,
    /// message and stack trace. It never throws.
    /// </summary>
    public static void Write(string operation, string? path, Exception exception)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Raldalin",
                "MailPreviewer",
                "Logs");
            Directory.CreateDirectory(folder);
            var entry = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z {operation}" +
                        (path is null ? string.Empty : $" {path}") + Environment.NewLine +
                        exception + Environment.NewLine + Environment.NewLine;
            File.AppendAllText(Path.Combine(folder, "errors.log"), entry);
        }
        catch (Exception)
        {
            // Nieudany zapis do dziennika nie może przerwać działania aplikacji.
        }
    }
}
