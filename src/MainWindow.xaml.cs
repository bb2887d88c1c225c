/*
 * Previews email files (.eml or .msg) in a window and blocks opening them unless a license check
 * passes. A file can come from a file picker, from drag-and-drop or from the path passed in at
 * start-up. The window shows the headers, the attachments, and either the plain text body or a
 * cleaned-up HTML document in a locked-down WebView2. Root_Loaded sets up WebView2 once and then
 * opens any start-up path. OpenMessageAsync runs the license check, reads the file and picks the
 * view. The _isBusy flag keeps opening, view switching and attachment saving from overlapping, and
 * UpdateButtons turns it into button states.
 */
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.Storage.Pickers;
using MailPreviewer.Desktop.Models;
using MailPreviewer.Desktop.Services;
using MailPreviewer.Licensing;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;

namespace MailPreviewer.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Seven avatar colours. ShowHeaders picks one from the sum of the sender string's characters
    /// modulo the palette length, so the same sender always gets the same colour.
    /// </summary>
    private static readonly (byte R, byte G, byte B)[] AvatarPalette =
    [
        (0, 122, 255), (52, 199, 89), (255, 149, 0), (255, 45, 85),
        (175, 82, 222), (50, 173, 230), (255, 59, 48)
    ];

    // Licencja jest stanem okna, nie procesu: osobna instancja na okno.
    private LicenseService? _license;
    /// <summary>
    /// Last result of RefreshLicense, cached so the rest of the window can read it without
    /// evaluating again.
    /// </summary>
    private LicenseStatus _licenseStatus;
    /// <summary>
    /// Re-entrancy guard. While a license dialog is showing, further requests to open one return at
    /// once.
    /// </summary>
    private bool _licenseDialogOpen;

    /// <summary>
    /// If building the service throws, _license stays null. RefreshLicense then reports the
    /// restricted fallback status, and ShowLicenseDialogAsync returns without showing anything.
    /// </summary>
    private void InitializeLicense()
    {
        try
        {
            // The machine code is passed as null when it cannot be read locally, rather than
            // failing the whole setup.
            string? readMachineCode = MachineCode.TryReadLocal(out string code) ? code : null;
            _license = new LicenseService(
                new LicenseVerifier(LicensePublicKeys.Production),
                readMachineCode,
                LicenseService.DefaultDataDirectory,
                null,
                FirstRunMarker.Read);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("LicenseInit", null, ex);
        }

        // The info bar's action button and the separate link both open the same dialog.
        var activate = new Button { Content = "Licencja…" };
        activate.Click += async (_, _) => await ShowLicenseDialogAsync();
        LicenseBar.ActionButton = activate;
        LicenseLink.Click += async (_, _) => await ShowLicenseDialogAsync();
        // Runs last, after the buttons are wired, so the info bar reflects the license state as
        // soon as the window is built.
        RefreshLicense();
    }

    /// <summary>
    /// Restricted-access status used when there is no license service or evaluation throws. Its
    /// CanOpenMessages answer is what stops messages from opening in those cases.
    /// </summary>
    private static LicenseStatus FailedStatus() => new(
        AccessKind.Restricted, 0, null, LicenseErrorCode.None, "L099", string.Empty);

    /// <summary>
    /// Ponownie czyta stan licencji i odświeża pasek licencji.
    /// Przy błędzie odczytu nie wpuszcza dalej — stan ograniczony.
    /// </summary>
    private LicenseStatus RefreshLicense()
    {
        LicenseStatus status;
        try
        {
            // A missing service is treated the same as a failed evaluation.
            status = _license?.Evaluate() ?? FailedStatus();
        }
        catch (Exception ex)
        {
            ErrorLog.Write("LicenseEvaluate", null, ex);
            status = FailedStatus();
        }
        _licenseStatus = status;

        // A null banner means nothing needs to be shown, so the bar is both closed and collapsed
        // to free its space.
        var banner = LicenseText.Banner(status);
        if (banner is { } b)
        {
            LicenseBar.Severity = b.Severity;
            LicenseBar.Title = b.Title;
            LicenseBar.Message = b.Message;
            LicenseBar.Visibility = Visibility.Visible;
            LicenseBar.IsOpen = true;
        }
        else
        {
            LicenseBar.IsOpen = false;
            LicenseBar.Visibility = Visibility.Collapsed;
        }
        return status;
    }

    private async Task<bool> EnsureLicensedAsync()
    {
        // Checks the license fresh on each open attempt rather than trusting the cached
        // _licenseStatus.
        if (RefreshLicense().CanOpenMessages) return true;

        EmlLoadStatusText.Text = "Otwieranie wiadomości jest zablokowane: brak ważnej licencji.";
        // The status is read again after the dialog closes, so a key applied in the dialog unlocks
        // this same open attempt. If a dialog was already open, ShowLicenseDialogAsync returns at
        // once and this usually stays false.
        await ShowLicenseDialogAsync();
        return RefreshLicense().CanOpenMessages;
    }

    /// <summary>
    /// Okienko licencji: kod instalacji plus wklejenie klucza.
    /// </summary>
    private async Task ShowLicenseDialogAsync()
    {
        // Copies the field to a local so the lambdas below use one instance for the dialog's whole
        // lifetime.
        var license = _license;
        // Needs a XamlRoot because a ContentDialog cannot be shown without one, for example before
        // the window content is loaded.
        if (_licenseDialogOpen || license is null || Content?.XamlRoot is not { } xamlRoot) return;

        _licenseDialogOpen = true;
        try
        {
            var status = RefreshLicense();
            // An empty machine code shows a placeholder in the box and disables the copy button.
            string machineCode = status.MachineCode;
            string? savedMessage = null;

            var summary = new TextBlock
            {
                Text = LicenseText.Describe(status),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true
            };
            var machineCodeBox = new TextBox
            {
                Text = machineCode.Length > 0 ? machineCode : "(niedostępny)",
                IsReadOnly = true,
                FontFamily = new FontFamily("Consolas")
            };
            var copyButton = new Button { Content = "Kopiuj kod", IsEnabled = machineCode.Length > 0 };
            // Clipboard failures are swallowed so a busy clipboard does not close or break the
            // dialog.
            copyButton.Click += (_, _) =>
            {
                try
                {
                    var package = new DataPackage();
                    package.SetText(machineCode);
                    Clipboard.SetContent(package);
                }
                catch (Exception)
                {
                    // Schowek jest zajęty przez inny proces; nie blokujemy okna.
                }
            };
            // The code box takes the remaining width (star column) and the copy button takes its
            // natural width (auto column).
            var machineRow = new Grid { ColumnSpacing = 8 };
            machineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            machineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(copyButton, 1);
            machineRow.Children.Add(machineCodeBox);
            machineRow.Children.Add(copyButton);

            var keyBox = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 110,
                MaxLength = 8192,
                PlaceholderText = "Wklej tutaj klucz licencyjny (zaczyna się od S8MP1.)"
            };
            var loadButton = new Button { Content = "Wczytaj z pliku…" };
            var resultText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

            // A cancelled picker leaves the key box unchanged. The file size is checked in bytes
            // before reading, so 8192 bytes is the largest file that is read.
            loadButton.Click += async (_, _) =>
            {
                try
                {
                    var picker = new FileOpenPicker(AppWindow.Id)
                    {
                        FileTypeFilter = { ".s8lic", ".txt" }
                    };
                    var file = await picker.PickSingleFileAsync();
                    if (file is null) return;

                    // Klucz to kilkaset znaków; duży plik to pomyłka, nie klucz.
                    if (new FileInfo(file.Path).Length > 8192)
                    {
                        resultText.Text = "Plik jest zbyt duży, aby był kluczem licencyjnym.";
                        resultText.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 200, 30, 30));
                        resultText.Visibility = Visibility.Visible;
                        return;
                    }
                    // Replaces any text already typed or pasted in the key box with the file's
                    // whole contents.
                    keyBox.Text = await File.ReadAllTextAsync(file.Path);
                    resultText.Visibility = Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("LicenseFile", null, ex);
                    resultText.Text = "Nie udało się wczytać pliku.";
                    resultText.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 200, 30, 30));
                    resultText.Visibility = Visibility.Visible;
                }
            };

            var content = new StackPanel { Spacing = 10, MinWidth = 460 };
            content.Children.Add(summary);
            content.Children.Add(new TextBlock
            {
                Text = "Kod instalacji (przekaż go sprzedawcy, aby otrzymać klucz):",
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(machineRow);
            content.Children.Add(new TextBlock { Text = "Klucz licencyjny:" });
            content.Children.Add(keyBox);
            content.Children.Add(loadButton);
            content.Children.Add(resultText);

            var dialog = new ContentDialog
            {
                XamlRoot = xamlRoot,
                Title = "Licencja",
                Content = content,
                PrimaryButtonText = "Zastosuj klucz",
                CloseButtonText = "Zamknij",
                DefaultButton = ContentDialogButton.Primary,
                RequestedTheme = ElementTheme.Light
            };

            // If the key is saved and verified, the handler records a message and lets the dialog
            // close. Otherwise it sets args.Cancel, which keeps the dialog open with the error
            // text so the user can correct the key.
            dialog.PrimaryButtonClick += (_, args) =>
            {
                try
                {
                    var result = license.ImportKey(keyBox.Text);
                    if (result.Saved && result.Verification.Info is { } info)
                    {
                        // The message is shown in the main status line only after the dialog has
                        // closed.
                        savedMessage = $"Zapisano licencję: {info.Customer}, ważna do {info.Expires:dd.MM.yyyy}.";
                        return;
                    }
                    args.Cancel = true;
                    resultText.Text = LicenseText.DescribeImportFailure(result);
                    resultText.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 200, 30, 30));
                    resultText.Visibility = Visibility.Visible;
                }
                catch (Exception ex)
                {
                    ErrorLog.Write("LicenseImport", null, ex);
                    args.Cancel = true;
                    resultText.Text = "Nie udało się zastosować klucza (błąd wewnętrzny).";
                    resultText.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 200, 30, 30));
                    resultText.Visibility = Visibility.Visible;
                }
            };

            await dialog.ShowAsync();
            // Refreshes the banner whether the dialog was applied or just closed.
            RefreshLicense();
            if (savedMessage is not null) EmlLoadStatusText.Text = savedMessage;
        }
        finally
        {
            // Cleared in finally, so an exception anywhere in the dialog does not leave further
            // dialogs locked out.
            _licenseDialogOpen = false;
        }
    }

    /// <summary>
    /// 1 MiB, that is 1,048,576 bytes, is the upper limit for the UTF-8 encoded HTML document built
    /// for the preview.
    /// </summary>
    private const int MaxHtmlDocumentBytes = 1024 * 1024;
    private readonly EmlReader _emlReader = new();
    private readonly EmailHtmlDocumentBuilder _htmlBuilder = new();
    /// <summary>
    /// IDs of navigations cancelled by the NavigationStarting handler. NavigationCompleted uses
    /// them to ignore the resulting OperationCanceled completions.
    /// </summary>
    private readonly HashSet<ulong> _policyCanceledNavigationIds = [];
    /// <summary>
    /// Set on the first Loaded event so the WebView2 setup and the start-up file open run only
    /// once.
    /// </summary>
    private bool _initializationStarted;
    private bool _webViewReady;
    private bool _isBusy;
    private EmlMessageSummary? _currentMessage;
    /// <summary>
    /// The data URI that ShowHtmlViewAsync is about to navigate to. It is cleared once that
    /// navigation starts or is rejected.
    /// </summary>
    private string? _expectedHtmlUri;
    /// <summary>
    /// NavigationId of the accepted HTML navigation, recorded in NavigationStarting so completion
    /// events can be matched to it.
    /// </summary>
    private ulong? _htmlNavigationId;
    /// <summary>
    /// Completed with true or false by the navigation handlers. ShowHtmlViewAsync awaits it with a
    /// timeout.
    /// </summary>
    private TaskCompletionSource<bool>? _htmlCompletion;
    /// <summary>
    /// A file to open after WebView2 setup. Root_Loaded clears it before opening so it is opened
    /// once.
    /// </summary>
    private string? _initialPath;

    public MainWindow() : this(null) { }

    public MainWindow(string? initialPath)
    {
        _initialPath = initialPath;
        // InitializeComponent must run first because the configuration calls below use named XAML
        // elements.
        InitializeComponent();
        ConfigureTitleBar();
        ConfigureBranding();
        InitializeLicense();
    }

    private void ConfigureBranding()
    {
        // Uses the trimmed informational version from GetAppVersion.
        VersionText.Text = "Wersja " + GetAppVersion();
        string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        if (File.Exists(iconPath))
        {
            // The icon is set only if the asset exists next to the executable; otherwise the
            // default icon stays.
            AppWindow.SetIcon(iconPath);
        }
    }

    private static string GetAppVersion()
    {
        var assembly = typeof(MainWindow).Assembly;
        // Prefers the informational version and falls back to the three-part assembly version,
        // then to "?".
        var informational = assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault();
        string raw = informational?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3)
            ?? "?";
        // Drops build metadata after '+'. For example, "1.2.3+abc" becomes "1.2.3".
        int plus = raw.IndexOf('+');
        return plus >= 0 ? raw[..plus] : raw;
    }

    private void ConfigureTitleBar()
    {
        // Without customization support the system title bar is kept and none of the colours below
        // are applied.
        if (!AppWindowTitleBar.IsCustomizationSupported())
        {
            return;
        }

        // AppTitleBar becomes the drag region. The caption buttons get transparent backgrounds
        // with dark glyphs, a grey colour when inactive, and light grey fills on hover and press.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        var titleBar = AppWindow.TitleBar;
        titleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        var transparent = Colors.Transparent;
        var caption = ColorHelper.FromArgb(255, 29, 29, 31);
        var captionInactive = ColorHelper.FromArgb(255, 142, 142, 147);
        titleBar.ButtonBackgroundColor = transparent;
        titleBar.ButtonInactiveBackgroundColor = transparent;
        titleBar.ButtonForegroundColor = caption;
        titleBar.ButtonInactiveForegroundColor = captionInactive;
        titleBar.ButtonHoverBackgroundColor = ColorHelper.FromArgb(255, 227, 227, 232);
        titleBar.ButtonHoverForegroundColor = caption;
        titleBar.ButtonPressedBackgroundColor = ColorHelper.FromArgb(255, 209, 209, 214);
        titleBar.ButtonPressedForegroundColor = caption;
    }

    private async void Root_Loaded(object sender, RoutedEventArgs e)
    {
        if (_initializationStarted)
        {
            return;
        }

        _initializationStarted = true;
        // Shows the configured folder straight away. It is replaced with the actual folder once
        // WebView2 starts.
        DataFolderText.Text = "Dane WebView2: " + App.WebViewDataFolder;

        try
        {
            await Preview.EnsureCoreWebView2Async();
            var core = Preview.CoreWebView2;
            // Both paths are made absolute and stripped of trailing separators, then compared
            // case-insensitively, so "C:\Data\" and "c:\data" count as the same folder.
            string expectedDataFolder = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(App.WebViewDataFolder));
            string actualDataFolder = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(core.Environment.UserDataFolder));
            bool profileMatches = string.Equals(
                expectedDataFolder,
                actualDataFolder,
                StringComparison.OrdinalIgnoreCase);
            DataFolderText.Text =
                $"Dane WebView2: {actualDataFolder}{Environment.NewLine}" +
                $"zgodnosc: {(profileMatches ? "TAK" : "NIE")}";

            // Turns off scripts, web messages, host objects, developer tools, context menus and
            // script dialogs, so the previewed document cannot run code or talk to the app.
            core.Settings.IsScriptEnabled = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            // Every permission request, such as camera or notifications, is denied without
            // prompting.
            core.PermissionRequested += (_, args) =>
            {
                args.State = CoreWebView2PermissionState.Deny;
                args.Handled = true;
            };
            // Każde żądanie zasobu dostaje odpowiedź 403: dokument nie pobiera
            // niczego z sieci ani z dysku.
            core.WebResourceRequested += (_, args) =>
            {
                // The response has a null content stream, so each request gets an empty 403 body.
                args.Response = core.Environment.CreateWebResourceResponse(
                    null,
                    StatusCode: 403,
                    ReasonPhrase: "Forbidden",
                    Headers: "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\n");
            };
            // The "*" filter with all contexts and source kinds routes every resource request
            // through the 403 handler.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All,
                CoreWebView2WebResourceRequestSourceKinds.All);
            // Setting Handled without supplying a new window stops any new window from opening.
            core.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
            };
            core.NavigationStarting += (_, args) =>
            {
                // A main navigation is pending only between ShowHtmlViewAsync setting
                // _expectedHtmlUri and the start of that navigation: the completion exists and is
                // unfinished, and no navigation ID has been recorded yet.
                bool isPendingMainNavigation =
                    _htmlCompletion is { Task.IsCompleted: false } &&
                    _htmlNavigationId is null &&
                    _expectedHtmlUri is not null;
                // Only the exact data URI, compared ordinally and not reached by redirect, is
                // accepted. Anything else is cancelled.
                bool isExpected = isPendingMainNavigation
                    && string.Equals(args.Uri, _expectedHtmlUri, StringComparison.Ordinal)
                    && !args.IsRedirected;
                args.Cancel = !isExpected;
                if (isExpected)
                {
                    // Records the accepted navigation's ID and clears the URI, so a second
                    // navigation to the same URI is not accepted.
                    _htmlNavigationId = args.NavigationId;
                    _expectedHtmlUri = null;
                    return;
                }
                // The ID is kept so the OperationCanceled completion that this cancellation
                // produces can be told apart from a real failure.
                _policyCanceledNavigationIds.Add(args.NavigationId);
                // An unexpected navigation while the HTML load is pending fails that load at once
                // instead of waiting for the timeout.
                if (isPendingMainNavigation)
                {
                    _expectedHtmlUri = null;
                    _htmlCompletion?.TrySetResult(false);
                    return;
                }
                // A redirect of the accepted navigation keeps its ID but has IsRedirected set, so
                // it is cancelled above and the load fails here.
                if (_htmlNavigationId == args.NavigationId)
                {
                    _htmlCompletion?.TrySetResult(false);
                }
            };
            core.NavigationCompleted += (_, args) =>
            {
                // Remove runs first on every completion, so each recorded ID is dropped when its
                // navigation completes, whether or not the rest of the condition holds.
                if (_policyCanceledNavigationIds.Remove(args.NavigationId)
                    && !args.IsSuccess
                    && args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    return;
                }
                // Any other completion of the tracked navigation reports its success flag to
                // ShowHtmlViewAsync.
                if (_htmlNavigationId == args.NavigationId)
                {
                    _htmlCompletion?.TrySetResult(args.IsSuccess);
                }
            };
            // All iframe navigations are cancelled, so embedded frames never load content.
            core.FrameNavigationStarting += (_, args) => args.Cancel = true;
            core.FrameNavigationCompleted += (_, _) => { };
            // Downloads are cancelled before they start.
            core.DownloadStarting += (_, args) => args.Cancel = true;

            _webViewReady = true;
            StatusBar.Visibility = Visibility.Collapsed;
        }
        catch (Exception)
        {
            // If setup fails, HTML preview is disabled but the text view keeps working.
            _webViewReady = false;
            SetPreviewStatus(InfoBarSeverity.Warning,
                "Podgląd HTML niedostępny",
                "Możesz nadal korzystać z widoku tekstowego.");
        }
        finally
        {
            // Runs whether or not setup succeeded, so the HTML button reflects _webViewReady.
            UpdateButtons();
        }

        // Opened after setup so that a start-up file can use the HTML view when WebView2 is ready.
        if (_initialPath is { } path)
        {
            _initialPath = null;
            await OpenMessageAsync(path);
        }
    }

    private async void OpenEmlButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenMessageAsync(path: null);
    }

    private void Root_DragOver(object sender, DragEventArgs e)
    {
        // Drops are offered only when the window is idle and the drag carries storage items.
        // Otherwise the operation stays unaccepted and the outline is not highlighted.
        if (_isBusy || !e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            return;
        }
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = "Otwórz wiadomość";
        e.DragUIOverride.IsGlyphVisible = false;
        DropOutline.Stroke = new SolidColorBrush(ColorHelper.FromArgb(255, 0, 122, 255));
    }

    private void Root_DragLeave(object sender, DragEventArgs e)
    {
        ResetDropHighlight();
    }

    private async void Root_Drop(object sender, DragEventArgs e)
    {
        ResetDropHighlight();
        if (_isBusy || !e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            return;
        }

        string? path = null;
        bool unreadable = false;
        // The deferral keeps the drag data available across the asynchronous read and is completed
        // in finally.
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            // Exactly one file item with a non-empty path is accepted. Folders, several items, or
            // a file without a path produce the hint message below.
            if (items.Count == 1 && items[0].IsOfType(StorageItemTypes.File))
            {
                string? filePath = items[0].Path;
                if (!string.IsNullOrEmpty(filePath))
                {
                    path = filePath;
                }
            }
        }
        catch (Exception)
        {
            unreadable = true;
        }
        finally
        {
            deferral.Complete();
        }

        if (path is null)
        {
            EmlLoadStatusText.Text = unreadable
                ? "Nie udało się odczytać upuszczonego pliku."
                : "Upuść jeden plik .eml lub .msg.";
            return;
        }

        await OpenMessageAsync(path);
    }

    private void ResetDropHighlight()
    {
        // Restores the outline to its idle grey after a drag leaves or drops.
        DropOutline.Stroke = new SolidColorBrush(ColorHelper.FromArgb(255, 199, 199, 204));
    }

    private async Task OpenMessageAsync(string? path)
    {
        // The busy check comes before the license check, so an open request made while busy shows
        // no license prompt.
        if (_isBusy || !await EnsureLicensedAsync()) return;

        _isBusy = true;
        UpdateButtons();
        string previousStatus = EmlLoadStatusText.Text;
        string? selectedPath = path;

        try
        {
            // With no path given, the user picks a file. Cancelling the picker returns silently
            // and restores the previous status text in finally.
            selectedPath ??= (await new FileOpenPicker(AppWindow.Id)
            {
                FileTypeFilter = { ".eml", ".msg" }
            }.PickSingleFileAsync())?.Path;
            if (selectedPath is null)
            {
                return;
            }

            EmlLoadStatusText.Text = "Odczytywanie wiadomości...";
            // If reading throws, the headers, _currentMessage and the body view are not touched,
            // so the previous message stays on screen.
            var message = await _emlReader.ReadSummaryAsync(selectedPath);
            ShowHeaders(message);

            _currentMessage = message;
            ShowTextView();
            // The text view is always shown first. The HTML view is tried only if WebView2 is
            // ready and the message has non-blank HTML, and any failure falls back to the text
            // view already shown.
            if (_webViewReady && !string.IsNullOrWhiteSpace(message.HtmlBody))
            {
                await ShowHtmlViewAsync(message);
            }
        }
        catch (Exception ex)
        {
            EmlLoadStatusText.Text = "Nie udało się otworzyć wybranego pliku. Poprzedni widok pozostaje bez zmian.";
            ErrorLog.Write("OpenMessage", selectedPath, ex);
        }
        finally
        {
            // Restores the previous status only if nothing replaced the progress text, so error
            // and success messages are kept.
            if (EmlLoadStatusText.Text == "Odczytywanie wiadomości...")
            {
                EmlLoadStatusText.Text = previousStatus;
            }
            _isBusy = false;
            UpdateButtons();
        }
    }

    private void ShowHeaders(EmlMessageSummary message)
    {
        SubjectText.Text = HeaderOrPlaceholder(message.Subject);
        FromText.Text = HeaderOrPlaceholder(message.From);
        ToText.Text = "Do: " + HeaderOrPlaceholder(message.To);
        // A missing date shows a placeholder. Otherwise it is formatted with seconds and the UTC
        // offset.
        DateText.Text = message.Date?.ToString("yyyy-MM-dd HH:mm:ss zzz") ?? "(brak daty)";

        AvatarText.Text = GetInitials(message.From);
        // Example: a sender "Al" gives 65 + 108 = 173, and 173 % 7 = 5, which selects (50, 173,
        // 230). A null sender gives 0, the first colour.
        int colorIndex = 0;
        string colorKey = message.From ?? string.Empty;
        foreach (char ch in colorKey)
        {
            colorIndex += ch;
        }
        var color = AvatarPalette[colorIndex % AvatarPalette.Length];
        AvatarCircle.Background = new SolidColorBrush(ColorHelper.FromArgb(255, color.R, color.G, color.B));

        ShowAttachments(message);
        HeadersCard.Visibility = Visibility.Visible;
    }

    private void ShowAttachments(EmlMessageSummary message)
    {
        // Rows from the previous message are removed before the new list is built or hidden.
        AttachmentsList.Children.Clear();
        var attachments = message.Attachments;
        if (attachments.Count == 0)
        {
            AttachmentsPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // A list that reached MaxListed (50) is labelled as possibly incomplete.
        AttachmentsTitle.Text = attachments.Count >= MessageAttachments.MaxListed
            ? $"Załączniki (pokazano pierwsze {attachments.Count}; mogą być kolejne)"
            : $"Załączniki ({attachments.Count})";

        foreach (var attachment in attachments)
        {
            AttachmentsList.Children.Add(BuildAttachmentRow(attachment));
        }
        AttachmentsPanel.Visibility = Visibility.Visible;
    }

    private UIElement BuildAttachmentRow(EmlAttachment attachment)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameText = new TextBlock
        {
            Text = attachment.FileName + "  ·  " + FormatSize(attachment),
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 29, 29, 31)),
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The tooltip holds the full name because the visible text may be cut off with an
        // ellipsis.
        ToolTipService.SetToolTip(nameText, attachment.FileName);

        // The attachment is stored in Tag so one shared click handler can find which attachment to
        // save.
        var saveButton = new Button
        {
            Content = "Zapisz jako…",
            Tag = attachment
        };
        AutomationProperties.SetName(saveButton, "Zapisz załącznik " + attachment.FileName);
        // Uses SecondaryButtonStyle from the root element's resources when it is there; otherwise
        // the default button style stays.
        if (Content is FrameworkElement rootElement
            && rootElement.Resources.TryGetValue("SecondaryButtonStyle", out object? style)
            && style is Style resourceStyle)
        {
            saveButton.Style = resourceStyle;
        }
        saveButton.Click += SaveAttachmentButton_Click;
        Grid.SetColumn(saveButton, 1);

        row.Children.Add(nameText);
        row.Children.Add(saveButton);
        return row;
    }

    private async void SaveAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || _currentMessage is null
            || (sender as FrameworkElement)?.Tag is not EmlAttachment attachment)
        {
            return;
        }

        // The message path is captured before any await, so the save reads from the message that
        // was current when the button was clicked.
        string messagePath = _currentMessage.FilePath;
        string previousStatus = EmlLoadStatusText.Text;
        _isBusy = true;
        UpdateButtons();
        try
        {
            var picker = new FileSavePicker(AppWindow.Id)
            {
                SuggestedFileName = attachment.FileName
            };
            // The file type choice uses the attachment's own extension, or ".bin" when the name
            // has none.
            string extension = Path.GetExtension(attachment.FileName);
            if (string.IsNullOrEmpty(extension)) extension = ".bin";
            picker.FileTypeChoices.Add("Załącznik", [extension]);

            var destination = await picker.PickSaveFileAsync();
            if (destination is null) return;

            EmlLoadStatusText.Text = "Zapisywanie załącznika...";
            var result = await MessageAttachments.SaveAsync(
                messagePath, attachment, destination.Path);
            // The status text depends on result.Blocked. When it is false, a note that the file
            // has no internet-origin mark is appended.
            EmlLoadStatusText.Text = result.Blocked
                ? $"Zapisano załącznik: {attachment.FileName}."
                : $"Zapisano załącznik: {attachment.FileName} (bez oznaczenia pochodzenia z internetu).";
        }
        catch (Exception)
        {
            EmlLoadStatusText.Text = "Nie udało się zapisać załącznika.";
        }
        finally
        {
            // The same restore-if-unchanged rule as in OpenMessageAsync, so a cancelled save
            // leaves the old status in place.
            if (EmlLoadStatusText.Text == "Zapisywanie załącznika...")
            {
                EmlLoadStatusText.Text = previousStatus;
            }
            _isBusy = false;
            UpdateButtons();
        }
    }

    private static string FormatSize(EmlAttachment attachment)
    {
        // A negative size means it is unknown. Otherwise bytes below 1024, KB below 1 MiB, then
        // MB, with one optional decimal. Example: 1536 gives "1.5 KB". The separator follows the
        // current culture.
        if (attachment.Size < 0) return "rozmiar nieznany";
        string value = attachment.Size switch
        {
            < 1024 => $"{attachment.Size} B",
            < 1024 * 1024 => $"{attachment.Size / 1024.0:0.#} KB",
            _ => $"{attachment.Size / (1024.0 * 1024.0):0.#} MB"
        };
        // Approximate sizes are prefixed with "ok. ".
        return attachment.SizeApproximate ? "ok. " + value : value;
    }

    private static string GetInitials(string? from)
    {
        if (string.IsNullOrWhiteSpace(from)) return "?";
        string name = from;
        int angle = name.IndexOf('<');
        if (angle > 0) name = name[..angle];
        name = name.Trim().Trim('"').Trim();
        // Used when the part before '<' is empty after trimming. The whole string is then used,
        // with '<', '>' and spaces trimmed from its ends.
        if (name.Length == 0) name = from.Trim('<', '>', ' ');

        var parts = name.Split(new[] { ' ', '.', '@' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !char.IsLetterOrDigit(parts[0][0])) return "?";
        return (parts.Length == 1
            ? parts[0][0].ToString()
            : $"{parts[0][0]}{parts[^1][0]}").ToUpperInvariant();
    }

    private void TextViewButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || _currentMessage is null)
        {
            return;
        }
        ShowTextView();
    }

    private async void HtmlViewButton_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the UpdateButtons conditions, because the click handler can run after state
        // changed without the button being disabled yet.
        if (_isBusy || _currentMessage is not { } message
            || !_webViewReady || string.IsNullOrWhiteSpace(message.HtmlBody))
        {
            return;
        }
        _isBusy = true;
        UpdateButtons();
        try
        {
            await ShowHtmlViewAsync(message);
        }
        finally
        {
            _isBusy = false;
            UpdateButtons();
        }
    }

    private async Task ShowHtmlViewAsync(EmlMessageSummary message)
    {
        try
        {
            // While the document is being prepared, the text viewer stays visible and WebView2 is
            // hidden, so a half-loaded page is never shown.
            Preview.Visibility = Visibility.Collapsed;
            EmlBodyViewer.Visibility = Visibility.Visible;
            SetPreviewStatus(InfoBarSeverity.Informational,
                "Przygotowywanie HTML",
                "Usuwanie niedozwolonych elementów wiadomości...");

            string htmlBody = message.HtmlBody!;
            // Messages that GetRejectionReason refuses are never built. The reason is shown
            // instead.
            if (EmailHtmlDocumentBuilder.GetRejectionReason(htmlBody) is { } reason)
            {
                ShowTextView();
                SetPreviewStatus(InfoBarSeverity.Warning,
                    "Nie można wyświetlić HTML",
                    reason);
                return;
            }

            // Budowanie w tle z limitem czasu nie zawiesza interfejsu.
            string htmlDocument = await Task.Run(() =>
                _htmlBuilder.BuildDocument(htmlBody, message.InlineImages))
                .WaitAsync(TimeSpan.FromSeconds(20));
            // The limit applies to UTF-8 bytes, not characters. For example, 600,000 two-byte
            // characters make 1,200,000 bytes and are rejected.
            byte[] encodedDocument = System.Text.Encoding.UTF8.GetBytes(htmlDocument);
            if (encodedDocument.Length > MaxHtmlDocumentBytes)
            {
                ShowTextView();
                SetPreviewStatus(InfoBarSeverity.Warning,
                    "Dokument HTML jest za duży",
                    "Limit tego wariantu podglądu wynosi 1 MiB po oczyszczeniu. Pozostawiono widok tekstowy.");
                return;
            }
            // The document is embedded as a base64 data URI, so loading it needs no network or
            // file access.
            string dataUri = "data:text/html;charset=utf-8;base64," +
                Convert.ToBase64String(encodedDocument);

            // Continuations run asynchronously so that TrySetResult, called inside WebView2 event
            // handlers, does not resume this method inside the handler.
            var completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // These three fields must be set before Navigate, because NavigationStarting reads
            // them to decide whether to accept the navigation.
            _htmlNavigationId = null;
            _expectedHtmlUri = dataUri;
            _htmlCompletion = completion;
            SetPreviewStatus(InfoBarSeverity.Informational,
                "Ładowanie HTML",
                "Ładowanie przygotowanego dokumentu...");
            Preview.CoreWebView2.Navigate(dataUri);
            // A false result, a cancelled navigation or a 20-second timeout all end in the catch
            // block below.
            bool loaded = await completion.Task.WaitAsync(TimeSpan.FromSeconds(20));
            if (!loaded)
            {
                throw new InvalidOperationException("Przygotowany dokument HTML nie został załadowany.");
            }

            EmlBodyViewer.Visibility = Visibility.Collapsed;
            Preview.Visibility = Visibility.Visible;
            SetActiveView(html: true);
            EmlLoadStatusText.Text = $"Wiadomość: {Path.GetFileName(message.FilePath)}. " +
                "Widok HTML — ograniczone formatowanie, obrazy osadzone PNG, bez obrazów z internetu i aktywnych linków.";
            SetPreviewStatus(InfoBarSeverity.Success,
                "HTML załadowany", "Pokazano oczyszczony dokument. Możesz wrócić do widoku tekstowego.");
        }
        catch (Exception)
        {
            // Clearing the URI first means a navigation that starts late is not accepted.
            _expectedHtmlUri = null;
            try
            {
                // Stops any navigation still in progress so it cannot replace the text fallback
                // later.
                Preview.CoreWebView2.Stop();
            }
            catch (Exception)
            {
                // Operacja przegladarki moze juz zakonczyc sie sama.
            }
            ShowTextView();
            SetPreviewStatus(InfoBarSeverity.Warning,
                "Nie udało się wyświetlić HTML", "Pozostawiono widok tekstowy wiadomości.");
        }
        finally
        {
            // All navigation-tracking state is reset on every exit path, so later events do not
            // match this load.
            _expectedHtmlUri = null;
            _htmlNavigationId = null;
            _htmlCompletion = null;
        }
    }

    private void ShowTextView()
    {
        var message = _currentMessage;
        if (message is null)
        {
            return;
        }

        SetActiveView(html: false);
        EmptyState.Visibility = Visibility.Collapsed;
        // A null body and a whitespace-only body get different explanatory texts.
        EmlBodyText.Text = message.TextBody switch
        {
            null => "Nie znaleziono treści do wyświetlenia w obsługiwanych częściach text/plain ani text/html.",
            var text when string.IsNullOrWhiteSpace(text) =>
                "Odczytana treść nie zawiera tekstu do wyświetlenia. Wiadomość może zawierać wyłącznie elementy graficzne.",
            var text => text
        };
        Preview.Visibility = Visibility.Collapsed;
        EmlBodyViewer.Visibility = Visibility.Visible;
        // Scrolls the text viewer back to the top without animation, so a new message does not
        // open at the previous scroll position.
        EmlBodyViewer.ChangeView(null, 0, null, disableAnimation: true);
        // Hides any HTML status bar, including warnings. Callers that want to keep a warning set
        // it again after this call.
        StatusBar.Visibility = Visibility.Collapsed;

        // The status line says where the text came from: none, converted from HTML, or the
        // message's own text part.
        string sourceInfo = string.IsNullOrWhiteSpace(message.TextBody)
            ? "Brak tekstu do wyświetlenia."
            : message.TextConvertedFromHtml
                ? "Widok tekstowy utworzony z HTML."
                : "Widok części tekstowej.";
        EmlLoadStatusText.Text = $"Wiadomość: {Path.GetFileName(message.FilePath)}. {sourceInfo}";
    }

    private void UpdateButtons()
    {
        // Button states come only from _isBusy, _currentMessage, _webViewReady and the HTML body,
        // so every change to these is followed by a call here.
        OpenEmlButton.IsEnabled = !_isBusy;
        TextViewButton.IsEnabled = !_isBusy && _currentMessage is not null;
        HtmlViewButton.IsEnabled = !_isBusy && _webViewReady && !string.IsNullOrWhiteSpace(_currentMessage?.HtmlBody);
    }

    private void SetActiveView(bool html)
    {
        // The active segment gets a white background and the other a transparent one.
        var white = new SolidColorBrush(Colors.White);
        var clear = new SolidColorBrush(Colors.Transparent);
        TextSegment.Background = html ? clear : white;
        HtmlSegment.Background = html ? white : clear;
    }

    private void SetPreviewStatus(InfoBarSeverity severity, string title, string message)
    {
        StatusBar.Severity = severity;
        StatusBar.Title = title;
        StatusBar.Message = message;
        StatusBar.Visibility = Visibility.Visible;
        // The bar is both made visible and opened, because ShowTextView and successful WebView2
        // setup hide it by collapsing it.
        StatusBar.IsOpen = true;
    }

    private static string HeaderOrPlaceholder(string? value)
    {
        // Null, empty and whitespace-only header values all show "(brak)".
        return string.IsNullOrWhiteSpace(value) ? "(brak)" : value;
    }
}
