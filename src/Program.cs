using Microsoft.UI.Xaml;
using System.Diagnostics;
using System.Text;

namespace MailPreviewer.Desktop;

/// <summary>
/// Application host responsible for initializing the desktop experience and tracking the active shell window.
/// </summary>
public partial class App : Application
{
    private Window? _window;

    public static string WebViewDataFolder { get; private set; } = string.Empty;

    /// <summary>
    /// Initializes the WinUI application, its resources and the code page encodings used by older messages.
    /// </summary>
    public App()
    {
        // Rejestracja provider-a (potrzebne dla Windows-1250, ISO-8859-2 itp.)
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        this.InitializeComponent();
    }

    /// <summary>
    /// Opens the application window, optionally with a message file passed on the command line.
    /// </summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            // Keying the folder by session id keeps concurrent Windows sessions from sharing one
            // WebView2 data folder.
            using var currentProcess = Process.GetCurrentProcess();
            WebViewDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Raldalin",
                "MailPreviewer",
                "WebView2",
                $"Session-{currentProcess.SessionId}");
            Directory.CreateDirectory(WebViewDataFolder);
            // Set before MainWindow is built so any WebView2 it creates uses this folder. Only
            // this process sees the variable.
            Environment.SetEnvironmentVariable(
                "WEBVIEW2_USER_DATA_FOLDER",
                WebViewDataFolder,
                EnvironmentVariableTarget.Process);

            _window = new MainWindow(GetInitialMessagePath());
        }
        catch (Exception ex)
        {
            // Any start-up failure still yields a window, so Activate below always has one to
            // show.
            _window = new Window
            {
                Title = "Raldalin Mail Previewer — błąd uruchomienia",
                Content = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = "Nie udało się przygotować aplikacji.\n\n" + ex.Message,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Microsoft.UI.Xaml.Thickness(24)
                }
            };
        }

        _window.Activate();
    }

    private static string? GetInitialMessagePath()
    {
        var arguments = Environment.GetCommandLineArgs();
        string? candidate = null;
        // Index 0 is the executable itself. The loop stops at the first existing .eml or .msg
        // file, so later files are ignored.
        for (var i = 1; i < arguments.Length && candidate is null; i++)
        {
            var current = arguments[i];
            var extension = Path.GetExtension(current);
            if ((extension.Equals(".eml", StringComparison.OrdinalIgnoreCase) ||
                 extension.Equals(".msg", StringComparison.OrdinalIgnoreCase)) &&
                File.Exists(current))
                candidate = Path.GetFullPath(current);
        }

        // Null when no argument qualifies.
        return candidate;
    }
}
