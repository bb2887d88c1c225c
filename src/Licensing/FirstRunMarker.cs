namespace MailPreviewer.Licensing;

/// <summary>
/// Kiedy ten użytkownik pierwszy raz uruchomił program: the creation time of
/// %LOCALAPPDATA%\Raldalin\MailPreviewer, which App creates on every start.
/// </summary>
public static class FirstRunMarker
{
    /// <summary>Null when the folder is missing.</summary>
    public static DateTimeOffset? Read()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Raldalin",
            "MailPreviewer");
        return Directory.Exists(folder)
            ? new DateTimeOffset(Directory.GetCreationTimeUtc(folder), TimeSpan.Zero)
            : null;
    }
}
