/*
 * Shows the blocker's settings window, where the user reads live status and sends changes to the
 * background service. Every change goes out as an IpcRequest through IpcClient, and the form is
 * then refreshed from a fresh GetStatus reply. The constructor builds the cards, fills in the
 * localized texts and wires the events, in that order. It then starts a 4-second timer for status
 * updates and loads the full state without awaiting it. Which inputs are enabled follows the
 * reported LockMode, and a password prompt appears only in Password mode. Changing the language
 * replaces the window with a new instance, because texts are set once at construction.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using GamblingBlocker.Core;

namespace GamblingBlocker.TrayApp;

/// <summary>
/// Settings-Fenster. Nutzt den zentralen <see cref="UiTheme"/>; je Karte wird das Layout
/// ueber eine <see cref="CardLayout"/> aufgebaut.
/// </summary>
public class SettingsForm : Form
{
    /// <summary>
    /// Shared width passed to every CardLayout, so all cards line up in the scrolling column.
    /// </summary>
    private const int CardWidth = 520;

    /// <summary>
    /// Set while code changes the language dropdown itself. Without it, refilling or preselecting
    /// items would raise SelectedIndexChanged, send SetLanguage and rebuild the window, and
    /// LoadStateAsync in the new window would trigger the same thing again.
    /// </summary>
    private bool _suppressLanguageChangeEvent;

    /// <summary>
    /// Native DWM call used only by TryEnableDarkTitleBar to switch the title bar to dark mode.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// Each status row pairs a coloured dot with a text label. RefreshStatusAsync recolours the dot
    /// (success, warning, danger or dim) and rewrites the text.
    /// </summary>
    private readonly Label _serviceDot = UiTheme.Label("●", false, UiTheme.FontStatusDot);
    private readonly Label _serviceText = UiTheme.Label("…");
    private readonly Label _watchdogDot = UiTheme.Label("●", false, UiTheme.FontStatusDot);
    private readonly Label _watchdogText = UiTheme.Label("…");
    private readonly Label _lockDot = UiTheme.Label("●", false, UiTheme.FontStatusDot);
    private readonly Label _lockText = UiTheme.Label("…");
    private readonly Label _domainCountDot = UiTheme.Label("●", false, UiTheme.FontStatusDot);
    private readonly Label _domainCountText = UiTheme.Label("…");
    private readonly Label _remoteDomainsDot = UiTheme.Label("●", false, UiTheme.FontStatusDot);
    private readonly Label _remoteDomainsText = UiTheme.Label("…");
    /// <summary>
    /// WinForms timer, so Tick runs on the UI thread and may touch the labels directly. It polls
    /// every 4000 ms until OnFormClosed stops it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 4000 };

    private readonly ComboBox _languageSelect = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        BackColor = UiTheme.InputBackground,
        ForeColor = UiTheme.TextPrimary,
        FlatStyle = FlatStyle.Flat
    };

    private readonly TextBox _oldPasswordBox = UiTheme.TextBox(true);
    private readonly TextBox _newPasswordBox = UiTheme.TextBox(true);
    private readonly Button _setPasswordButton = UiTheme.Button("", UiTheme.Accent);
    private readonly TextBox _removePasswordBox = UiTheme.TextBox(true);
    private readonly Button _removePasswordButton = UiTheme.Button("", UiTheme.ButtonSecondary);
    private readonly Label _passwordMsg = UiTheme.Label("");

    private readonly TextBox _permanentConfirmBox = UiTheme.TextBox(false);
    private readonly Button _permanentButton = UiTheme.Button("", UiTheme.Danger);
    private readonly Label _permanentMsg = UiTheme.Label("");

    private readonly TextBox _addDomainBox = UiTheme.TextBox(false);
    private readonly Button _addDomainButton = UiTheme.Button("", UiTheme.Accent);
    private readonly Label _curatedCountLabel = UiTheme.Label("", small: true);
    private readonly ListBox _domainList = new()
    {
        BackColor = UiTheme.InputBackground,
        ForeColor = UiTheme.TextPrimary,
        BorderStyle = BorderStyle.FixedSingle,
        Font = UiTheme.FontRegular
    };
    private readonly Button _removeDomainButton = UiTheme.Button("", UiTheme.ButtonSecondary);

    private readonly TextBox _trustedEmailBox = UiTheme.TextBox(false);
    private readonly Button _saveTrustedButton = UiTheme.Button("", UiTheme.Accent);
    private readonly Label _trustedMsg = UiTheme.Label("");

    private readonly Label _statisticsSummaryLabel = UiTheme.Label("", small: true);

    public SettingsForm()
    {
        Text = Localization.T("windowTitle");
        Width = 600;
        Height = 820;
        MinimumSize = new Size(560, 500);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = UiTheme.Background;
        Font = UiTheme.FontRegular;
        ForeColor = UiTheme.TextPrimary;
        MinimizeBox = true;

        BuildLayout();
        ApplyLocalizedText();
        WireEvents();

        TryEnableDarkTitleBar();

        // Exceptions from a periodic refresh are swallowed, so one failed poll neither crashes the
        // tray app nor stops later ticks.
        _refreshTimer.Tick += async (_, _) =>
        {
            try { await RefreshStatusAsync(); } catch { }
        };
        _refreshTimer.Start();
        // Fire-and-forget: the constructor can't await, and the form shows placeholder texts until
        // the first reply arrives.
        _ = LoadStateAsync();
    }

    private void BuildLayout()
    {
        // One top-down column that scrolls vertically. WrapContents false keeps every card on its
        // own line, with a 16-pixel Spacer between cards.
        var scroll = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(20),
            BackColor = UiTheme.Background
        };
        Controls.Add(scroll);

        scroll.Controls.Add(BuildStatusCard());
        scroll.Controls.Add(Spacer());
        scroll.Controls.Add(BuildLanguageCard());
        scroll.Controls.Add(Spacer());
        scroll.Controls.Add(BuildPasswordCard());
        scroll.Controls.Add(Spacer());
        scroll.Controls.Add(BuildPermanentCard());
        scroll.Controls.Add(Spacer());
        scroll.Controls.Add(BuildTrustedContactCard());
        scroll.Controls.Add(Spacer());
        scroll.Controls.Add(BuildDomainsCard());
        scroll.Controls.Add(Spacer());
        scroll.Controls.Add(BuildStatisticsCard());
    }

    private static Control Spacer()
    {
        return new Panel { Height = 16, Width = 1, BackColor = Color.Transparent };
    }

    // --- Status-Karte: je Zeile Caption links, farbiger Punkt und Statustext rechts

    private Panel BuildStatusCard()
    {
        var layout = new CardLayout(CardWidth)
            .AddTitle(Localization.T("statusCardTitle"));

        AddStatusRow(layout, _serviceDot, _serviceText, Localization.T("statusServiceLabel"));
        AddStatusRow(layout, _watchdogDot, _watchdogText, Localization.T("statusWatchdogLabel"));
        AddStatusRow(layout, _lockDot, _lockText, Localization.T("statusLockModeLabel"));
        AddStatusRow(layout, _domainCountDot, _domainCountText, Localization.T("statusDomainListLabel"));
        AddStatusRow(layout, _remoteDomainsDot, _remoteDomainsText, Localization.T("statusRemoteDomainsLabel"));

        return layout.Build();
    }

    /// <summary>
    /// The dot is set to a fixed size so WrapRow's bounds apply. Otherwise AutoSize would shrink it
    /// to the glyph and shift the layout.
    /// </summary>
    private static void AddStatusRow(CardLayout layout, Label dot, Label text, string caption)
    {
        var captionLabel = UiTheme.Label(caption, small: true);
        dot.AutoSize = false;
        layout.Add(WrapRow(captionLabel, dot, text), rowHeight: 24);
    }

    /// <summary>
    /// Fixed pixel columns inside a 24-pixel row: caption at 0–130, dot at 134–152 and status text
    /// at 154–514.
    /// </summary>
    private static Control WrapRow(Label caption, Label dot, Label text)
    {
        var row = new Panel { Height = 24 };
        caption.SetBounds(0, 2, 130, 20);
        dot.SetBounds(134, 0, 18, 24);
        text.SetBounds(154, 2, 360, 20);
        row.Controls.Add(caption);
        row.Controls.Add(dot);
        row.Controls.Add(text);
        return row;
    }

    private Panel BuildLanguageCard()
    {
        return new CardLayout(CardWidth)
            .AddTitle(Localization.T("languageCardTitle"))
            .AddText(Localization.T("languageHint"), true, 20)
            .Add(_languageSelect, rowHeight: 26)
            .Build();
    }

    private Panel BuildPasswordCard()
    {
        return new CardLayout(CardWidth)
            .AddTitle(Localization.T("passwordCardTitle"))
            .AddText(Localization.T("passwordHint"), true, 20)
            .AddText(Localization.T("oldPasswordLabel"), true, 16)
            .Add(_oldPasswordBox, rowHeight: 28)
            .AddText(Localization.T("newPasswordLabel"), true, 16)
            .Add(_newPasswordBox, rowHeight: 28)
            .Add(_setPasswordButton, rowHeight: 34)
            .AddSpace(4)
            .AddText(Localization.T("removePasswordLabel"), true, 16)
            .Add(_removePasswordBox, rowHeight: 28)
            .Add(_removePasswordButton, rowHeight: 34)
            .Add(_passwordMsg, rowHeight: 20)
            .Build();
    }

    private Panel BuildPermanentCard()
    {
        return new CardLayout(CardWidth)
            .AddTitle(Localization.T("permanentCardTitle"))
            .AddText(Localization.T("permanentHint"), true, 60)
            .Add(_permanentConfirmBox, rowHeight: 28)
            .Add(_permanentButton, rowHeight: 34)
            .Add(_permanentMsg, rowHeight: 20)
            .Build();
    }

    private Panel BuildDomainsCard()
    {
        var layout = new CardLayout(CardWidth)
            .AddTitle(Localization.T("domainsCardTitle"))
            .Add(_curatedCountLabel, rowHeight: 20);

        // The text box takes the content width minus 130, and the button gets 118 of those pixels,
        // which leaves a gap of about 12 pixels between them.
        layout.AddRow(_addDomainBox, layout.ContentWidth - 130, _addDomainButton, 118, 28);
        layout.Add(_domainList, rowHeight: 220);
        layout.Add(_removeDomainButton, rowHeight: 34, gapAfter: 220);

        return layout.Build();
    }

    private Panel BuildTrustedContactCard()
    {
        return new CardLayout(CardWidth)
            .AddTitle(Localization.T("trustedContactCardTitle"))
            .AddText(Localization.T("trustedContactHint"), true, 40)
            .Add(_trustedEmailBox, rowHeight: 28)
            .Add(_saveTrustedButton, rowHeight: 34)
            .Add(_trustedMsg, rowHeight: 20)
            .Build();
    }

    private Panel BuildStatisticsCard()
    {
        return new CardLayout(CardWidth)
            .AddTitle(Localization.T("statisticsCardTitle"))
            .Add(_statisticsSummaryLabel, rowHeight: 40)
            .Build();
    }

    /// <summary>
    /// Sets only texts that belong to controls held as fields. Card titles and hints are passed to
    /// CardLayout once and don't change until the window is rebuilt.
    /// </summary>
    private void ApplyLocalizedText()
    {
        _setPasswordButton.Text = Localization.T("setPasswordButton");
        _removePasswordButton.Text = Localization.T("removePasswordButton");
        _permanentButton.Text = Localization.T("permanentButton");
        _addDomainButton.Text = Localization.T("addDomainButton");
        _removeDomainButton.Text = Localization.T("removeSelectedButton");
        _permanentConfirmBox.PlaceholderText = Localization.T("permanentConfirmPlaceholder");
        _addDomainBox.PlaceholderText = Localization.T("addDomainPlaceholder");
        _saveTrustedButton.Text = Localization.T("trustedContactSaveButton");
        _trustedEmailBox.PlaceholderText = Localization.T("trustedContactEmailPlaceholder");

        // Sprach-Dropdown neu befuellen (erster Eintrag = automatische Sprachwahl)
        _suppressLanguageChangeEvent = true;
        _languageSelect.Items.Clear();
        // The first entry has a null code, meaning automatic selection. OnLanguageChangedAsync and
        // LoadStateAsync rely on that null when they match entries, and LoadStateAsync falls back
        // to index 0.
        _languageSelect.Items.Add(new LanguageItem(null, Localization.T("languageAuto")));
        foreach (var code in Localization.SupportedLanguages)
        {
            _languageSelect.Items.Add(new LanguageItem(code, Localization.LanguageNames[code]));
        }
        _suppressLanguageChangeEvent = false;
    }

    /// <summary>
    /// Runs after ApplyLocalizedText, so filling the dropdown happens before any handler is
    /// attached.
    /// </summary>
    private void WireEvents()
    {
        _setPasswordButton.Click += async (_, _) => await SetPasswordAsync();
        _removePasswordButton.Click += async (_, _) => await RemovePasswordAsync();
        _permanentButton.Click += async (_, _) => await SetPermanentLockAsync();
        _addDomainButton.Click += async (_, _) => await AddDomainAsync();
        _removeDomainButton.Click += async (_, _) => await RemoveSelectedDomainAsync();
        _languageSelect.SelectedIndexChanged += async (_, _) => await OnLanguageChangedAsync();
        _saveTrustedButton.Click += async (_, _) => await SaveTrustedContactAsync();
    }

    /// <summary>
    /// Sends the choice to the service (null means automatic), then applies it locally. When the
    /// choice is automatic, the locally used language comes from DetectSystemLanguage.
    /// </summary>
    private async Task OnLanguageChangedAsync()
    {
        if (_suppressLanguageChangeEvent)
        {
            return;
        }

        if (_languageSelect.SelectedItem is not LanguageItem selected)
        {
            return;
        }

        await IpcClient.SendAsync(new IpcRequest
        {
            Type = IpcRequestType.SetLanguage,
            Language = selected.Code
        });

        Localization.SetLanguage(selected.Code ?? Localization.DetectSystemLanguage());

        // Fenster neu aufbauen, damit alle statischen Texte in der neuen Sprache erscheinen.
        var fresh = new SettingsForm(); // LoadStateAsync liest die gerade gesetzte Sprach-Wahl neu ein
        fresh.Show();
        Close();
    }

    // --- Daten ---

    private async Task RefreshStatusAsync()
    {
        SetServiceStatus(_serviceDot, _serviceText, "GamblingBlockerService");
        SetServiceStatus(_watchdogDot, _watchdogText, "GamblingBlockerWatchdog");

        var response = await IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.GetStatus });
        // Only the IPC-based rows are marked red, and the statistics label keeps its last value.
        if (!response.Ok)
        {
            // Dienst nicht erreichbar: IPC-abhaengige Zeilen rot markieren
            _lockDot.ForeColor = UiTheme.Danger;
            _lockText.Text = Localization.T("statusServiceUnreachable");
            _domainCountDot.ForeColor = UiTheme.Danger;
            _domainCountText.Text = "-";
            _remoteDomainsDot.ForeColor = UiTheme.Danger;
            _remoteDomainsText.Text = "-";
            return;
        }

        // Sperre
        (Color color, string text) = response.LockMode switch
        {
            LockMode.None => (UiTheme.Warning, Localization.T("statusLockNone")),
            LockMode.Password => (UiTheme.Success, Localization.T("statusLockPassword")),
            LockMode.Permanent => (UiTheme.Success, Localization.T("statusLockPermanent")),
            _ => (UiTheme.TextDim, Localization.T("statusLockUnknown"))
        };
        _lockDot.ForeColor = color;
        _lockText.Text = text;

        // Domaenen
        _domainCountDot.ForeColor = UiTheme.Success;
        // Format arguments are the curated list size and the number of user-added domains, for
        // example 1500 and 3.
        _domainCountText.Text = Localization.T("statusDomainCountFormat",
            response.CuratedCount, response.CustomDomains.Count);

        // Remote-Sperrliste
        if (response.RemoteDomainsCount > 0 && response.RemoteDomainsFetchedAtUtc is { } fetchedAt)
        {
            _remoteDomainsDot.ForeColor = UiTheme.Success;
            // Whole minutes since the fetch, rounded down. For example, 90.7 minutes becomes 90.
            // Math.Max clamps to 0 when the fetch time is ahead of the local clock.
            var ageMinutes = Math.Max(0, (int)(DateTime.UtcNow - fetchedAt).TotalMinutes);
            _remoteDomainsText.Text = Localization.T("statusRemoteDomainsFormat",
                response.RemoteDomainsCount, ageMinutes);
        }
        else
        {
            _remoteDomainsDot.ForeColor = UiTheme.TextDim;
            _remoteDomainsText.Text = Localization.T("statusRemoteDomainsNone");
        }

        _statisticsSummaryLabel.Text = Localization.T("statisticsSummaryFormat",
            response.TotalBlocked, response.BlockedThisMonth);
    }

    /// <summary>
    /// ServiceController.Status throws when the named service isn't installed or can't be queried.
    /// The catch turns that into a red "not found" row instead of an exception.
    /// </summary>
    private static void SetServiceStatus(Label dot, Label text, string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            bool running = sc.Status == ServiceControllerStatus.Running;
            dot.ForeColor = running ? UiTheme.Success : UiTheme.Danger;
            text.Text = running
                ? Localization.T("statusServiceRunning")
                : Localization.T("statusServiceStoppedFormat", sc.Status);
        }
        catch
        {
            dot.ForeColor = UiTheme.Danger;
            text.Text = Localization.T("statusServiceNotFound");
        }
    }

    /// <summary>
    /// Called after every successful change. It runs the status refresh and then a second GetStatus
    /// to fill the editable controls. If the service doesn't respond, the controls keep their
    /// previous contents and enabled state.
    /// </summary>
    private async Task LoadStateAsync()
    {
        await RefreshStatusAsync();

        var response = await IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.GetStatus });
        if (!response.Ok)
        {
            return;
        }

        // Sprach-Dropdown auf aktuelle Einstellung setzen
        _suppressLanguageChangeEvent = true;
        var currentLanguage = response.Language;
        bool found = false;
        // Codes are compared with ==, so the null code of the automatic entry matches a null
        // Language in the reply.
        foreach (LanguageItem item in _languageSelect.Items)
        {
            if (item.Code == currentLanguage)
            {
                _languageSelect.SelectedItem = item;
                found = true;
                break;
            }
        }
        // Fallback, falls die gespeicherte Sprache nicht in der Liste steht: Auto
        if (!found && _languageSelect.Items.Count > 0)
        {
            _languageSelect.SelectedIndex = 0;
        }
        _suppressLanguageChangeEvent = false;

        // In Permanent mode, setting a password, activating the lock again, removing domains and
        // changing the trusted contact are all disabled. Password removal is only enabled in
        // Password mode. Adding domains stays enabled in every mode.
        bool isPermanent = response.LockMode == LockMode.Permanent;
        _oldPasswordBox.Enabled = _newPasswordBox.Enabled = _setPasswordButton.Enabled = !isPermanent;
        _removePasswordBox.Enabled = _removePasswordButton.Enabled = response.LockMode == LockMode.Password;
        _permanentConfirmBox.Enabled = _permanentButton.Enabled = !isPermanent;
        _removeDomainButton.Enabled = !isPermanent;
        _trustedEmailBox.Enabled = _saveTrustedButton.Enabled = !isPermanent;

        _curatedCountLabel.Text = Localization.T("domainsCountFormat", response.CuratedCount);

        _trustedEmailBox.Text = response.TrustedContactEmail ?? string.Empty;

        _statisticsSummaryLabel.Text = Localization.T("statisticsSummaryFormat",
            response.TotalBlocked, response.BlockedThisMonth);

        // The list is rebuilt from the service's reply each time, so it shows what the service
        // holds, not what was typed.
        _domainList.Items.Clear();
        foreach (var domain in response.CustomDomains)
        {
            _domainList.Items.Add(domain);
        }
    }

    private async Task SetPasswordAsync()
    {
        var response = await IpcClient.SendAsync(new IpcRequest
        {
            Type = IpcRequestType.SetPassword,
            OldPassword = _oldPasswordBox.Text,
            NewPassword = _newPasswordBox.Text
        });
        // On success, both password boxes are cleared and LoadStateAsync switches the enabled
        // controls to the new lock mode.
        if (response.Ok)
        {
            ShowMsg(_passwordMsg, Localization.T("passwordSaved"), isError: false);
            _oldPasswordBox.Clear();
            _newPasswordBox.Clear();
            await LoadStateAsync();
        }
        else
        {
            ShowMsg(_passwordMsg, TranslateError(response.Error), isError: true);
        }
    }

    private async Task RemovePasswordAsync()
    {
        var response = await IpcClient.SendAsync(new IpcRequest
        {
            Type = IpcRequestType.RemovePassword,
            Password = _removePasswordBox.Text
        });
        if (response.Ok)
        {
            ShowMsg(_passwordMsg, Localization.T("passwordRemoved"), isError: false);
            _removePasswordBox.Clear();
            await LoadStateAsync();
        }
        else
        {
            ShowMsg(_passwordMsg, TranslateError(response.Error), isError: true);
        }
    }

    private async Task SetPermanentLockAsync()
    {
        // First confirmation step: after trimming, the box must contain exactly the uppercase
        // word; "permanent" is rejected. A Yes/No warning dialog follows as the second step.
        if (_permanentConfirmBox.Text.Trim() != "PERMANENT")
        {
            ShowMsg(_permanentMsg, Localization.T("permanentConfirmPrompt"), isError: true);
            return;
        }

        var confirm = MessageBox.Show(
            Localization.T("permanentConfirmDialogText"),
            Localization.T("permanentConfirmDialogTitle"),
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        var response = await IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.SetPermanentLock });
        if (response.Ok)
        {
            ShowMsg(_permanentMsg, Localization.T("permanentActivated"), isError: false);
            await LoadStateAsync();
        }
        else
        {
            // A failure shows a fixed message here, not TranslateError.
            ShowMsg(_permanentMsg, Localization.T("permanentActivationFailed"), isError: true);
        }
    }

    /// <summary>
    /// Reads the lock mode first because the password prompt appears only in Password mode. An
    /// empty email is sent as it is, and a success then reports the contact as cleared.
    /// </summary>
    private async Task SaveTrustedContactAsync()
    {
        var email = _trustedEmailBox.Text.Trim();
        var status = await IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.GetStatus });
        var password = "";
        if (status.LockMode == LockMode.Password)
        {
            password = Prompt(Localization.T("trustedContactPasswordPrompt"));
            // Prompt returns an empty string on Cancel, and an empty entry confirmed with OK is
            // treated the same way, so both abort without sending.
            if (string.IsNullOrEmpty(password))
            {
                return;
            }
        }

        var response = await IpcClient.SendAsync(new IpcRequest
        {
            Type = IpcRequestType.SetTrustedContact,
            TrustedContactEmail = email,
            Password = password
        });
        if (response.Ok)
        {
            ShowMsg(_trustedMsg,
                string.IsNullOrEmpty(email) ? Localization.T("trustedContactCleared") : Localization.T("trustedContactSaved"),
                isError: false);
            await LoadStateAsync();
        }
        else
        {
            // INVALID_EMAIL has its own message here. All other codes go through TranslateError.
            ShowMsg(_trustedMsg,
                response.Error == "INVALID_EMAIL"
                    ? Localization.T("trustedContactInvalidEmail")
                    : TranslateError(response.Error),
                isError: true);
        }
    }

    private async Task AddDomainAsync()
    {
        // Requires at least one dot after normalization, so "localhost" or an empty box is
        // rejected before anything is sent.
        var hostname = NormalizeHostname(_addDomainBox.Text);
        if (string.IsNullOrWhiteSpace(hostname) || !hostname.Contains('.'))
        {
            MessageBox.Show(
                Localization.T("invalidDomainMessage"),
                Localization.T("invalidDomainTitle"));
            return;
        }

        await IpcClient.SendAsync(new IpcRequest
        {
            Type = IpcRequestType.AddDomain,
            Hostname = hostname
        });
        // The reply isn't inspected: the box is cleared and the list reloaded either way, so the
        // list shows whatever the service actually stored.
        _addDomainBox.Clear();
        await LoadStateAsync();
    }

    private async Task RemoveSelectedDomainAsync()
    {
        // Nothing happens unless a string entry is selected.
        if (_domainList.SelectedItem is not string domain)
        {
            return;
        }

        var status = await IpcClient.SendAsync(new IpcRequest { Type = IpcRequestType.GetStatus });
        var password = "";
        if (status.LockMode == LockMode.Password)
        {
            // The prompt names the domain being removed, and the entered password is sent with the
            // request.
            password = Prompt(Localization.T("removeDomainPasswordPromptFormat", domain));
            if (string.IsNullOrEmpty(password))
            {
                return;
            }
        }

        var response = await IpcClient.SendAsync(new IpcRequest
        {
            Type = IpcRequestType.RemoveDomain,
            Hostname = domain,
            Password = password
        });
        if (!response.Ok)
        {
            MessageBox.Show(TranslateError(response.Error),
                Localization.T("errorTitle"));
            return;
        }
        await LoadStateAsync();
    }

    private static string NormalizeHostname(string raw)
    {
        var normalized = raw.Trim().ToLowerInvariant();
        normalized = normalized.Replace("https://", "").Replace("http://", "");
        if (normalized.StartsWith("www."))
        {
            normalized = normalized[4..];
        }
        return normalized.Split('/')[0];
    }

    private static void ShowMsg(Label label, string text, bool isError)
    {
        label.Text = text;
        label.ForeColor = isError ? UiTheme.Danger : UiTheme.Success;
    }

    /// <summary>
    /// Maps known service error codes to localized texts. A null error is shown as the service
    /// being unreachable. Unknown codes are put into a generic format so the raw code stays
    /// visible.
    /// </summary>
    private static string TranslateError(string? error) => error switch
    {
        "WRONG_PASSWORD" => Localization.T("errorWrongPassword"),
        "PERMANENT_LOCK" => Localization.T("errorPermanentLock"),
        "PASSWORD_TOO_SHORT" => Localization.T("errorPasswordTooShort"),
        null => Localization.T("statusServiceUnreachable"),
        _ => Localization.T("errorGenericFormat", error)
    };

    /// <summary>
    /// Modal password dialog with a masked text box. Because of AcceptButton and CancelButton,
    /// Enter confirms and Escape cancels. The text is returned only for OK; otherwise an empty
    /// string comes back, which callers treat as cancelled.
    /// </summary>
    private static string Prompt(string caption)
    {
        using var form = new Form
        {
            Width = 380,
            Height = 150,
            Text = caption,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            BackColor = UiTheme.Background
        };
        var textBox = UiTheme.TextBox(true);
        textBox.SetBounds(16, 16, 330, 24);
        var ok = UiTheme.Button(Localization.T("promptOkButton"), UiTheme.Accent);
        ok.SetBounds(190, 55, 80, 30);
        ok.DialogResult = DialogResult.OK;
        var cancel = UiTheme.Button(Localization.T("promptCancelButton"), UiTheme.ButtonSecondary);
        cancel.SetBounds(270, 55, 90, 30);
        cancel.DialogResult = DialogResult.Cancel;

        form.Controls.Add(textBox);
        form.Controls.Add(ok);
        form.Controls.Add(cancel);
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        return form.ShowDialog() == DialogResult.OK ? textBox.Text : string.Empty;
    }

    /// <summary>
    /// Versucht eine dunkle Titelleiste zu erzwingen (DWMWA_USE_IMMERSIVE_DARK_MODE = 20).
    /// </summary>
    private void TryEnableDarkTitleBar()
    {
        // Failures are ignored, so the window keeps the default title bar when the attribute or
        // the DLL entry isn't available.
        try
        {
            int value = 1;
            _ = DwmSetWindowAttribute(Handle, 20, ref value, sizeof(int));
        }
        catch
        {
            // bewusst ignoriert: aeltere Windows-Versionen unterstuetzen das nicht
        }
    }

    /// <summary>
    /// Reapplies the dark title bar whenever a new window handle is created, since the attribute
    /// belongs to that handle and not to the form object.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        TryEnableDarkTitleBar();
    }

    /// <summary>
    /// Stops and disposes the timer so no further ticks run against a closed window.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _refreshTimer.Stop();
        _refreshTimer.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Dropdown entry. ToString returns DisplayName because the ComboBox displays items through
    /// ToString, and Code is null for automatic selection.
    /// </summary>
    private record LanguageItem(string? Code, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }
}
