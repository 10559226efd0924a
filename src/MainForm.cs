using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using ControllerHelper.Hotkeys;
using ControllerHelper.Logging;
using ControllerHelper.Midi;
using ControllerHelper.Newsfeed;
using ControllerHelper.Routing;
using ControllerHelper.Settings;
using ControllerHelper.Startup;
using ControllerHelper.Updates;
using Serilog;

namespace ControllerHelper;

public class MainForm : Form
{
    // Number of DAW banks (bridge in/out port pairs) the UI exposes by
    // default. Each bank pairs a DAW-facing virtual MIDI port with the
    // controller-facing virtual MIDI port whose traffic gets forwarded.
    // 4 is a sensible default for typical Studio One mixing sessions; users
    // add or remove banks via the "+ Add Bank" / "− Remove Bank" buttons.
    private const int DefaultBridgeCount = 4;

    // Hard caps on the bank count the UI will let the user build. 1 is the
    // floor because a bridge needs at least one input+output pair. 16 is the
    // ceiling.
    private const int MinBridgeCount = 1;
    private const int MaxBridgeCount = 16;

    private readonly IMidiPortDiscovery _discovery = new NAudioMidiPortDiscovery();

    // UF1 port choices stay in the settings store so they are preselected
    // on subsequent launches.
    private readonly ComboBox _uf1InCombo;
    private readonly ComboBox _uf1OutCombo;
    // DAW/Controller combos are picker-style dropdowns backed by the same
    // constant name list the UI shows. Mirroring a name to a literal value
    // (rather than storing a friendly label) keeps the saved settings
    // robust against display-string tweaks.
    private readonly ComboBox _dawCombo;
    private readonly ComboBox _controllerCombo;
    private readonly List<ComboBox> _bridgeInCombos = new();
    private readonly List<ComboBox> _bridgeOutCombos = new();
    private readonly List<Label> _bridgeRowLabels = new();

    // Names kept in sync with the ComboBoxes above so the persisted
    // settings match the user's actual selection.
    private static readonly string[] SupportedDaws = { "Studio One 7" };
    private static readonly string[] SupportedControllers = { "SSL UF1" };

    private TableLayoutPanel _portsGrid;
    private readonly Button _connectButton;
    private readonly Button _disconnectButton;
    private readonly Button _refreshButton;
    private readonly Button _toggleBridgeButton;
    private readonly Button _addBridgeButton;
    private readonly Button _removeBridgeButton;
    private readonly Button _hotkeysButton;
    private readonly CheckBox _autoToggleCheckbox;
    private readonly CheckBox _loggingCheckbox;
    private readonly CheckBox _startWithWindowsCheckbox;
    private readonly Label _statusLabel;
    private readonly Label _bridgeModeLabel;
    private readonly Label _loggingPathLabel;
    private readonly LinkLabel _logFolderLink;
    private readonly LinkLabel _supportLink;

    // Support page opened from the footer link.
    private const string SupportUrl = "https://mivelix.com/support";

    // System-tray presence: NotifyIcon + minimal context menu. Lives for the
    // lifetime of the form; created in the constructor and disposed in
    // Dispose(). Hint text follows the current state (Connected /
    // Track-Follow ON / Track-Follow OFF) so hovering shows the right thing.
    private readonly NotifyIcon _trayIcon;
    private readonly ToolStripMenuItem _trayToggleItem;

    // Newsfeed banner chrome. Lives at the top of the form,
    // hidden by default and revealed once the newsfeed fetch completes.
    // The dismiss X hides for the current session — the banner comes back
    // next time the user launches the app, which is the right cadence for
    // a low-recurrence headline channel.
    private readonly Panel _newsBanner;
    private readonly LinkLabel _newsLink;
    private readonly Button _newsDismissButton;
    private string? _newsUrl;

    // Update-available banner. Same UI shape as the newsfeed banner but a
    // visually distinct accent color so the user can tell at a glance
    // whether they're looking at marketing content or an actual upgrade
    // prompt. Version check runs in parallel with the newsfeed fetch on
    // form-shown, so their fetches don't step on each other.
    private readonly Panel _updateBanner;
    private readonly LinkLabel _updateLink;
    private readonly Button _updateDismissButton;
    private string? _updateUrl;

    // Global hotkey chrome. Manager is created on Load so it has a real
    // HWND; bindings default to empty until ApplySavedSelections hydrates
    // them. The manager is torn down on form dispose.
    private HotkeyManager? _hotkeyManager;
    private HotkeyBinding _hotkeyOn = new();
    private HotkeyBinding _hotkeyPaused = new();
    private HotkeyBinding _hotkeyToggle = new();
    private BridgeRunner? _runner;

    private System.ComponentModel.IContainer? components;

    // Assembly informational version (e.g. "0.9.0-dev" or "0.9.0-dev+22a22d1"),
    // surfaced in the title and footer so the user can verify what they're
    // running. Strips SourceLink's "+commit" tag — the user only cares about
    // the semantic version. Falls back to "?" so the form still renders if
    // the assembly metadata is somehow missing.
    private static string AppVersion { get; } = ReadInformationalVersion();

    private static string ReadInformationalVersion()
    {
        try
        {
            var attr = Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
            if (attr.Length > 0 && attr[0] is AssemblyInformationalVersionAttribute info)
            {
                var v = info.InformationalVersion;
                var plus = v.IndexOf('+');
                return plus > 0 ? v.Substring(0, plus) : v;
            }
        }
        catch
        {
            // Version-string read shouldn't ever crash the form — fall through.
        }
        return "?";
    }

    // Default UI: a controller row plus four DAW banks. Each bank has an
    // input + output port pair. At Connect-time we instantiate input+output
    // port objects for each bank, wire them to a Router with the matching
    // bank count, start the BridgeRunner, and persist the choices via
    // SettingsStore.
    public MainForm()
    {
        InitializeComponent();

        // Title shows the running version so the user can verify at a glance
        // and bug reports can quote it without separate inspection.
        Text = $"ControllerHelper {AppVersion}";
        ClientSize = new Size(720, 500);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;

        _uf1InCombo = MakeCombo();
        _uf1OutCombo = MakeCombo();
        _dawCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        _dawCombo.Items.AddRange(SupportedDaws);
        _dawCombo.SelectedIndex = 0; // Studio One 7
        _controllerCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        _controllerCombo.Items.AddRange(SupportedControllers);
        _controllerCombo.SelectedIndex = 0; // SSL UF1

        _refreshButton = new Button { Text = "Refresh ports", AutoSize = true };
        _connectButton = new Button { Text = "Connect", AutoSize = true };
        _disconnectButton = new Button { Text = "Disconnect", AutoSize = true, Enabled = false };
        // The Track-Follow button sits at the end of the connection button
        // row — click to toggle the bridge between Track-Follow mode
        // (remote-bound to DAW; user can't mix through the UF1) and Mix mode
        // (CHelper bridges UF1 directly to DAW; remote goes passive). Visible
        // chrome is required because the whole point of this feature is to
        // give the user a manual override when the auto-toggle isn't doing
        // what they want.
        _addBridgeButton = new Button { Text = "+ Add Bank", AutoSize = true };
        _removeBridgeButton = new Button { Text = "− Remove Bank", AutoSize = true };
        _hotkeysButton = new Button { Text = "Hotkeys…", AutoSize = true };
        _toggleBridgeButton = new Button { Text = "Track-Follow: ON  (click to turn off)", AutoSize = true, Enabled = false };
        _autoToggleCheckbox = new CheckBox
        {
            Text = "Automatically turn Track-Follow off when 'Plug-In' mode is engaged on UF1",
            AutoSize = true,
            Checked = true
        };
        _loggingCheckbox = new CheckBox
        {
            Text = "Enable troubleshooting log",
            AutoSize = true,
            Checked = LoggingSetup.LoggingEnabled
        };
        new ToolTip().SetToolTip(_loggingCheckbox,
            "Captures every MIDI message in and out for troubleshooting. When enabled, send the log file to support@mivelix.com to report an issue.");

        _startWithWindowsCheckbox = new CheckBox
        {
            Text = "Start ControllerHelper automatically when Windows starts",
            AutoSize = true,
            Checked = WindowsStartup.IsEnabled()
        };
        _statusLabel = new Label { Text = "Disconnected", AutoSize = true };
        _bridgeModeLabel = new Label { Text = "", AutoSize = true };
        _loggingPathLabel = new Label { Text = "", AutoSize = true, ForeColor = SystemColors.GrayText };
        _logFolderLink = new LinkLabel
        {
            Text = "Open log folder",
            AutoSize = true,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Visible = LoggingSetup.LoggingEnabled
        };
        _supportLink = new LinkLabel
        {
            Text = "Buy me a coffee or a cocktail  →",
            AutoSize = true,
            LinkBehavior = LinkBehavior.HoverUnderline,
            LinkColor = Color.FromArgb(120, 70, 30)
        };

        _refreshButton.Click += (_, _) => RefreshPorts();
        _connectButton.Click += (_, _) => Connect();
        _disconnectButton.Click += (_, _) => Disconnect();
        _toggleBridgeButton.Click += (_, _) => ToggleBridge();
        _addBridgeButton.Click += (_, _) => AddBridgeRow();
        _removeBridgeButton.Click += (_, _) => RemoveLastBridgeRow();
        _hotkeysButton.Click += (_, _) => OpenHotkeysDialog();

        // Toggle the runner's auto-flip flag on the fly when the user
        // changes the checkbox. The value is persisted on the next settings
        // save (Connect), but applying it to the running bridge means the
        // user doesn't have to disconnect / reconnect for the change to
        // take effect.
        _autoToggleCheckbox.CheckedChanged += (_, _) => ApplyAutoToggleSetting();
        // Combo-box change → re-label the auto-flip checkbox so the text
        // always mentions the controller the user actually has selected,
        // using the short name from ControllerShortName.
        _controllerCombo.SelectedIndexChanged += (_, _) => RefreshAutoToggleCheckboxText();

        // Apply the logging checkbox state on change. LoggingSetup switches
        // the Serilog sink immediately and the log-path label follows.
        _loggingCheckbox.CheckedChanged += (_, _) => ApplyLoggingSetting();

        // Windows startup-folder shortcut: writes/deletes immediately on
        // toggle. No process-restart required (the shortcut just runs on
        // next Windows login). Event handler also persists the flag into
        // settings.json so the checkbox state survives the round trip.
        _startWithWindowsCheckbox.CheckedChanged += (_, _) => ApplyStartWithWindowsSetting();

        // Open the log folder in the user's file explorer on demand. The
        // path label shows the full filename; this link is the fast route
        // to opening it. Safe no-op if loggingEnabled is false (the link
        // is hidden by RefreshLoggingPathLabel in that state).
        _logFolderLink.LinkClicked += (_, _) => OpenLogFolder();

        // Support link — opens the support page in the user's default
        // browser.
        _supportLink.LinkClicked += (_, _) => OpenSupportUrl();

        FormClosed += (_, _) => Disconnect();

        // Tray icon construction — runs after all controls are wired.
        // The icon reuses the platform's application icon.
        var trayMenu = new ContextMenuStrip();
        _trayToggleItem = new ToolStripMenuItem("Track-Follow: ON  (click to turn off)") { Enabled = false };
        _trayToggleItem.Click += (_, _) => ToggleBridge();
        trayMenu.Items.Add(_trayToggleItem);
        trayMenu.Items.Add(new ToolStripSeparator());
        var showItem = new ToolStripMenuItem("Show ControllerHelper");
        showItem.Click += (_, _) => ShowFromTray();
        trayMenu.Items.Add(showItem);
        var exitItem = new ToolStripMenuItem("Exit ControllerHelper");
        exitItem.Click += (_, _) => Application.Exit();
        trayMenu.Items.Add(exitItem);

        _trayIcon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "ControllerHelper — Disconnected",
            Visible = true,
            ContextMenuStrip = trayMenu
        };
        _trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                ToggleBridge();
            }
        };
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();

        // Update-available banner. Same docked-strip pattern as the
        // newsfeed banner, but with a deliberately bolder accent so the
        // user can't miss it. The clickable "version X is available" link
        // carries the release notes as its tooltip. The dismiss X follows
        // the same session-only convention.
        _updateBanner = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = Color.FromArgb(220, 235, 250),
            Padding = new Padding(12, 8, 12, 8),
            Visible = false
        };
        _updateLink = new LinkLabel
        {
            AutoSize = true,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(0, 2, 8, 0),
            Font = BoldFont()
        };
        _updateLink.LinkClicked += (_, _) => OpenUpdateUrl();

        _updateDismissButton = new Button
        {
            Text = "✕",
            AutoSize = false,
            Size = new Size(20, 20),
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0),
            BackColor = Color.Transparent,
            TabStop = false
        };
        _updateDismissButton.FlatAppearance.BorderSize = 0;
        _updateDismissButton.Click += (_, _) => _updateBanner.Visible = false;

        var updateRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        updateRow.Controls.Add(_updateLink);
        updateRow.Controls.Add(_updateDismissButton);
        _updateBanner.Controls.Add(updateRow);

        // Newsfeed banner. Built once in the constructor so its layout
        // (border, padding, dismiss button) is consistent. The actual
        // headline text is populated asynchronously by FetchAndShowNewsAsync
        // below. Hidden by default.
        _newsBanner = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = Color.FromArgb(248, 245, 220),
            Padding = new Padding(12, 8, 12, 8),
            Visible = false
        };
        _newsLink = new LinkLabel
        {
            AutoSize = true,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(0, 2, 8, 0)
        };
        _newsLink.LinkClicked += (_, _) => OpenNewsUrl();

        _newsDismissButton = new Button
        {
            // U+2715 (BALLOT X) — non-colored Unicode glyph so the dismiss
            // chrome stays neutral against the cream banner.
            Text = "✕",
            AutoSize = false,
            Size = new Size(20, 20),
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0),
            BackColor = Color.Transparent,
            TabStop = false
        };
        _newsDismissButton.FlatAppearance.BorderSize = 0;
        _newsDismissButton.Click += (_, _) => _newsBanner.Visible = false;

        var headlineRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        headlineRow.Controls.Add(_newsLink);
        headlineRow.Controls.Add(_newsDismissButton);
        _newsBanner.Controls.Add(headlineRow);

        BuildLayout();

        // Populate the banner just after the first paint — the network
        // call is async and we don't want first-paint UI to wait on it.
        Shown += async (_, _) =>
        {
            var newsTask = FetchAndShowNewsAsync();
            var updateTask = FetchAndShowUpdateAsync();
            await Task.WhenAll(newsTask, updateTask);
        };
        // Form handle is real by the time InitializeHotkeys is called; the
        // manager needs a Windows message target to receive WM_HOTKEY.
        Load += (_, _) => InitializeHotkeys();
        // The runner also switches Track-Follow by itself (Plug-In / V-Pot
        // Assignment on the controller), so the mode UI follows it on a timer.
        var modeTimer = new System.Windows.Forms.Timer(components!) { Interval = 250, Enabled = true };
        modeTimer.Tick += (_, _) => RefreshBridgeModeUi();
        RefreshPorts();
        ApplySavedSelections();
        RefreshAutoToggleCheckboxText();
    }

    /// <summary>
    /// Restores the window from the tray: un-minimizes, makes the window
    /// visible if hidden, and brings it to the foreground. Called by the
    /// tray-icon double-click handler and the "Show" menu item.
    /// </summary>
    private void ShowFromTray()
    {
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Show();
        BringToFront();
        Activate();
    }

    // -----------------------------------------------------------------
    // Settings persistence
    // -----------------------------------------------------------------

    /// <summary>
    /// During construction, hydrate the row count + combo selections from
    /// the saved settings (if a previous successful Connect saved one).
    /// Port names are matched case-insensitively and trimmed, so padded
    /// device names still match.
    /// </summary>
    private void ApplySavedSelections()
    {
        var saved = SettingsStore.TryLoad()?.BridgeIn.Count > 0;
        var settings = SettingsStore.TryLoad() ?? new PortSelectionSettings();

        SelectByName(_uf1InCombo, settings.Uf1In?.Name);
        SelectByName(_uf1OutCombo, settings.Uf1Out?.Name);

        if (saved)
        {
            int targetCount = Math.Clamp(settings.BridgeIn.Count, MinBridgeCount, MaxBridgeCount);
            while (_bridgeInCombos.Count < targetCount) AddBridgeRow();
            while (_bridgeInCombos.Count > targetCount) RemoveLastBridgeRow();
        }

        for (int i = 0; i < _bridgeInCombos.Count; i++)
        {
            SelectByName(_bridgeInCombos[i], i < settings.BridgeIn.Count ? settings.BridgeIn[i].Name : null);
            SelectByName(_bridgeOutCombos[i], i < settings.BridgeOut.Count ? settings.BridgeOut[i].Name : null);
        }

        _autoToggleCheckbox.Checked = settings.AutoTogglePassthroughOnPlugInMode;

        // Troubleshooting log toggle. The "Log:" path label mirrors the
        // actual file being written this session.
        _loggingCheckbox.Checked = settings.LoggingEnabled;
        RefreshLoggingPathLabel();

        // Windows startup preference as persisted in the settings file.
        _startWithWindowsCheckbox.Checked = settings.StartWithWindows;

        // Daw / Controller combos — match the saved name against the
        // pre-defined list, falling back to the first entry.
        var dawIdx = Array.IndexOf(SupportedDaws, settings.SelectedDaw);
        _dawCombo.SelectedIndex = dawIdx >= 0 ? dawIdx : 0; // Studio One 7
        var ctrlIdx = Array.IndexOf(SupportedControllers, settings.SelectedController);
        _controllerCombo.SelectedIndex = ctrlIdx >= 0 ? ctrlIdx : 0; // SSL UF1

        // Global hotkeys — copied verbatim from the settings file. Manager
        // is registered on Load, after the form's HWND exists.
        _hotkeyOn = settings.HotkeyBridgeOn;
        _hotkeyPaused = settings.HotkeyBridgePaused;
        _hotkeyToggle = settings.HotkeyBridgeToggle;
    }

    /// <summary>
    /// Mirror the auto-flip checkbox into the open bridge's runtime
    /// flag. Safe to call when disconnected (no-op) — the next Connect
    /// reads the form's checkbox value at construction time.
    /// </summary>
    private void ApplyAutoToggleSetting()
    {
        if (_runner != null)
        {
            _runner.AutoTogglePassthroughOnPlugInMode = _autoToggleCheckbox.Checked;
        }
    }

    /// <summary>
    /// Update <see cref="_autoToggleCheckbox"/>'s text to mention the
    /// controller that's currently selected in the combo. Called on
    /// startup, on controller-combo change, and after a settings-load
    /// round trip so the label always reflects the user's actual
    /// selection.
    /// </summary>
    private void RefreshAutoToggleCheckboxText()
    {
        string controller = ControllerShortName(_controllerCombo.SelectedItem?.ToString() ?? "controller");
        _autoToggleCheckbox.Text = $"Automatically turn Track-Follow off when 'Plug-In' mode is engaged on {controller} (recommended)";
    }

    /// <summary>
    /// Short form of the controller name for inline use in copy/UI
    /// strings. "SSL UF1" becomes "UF1"; any other name is returned
    /// unchanged.
    /// </summary>
    private static string ControllerShortName(string fullName) => fullName switch
    {
        "SSL UF1" => "UF1",
        _ => fullName
    };

    /// <summary>
    /// Apply the logging checkbox state: <c>LoggingSetup.SetLoggingEnabled</c>
    /// cycles the Serilog logger so subsequent log records route to the new
    /// sink config immediately, with no app restart needed. The log-path
    /// label is refreshed afterwards.
    /// </summary>
    private void ApplyLoggingSetting()
    {
        LoggingSetup.SetLoggingEnabled(_loggingCheckbox.Checked);
        RefreshLoggingPathLabel();
    }

    /// <summary>
    /// Write/delete the Windows startup shortcut to match the checkbox and
    /// persist the flag. Runs whenever the checkbox value changes,
    /// including when ApplySavedSelections sets it during construction.
    /// </summary>
    private void ApplyStartWithWindowsSetting()
    {
        if (_startWithWindowsCheckbox.Checked)
        {
            WindowsStartup.Enable();
        }
        else
        {
            WindowsStartup.Disable();
        }

        var settings = SettingsStore.TryLoad() ?? new PortSelectionSettings();
        settings.StartWithWindows = _startWithWindowsCheckbox.Checked;
        try
        {
            SettingsStore.Save(settings);
        }
        catch (Exception startupEx)
        {
            Log.Warning(startupEx, "Failed to persist StartWithWindows setting");
        }
    }

    /// <summary>
    /// Fire a single box newsfeed GET to populate the news banner with the
    /// most recent headline. An exception is caught silently — the banner
    /// stays hidden so the user never sees network error noise. Runs in the
    /// background after Form.Shown.
    /// </summary>
    private async Task FetchAndShowNewsAsync()
    {
        try
        {
            var client = new NewsfeedClient();
            var item = await client.FetchAsync();
            if (item != null && !string.IsNullOrWhiteSpace(item.Headline))
            {
                _newsUrl = item.Url;
                _newsLink.Text = item.Headline + "  →";
                _newsBanner.Visible = true;
                return;
            }
            // No item / empty headline → show the static fallback so the
            // banner never looks dead. _newsUrl points at the product's
            // home so the click still goes somewhere useful; the "→" tells
            // the user it's a real outlink.
            _newsUrl = "https://mivelix.com";
            _newsLink.Text = "Visit MiveLix.com for product news and updates  →";
            _newsBanner.Visible = true;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Newsfeed banner setup failed silently");
        }
    }

    /// <summary>
    /// Open the newsfeed URL in the user's default browser. Safe no-op if
    /// the URL is missing; logs on failure but never lets the exception
    /// bubble into the LinkClicked event handler.
    /// </summary>
    private void OpenNewsUrl()
    {
        if (string.IsNullOrWhiteSpace(_newsUrl) || !IsWebUrl(_newsUrl))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = _newsUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to open news URL {Url}", _newsUrl);
        }
    }

    /// <summary>
    /// Open the support page in the user's default browser. Logs on
    /// failure but never lets the exception bubble into the LinkClicked
    /// event handler.
    /// </summary>
    private void OpenSupportUrl()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = SupportUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to open support URL {Url}", SupportUrl);
        }
    }

    /// <summary>
    /// Fire a single version-check GET and surface the result via
    /// <see cref="_updateBanner"/> when a non-current version is
    /// available. Network failure leaves the banner hidden.
    /// </summary>
    private async Task FetchAndShowUpdateAsync()
    {
        try
        {
            var client = new VersionCheckClient();
            var info = await client.FetchAsync();
            if (info == null || string.IsNullOrWhiteSpace(info.Version))
            {
                return;
            }

            if (!VersionCheckClient.IsNewer(info.Version, AppVersion))
            {
                return;
            }

            _updateUrl = !string.IsNullOrWhiteSpace(info.DownloadUrl)
                ? info.DownloadUrl
                : "https://mivelix.com";
            _updateLink.Text = $"ControllerHelper {info.Version} is available  →";
            if (!string.IsNullOrWhiteSpace(info.ReleaseNotes))
            {
                new ToolTip().SetToolTip(_updateLink, info.ReleaseNotes);
            }
            _updateBanner.Visible = true;
            Log.Information("Update available: {Remote} (current {Local})", info.Version, AppVersion);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Update banner setup failed silently");
        }
    }

    /// <summary>
    /// Open the release notes / download URL in the user's default
    /// browser. Safe no-op if the URL is missing.
    /// </summary>
    private void OpenUpdateUrl()
    {
        if (string.IsNullOrWhiteSpace(_updateUrl) || !IsWebUrl(_updateUrl))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = _updateUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to open update URL {Url}", _updateUrl);
        }
    }

    /// <summary>
    /// Only absolute http/https URLs from remote feeds are handed to the shell.
    /// </summary>
    private static bool IsWebUrl(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Refresh the small "Log: <path>" label beneath the checkbox so the
    /// user knows where the current logging session is writing. Hidden
    /// when logging is disabled.
    /// </summary>
    private void RefreshLoggingPathLabel()
    {
        if (LoggingSetup.LoggingEnabled && !string.IsNullOrEmpty(LoggingSetup.CurrentLogFile))
        {
            _loggingPathLabel.Text = $"Log: {LoggingSetup.CurrentLogFile}";
            _loggingPathLabel.Visible = true;
            _logFolderLink.Visible = true;
        }
        else
        {
            _loggingPathLabel.Text = "";
            _loggingPathLabel.Visible = false;
            _logFolderLink.Visible = false;
        }
    }

    private static void SelectByName(ComboBox combo, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is MidiPortInfo p
                && string.Equals(p.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        // No match — leave on whatever the default-selected item is.
    }

    private void BuildLayout()
    {
        _portsGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 3,
            AutoSize = true,
            Padding = new Padding(12, 12, 12, 6)
        };
        _portsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _portsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _portsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        AddRow(_portsGrid, "Header", header: true);
        AddRow(_portsGrid, "Controller", _uf1InCombo, _uf1OutCombo);

        // Start with the default number of bank rows; the user adds or
        // removes rows via "+ Add Bank" / "− Remove Bank".
        for (int i = 0; i < DefaultBridgeCount; i++)
        {
            AddBridgeRow();
        }

        // DAW / Controller picker row — sized at 200px to fit "Studio One 7"
        // without clipping. Backed by SupportedDaws / SupportedControllers
        // constants which are also persisted to the settings file.
        var dawRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(12, 0, 12, 6)
        };
        var dawLabel = new Label { Text = "DAW:", AutoSize = true, Margin = new Padding(0, 6, 6, 0) };
        var controllerLabel = new Label { Text = "Controller:", AutoSize = true, Margin = new Padding(24, 6, 6, 0) };
        _dawCombo.Margin = new Padding(0, 3, 0, 3);
        _controllerCombo.Margin = new Padding(0, 3, 0, 3);
        dawRow.Controls.Add(dawLabel);
        dawRow.Controls.Add(_dawCombo);
        dawRow.Controls.Add(controllerLabel);
        dawRow.Controls.Add(_controllerCombo);

        // Bank-management row — "+ Add Bank" / "− Remove Bank" buttons.
        // The "Refresh ports" + Connect + Disconnect + Track-Follow buttons
        // live in the next row so this one stays focused on structural
        // changes (count of bridge pairs) rather than mixing them with
        // connection-level actions.
        var bankRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(12, 0, 12, 6)
        };
        bankRow.Controls.Add(_addBridgeButton);
        bankRow.Controls.Add(_removeBridgeButton);
        bankRow.Controls.Add(_hotkeysButton);
        _addBridgeButton.Margin = new Padding(0, 0, 6, 0);
        _removeBridgeButton.Margin = new Padding(0, 0, 24, 0);

        var buttonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(12, 6, 12, 6)
        };
        buttonRow.Controls.Add(_refreshButton);
        buttonRow.Controls.Add(_connectButton);
        buttonRow.Controls.Add(_disconnectButton);
        // Track-Follow toggle rides at the far right of the controls row so
        // it's visually distinct from the connection-level buttons and so
        // its position stays stable when Disconnect re-enables. The button
        // is enabled iff we're currently connected (toggling without a
        // bridge would just be a no-op).
        buttonRow.Controls.Add(_toggleBridgeButton);

        // Auto-flip checkbox is its own row, not part of the button row, so
        // it can wrap text past the form width without overlapping the
        // Connect buttons.
        var optionsRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(12, 0, 12, 6)
        };
        optionsRow.Controls.Add(_autoToggleCheckbox, 0, 0);
        optionsRow.Controls.Add(_loggingCheckbox, 0, 1);
        optionsRow.Controls.Add(_startWithWindowsCheckbox, 0, 2);

        var statusRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(12, 6, 12, 12)
        };
        statusRow.Controls.Add(new Label { Text = "Status:", AutoSize = true, Margin = new Padding(0, 4, 6, 0) });
        statusRow.Controls.Add(_statusLabel);
        statusRow.Controls.Add(_bridgeModeLabel);
        _statusLabel.Margin = new Padding(0, 4, 12, 0);
        _bridgeModeLabel.Margin = new Padding(0, 4, 0, 0);

        // Log-path status row — sits below the Status row as a "where am I
        // writing right now" indicator. Hidden when logging is disabled.
        var loggingRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(12, 0, 12, 6),
            FlowDirection = FlowDirection.TopDown
        };
        loggingRow.Controls.Add(_loggingPathLabel);
        loggingRow.Controls.Add(_logFolderLink);

        // Footer row — version label followed by the support link.
        var footerRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(12, 0, 12, 12),
            FlowDirection = FlowDirection.LeftToRight
        };
        var versionLabel = new Label
        {
            Text = $"v{AppVersion}",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 3, 16, 0)
        };
        footerRow.Controls.Add(versionLabel);
        footerRow.Controls.Add(_supportLink);

        Controls.Add(footerRow);
        Controls.Add(loggingRow);
        Controls.Add(statusRow);
        Controls.Add(optionsRow);
        Controls.Add(buttonRow);
        Controls.Add(bankRow);
        Controls.Add(_portsGrid);
        Controls.Add(dawRow);
        // Newsfeed banner is added after the rows so Dock=Top stacks it
        // above them — i.e., the cream strip sits above the DAW row
        // rather than overlaying it.
        Controls.Add(_newsBanner);
        Controls.Add(_updateBanner);

        RefreshBridgeManagementButtons();
    }

    /// <summary>
    /// Append a new bank row to the UI: an input picker, an output picker,
    /// and a "Bank N" label. Clamps at <see cref="MaxBridgeCount"/>.
    /// Newly-added combos are populated from the current device scan and
    /// not pre-selected — the user has to pick virtual MIDI ports.
    /// </summary>
    private void AddBridgeRow()
    {
        if (_bridgeInCombos.Count >= MaxBridgeCount)
        {
            return;
        }

        int insertRowIndex = _bridgeInCombos.Count; // zero-based row, row 0 = the first Bank we'll add

        var inCombo = MakeCombo();
        var outCombo = MakeCombo();
        var rowLabel = new Label
        {
            Text = $"Bank {insertRowIndex + 1}",
            AutoSize = true,
            Margin = new Padding(0, 6, 12, 6)
        };

        _portsGrid.Controls.Add(rowLabel);
        _portsGrid.Controls.Add(inCombo);
        _portsGrid.Controls.Add(outCombo);
        inCombo.Margin = new Padding(0, 3, 6, 3);
        outCombo.Margin = new Padding(0, 3, 0, 3);
        inCombo.Dock = DockStyle.Fill;
        outCombo.Dock = DockStyle.Fill;

        _bridgeInCombos.Add(inCombo);
        _bridgeOutCombos.Add(outCombo);
        _bridgeRowLabels.Add(rowLabel);

        // Populate immediately from the current scan so the user doesn't have
        // to click Refresh after every Add.
        var inPorts = _discovery.ListInputPorts().ToList();
        var outPorts = _discovery.ListOutputPorts().ToList();
        Repopulate(inCombo, inPorts);
        Repopulate(outCombo, outPorts);

        RefreshBridgeManagementButtons();
    }

    /// <summary>
    /// Remove the last bank row from the UI and from any cached selection
    /// state. Minimum one row enforced so the bridge always has at least
    /// one in/out pair to drive.
    /// </summary>
    private void RemoveLastBridgeRow()
    {
        if (_bridgeInCombos.Count <= MinBridgeCount)
        {
            return;
        }

        int lastIndex = _bridgeInCombos.Count - 1;
        var inCombo = _bridgeInCombos[lastIndex];
        var outCombo = _bridgeOutCombos[lastIndex];
        var rowLabel = _bridgeRowLabels[lastIndex];

        _portsGrid.Controls.Remove(rowLabel);
        _portsGrid.Controls.Remove(inCombo);
        _portsGrid.Controls.Remove(outCombo);
        _bridgeInCombos.RemoveAt(lastIndex);
        _bridgeOutCombos.RemoveAt(lastIndex);
        _bridgeRowLabels.RemoveAt(lastIndex);

        rowLabel.Dispose();
        inCombo.Dispose();
        outCombo.Dispose();

        RefreshBridgeManagementButtons();
    }

    /// <summary>
    /// Sync the +Add/-Remove button enable-states to the current bridge
    /// count and connection state. Disabled while connected because the
    /// bridge runner wires its port pairs at connect time.
    /// </summary>
    private void RefreshBridgeManagementButtons()
    {
        _addBridgeButton.Enabled = _bridgeInCombos.Count < MaxBridgeCount && _runner == null;
        _removeBridgeButton.Enabled = _bridgeInCombos.Count > MinBridgeCount && _runner == null;
    }

    private static void OpenLogFolder()
    {
        // Create the folder first so the shell always has something to
        // open. Any exception is swallowed/logged because "can't open the
        // folder in Explorer" is not worth a dialog box — the path is still
        // visible in the label.
        try
        {
            Directory.CreateDirectory(LoggingSetup.LogDirectory);
            Process.Start(new ProcessStartInfo
            {
                FileName = LoggingSetup.LogDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to open log folder");
        }
    }

    private static void AddRow(TableLayoutPanel parent, string rowLabel, ComboBox? inCombo = null, ComboBox? outCombo = null, bool header = false)
    {
        if (header)
        {
            parent.Controls.Add(new Label { Text = "", AutoSize = true, Font = BoldFont() });
            parent.Controls.Add(new Label { Text = "Input", AutoSize = true, Font = BoldFont() });
            parent.Controls.Add(new Label { Text = "Output", AutoSize = true, Font = BoldFont() });
            return;
        }

        var label = new Label { Text = rowLabel, AutoSize = true, Margin = new Padding(0, 6, 12, 6) };
        parent.Controls.Add(label);
        parent.Controls.Add(inCombo!);
        parent.Controls.Add(outCombo!);
        inCombo!.Margin = new Padding(0, 3, 6, 3);
        outCombo!.Margin = new Padding(0, 3, 0, 3);
        inCombo.Dock = DockStyle.Fill;
        outCombo.Dock = DockStyle.Fill;
    }

    private static Font BoldFont() => new(SystemFonts.DefaultFont, FontStyle.Bold);

    private static ComboBox MakeCombo()
    {
        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = nameof(MidiPortInfo.Name),
            // Its own binding context binds the port list at once, so a row
            // built before it joins the form is not left on the first port.
            BindingContext = new BindingContext(),
            Width = 280
        };
        return combo;
    }

    private void RefreshPorts()
    {
        var inPorts = _discovery.ListInputPorts().ToList();
        var outPorts = _discovery.ListOutputPorts().ToList();
        Repopulate(_uf1InCombo, inPorts);
        Repopulate(_uf1OutCombo, outPorts);
        // Walk every bank row so all bridge combos see the same scan
        // result.
        foreach (var inCombo in _bridgeInCombos)
        {
            Repopulate(inCombo, inPorts);
        }
        foreach (var outCombo in _bridgeOutCombos)
        {
            Repopulate(outCombo, outPorts);
        }
    }

    private static void Repopulate(ComboBox combo, IReadOnlyList<MidiPortInfo> ports)
    {
        var previousName = (combo.SelectedItem as MidiPortInfo)?.Name;
        combo.BeginUpdate();
        combo.DataSource = null;
        combo.Items.Clear();
        combo.DataSource = ports.ToList();
        combo.SelectedIndex = -1;
        if (previousName != null)
        {
            for (int i = 0; i < ports.Count; i++)
            {
                if (string.Equals(ports[i].Name, previousName, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    break;
                }
            }
        }
        combo.EndUpdate();
    }

    private void Connect()
    {
        if (_runner != null)
        {
            return;
        }

        var uf1In = (MidiPortInfo?)_uf1InCombo.SelectedItem;
        var uf1Out = (MidiPortInfo?)_uf1OutCombo.SelectedItem;
        var bridgeInPorts = _bridgeInCombos.Select(c => (MidiPortInfo?)c.SelectedItem).ToArray();
        var bridgeOutPorts = _bridgeOutCombos.Select(c => (MidiPortInfo?)c.SelectedItem).ToArray();

        if (uf1In == null || uf1Out == null || bridgeInPorts.Any(p => p == null) || bridgeOutPorts.Any(p => p == null))
        {
            SetStatus("Pick a port for every row before connecting.", error: true);
            return;
        }

        var bridgeInClients = new List<IMidiInputPort>();
        var bridgeOutClients = new List<IMidiOutputPort>();
        NAudioMidiInputPort? uf1InPort = null;
        NAudioMidiOutputPort? uf1OutPort = null;
        try
        {
            uf1InPort = new NAudioMidiInputPort(uf1In.DeviceId);
            uf1OutPort = new NAudioMidiOutputPort(uf1Out.DeviceId);
            int bridgeCount = _bridgeInCombos.Count;
            for (int i = 0; i < bridgeCount; i++)
            {
                bridgeInClients.Add(new NAudioMidiInputPort(bridgeInPorts[i]!.DeviceId));
                bridgeOutClients.Add(new NAudioMidiOutputPort(bridgeOutPorts[i]!.DeviceId));
            }

            var router = new Router(bridgeCount)
            {
                AutoTogglePassthroughOnPlugInMode = _autoToggleCheckbox.Checked
            };
            _runner = new BridgeRunner(router, uf1InPort, uf1OutPort, bridgeInClients, bridgeOutClients);
            _runner.Start();
            Log.Information("Connected: UF1 in/out = {Uf1In}/{Uf1Out}; bridges = {BridgesIn} / {BridgesOut}",
                uf1In.Name, uf1Out.Name, string.Join(", ", bridgeInPorts.Select(p => p!.Name)), string.Join(", ", bridgeOutPorts.Select(p => p!.Name)));

            SettingsStore.Save(new PortSelectionSettings
            {
                Uf1In = new PortSelection(uf1In.Name, uf1In.DeviceId),
                Uf1Out = new PortSelection(uf1Out.Name, uf1Out.DeviceId),
                BridgeIn = bridgeInPorts.Select(p => new PortSelection(p!.Name, p.DeviceId)).ToList(),
                BridgeOut = bridgeOutPorts.Select(p => new PortSelection(p!.Name, p.DeviceId)).ToList(),
                AutoTogglePassthroughOnPlugInMode = _autoToggleCheckbox.Checked,
                LoggingEnabled = _loggingCheckbox.Checked,
                StartWithWindows = _startWithWindowsCheckbox.Checked,
                SelectedDaw = _dawCombo.SelectedItem?.ToString() ?? "Studio One 7",
                SelectedController = _controllerCombo.SelectedItem?.ToString() ?? "SSL UF1",
                HotkeyBridgeOn = _hotkeyOn,
                HotkeyBridgePaused = _hotkeyPaused,
                HotkeyBridgeToggle = _hotkeyToggle
            });

            SetConnectedUi(true);
            SetStatus("Connected.", error: false);
        }
        catch (Exception ex)
        {
            try { _runner?.Dispose(); } catch { }
            try { uf1InPort?.Dispose(); } catch { }
            try { uf1OutPort?.Dispose(); } catch { }
            foreach (var p in bridgeInClients)
            {
                try { p.Dispose(); } catch { }
            }
            foreach (var p in bridgeOutClients)
            {
                try { p.Dispose(); } catch { }
            }
            _runner = null;
            SetConnectedUi(false);
            SetStatus($"Connect failed: {ex.Message}", error: true);
            Log.Error(ex, "Connect failed");
        }
    }

    private void Disconnect()
    {
        if (_runner == null)
        {
            return;
        }

        try
        {
            _runner.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Disconnect raised during runner dispose");
        }
        _runner = null;

        SetConnectedUi(false);
        SetStatus("Disconnected.", error: false);
        Log.Information("Disconnected");
    }

    private void SetConnectedUi(bool connected)
    {
        _connectButton.Enabled = !connected;
        _disconnectButton.Enabled = connected;
        _refreshButton.Enabled = !connected;
        // Track-Follow toggle is only meaningful while there's actually a
        // bridge to flip modes on, so it tracks the connection state.
        _toggleBridgeButton.Enabled = connected;
        _trayToggleItem.Enabled = connected;
        _uf1InCombo.Enabled = !connected;
        _uf1OutCombo.Enabled = !connected;
        _dawCombo.Enabled = !connected;
        _controllerCombo.Enabled = !connected;
        foreach (var c in _bridgeInCombos)
        {
            c.Enabled = !connected;
        }
        foreach (var c in _bridgeOutCombos)
        {
            c.Enabled = !connected;
        }
        RefreshBridgeManagementButtons();
        RefreshBridgeModeUi();
    }

    private void SetStatus(string text, bool error)
    {
        _statusLabel.Text = text;
        _statusLabel.ForeColor = error ? Color.Firebrick : SystemColors.ControlText;
    }

    /// <summary>
    /// Flip the bridge between Track-Follow (remote-bound to DAW; user
    /// can't mix through the UF1) and Mix mode (CHelper bypasses the
    /// remote and forwards UF1 traffic directly to the DAW so faders
    /// respond). Toggled by the Track-Follow button, the tray icon and
    /// the toggle hotkey.
    /// </summary>
    private void ToggleBridge()
    {
        if (_runner == null)
        {
            return;
        }

        if (_runner.PassthroughMode)
        {
            _runner.DisablePassthroughMode();
        }
        else
        {
            _runner.EnablePassthroughMode();
        }
        RefreshBridgeModeUi();
    }

    /// <summary>
    /// Sync the Track-Follow toggle's text and the status-bar tag to
    /// the runner's current <see cref="BridgeRunner.PassthroughMode"/>
    /// state. Reads from the runner directly (not a cached form field)
    /// because the runner can switch state autonomously via the
    /// auto-toggle path in Router, and the UI needs to follow.
    /// </summary>
    private void RefreshBridgeModeUi()
    {
        bool connected = _runner != null;
        bool thruMode = connected && _runner!.PassthroughMode;

        if (!connected)
        {
            _toggleBridgeButton.Text = "Track-Follow: ON  (click to turn off)";
            _bridgeModeLabel.Text = "";
            _trayToggleItem.Text = "Track-Follow: ON  (click to turn off)";
            _trayIcon.Text = $"ControllerHelper {AppVersion} — Disconnected";
            return;
        }

        if (thruMode)
        {
            _toggleBridgeButton.Text = "Track-Follow: OFF  (click to turn on)";
            _bridgeModeLabel.Text = "Track-Follow: OFF";
            _bridgeModeLabel.ForeColor = Color.DarkOrange;
            _trayToggleItem.Text = "Track-Follow: OFF  (click to turn on)";
            _trayIcon.Text = $"ControllerHelper {AppVersion} — Track-Follow OFF";
        }
        else
        {
            _toggleBridgeButton.Text = "Track-Follow: ON  (click to turn off)";
            _bridgeModeLabel.Text = "Track-Follow: ON";
            _bridgeModeLabel.ForeColor = Color.DarkGreen;
            _trayToggleItem.Text = "Track-Follow: ON  (click to turn off)";
            _trayIcon.Text = $"ControllerHelper {AppVersion} — Track-Follow ON";
        }
    }

    // -----------------------------------------------------------------
    // Global hotkeys
    // -----------------------------------------------------------------
    private void InitializeHotkeys()
    {
        _hotkeyManager = new HotkeyManager(Handle);
        RegisterAllHotkeys();
    }

    private void RegisterAllHotkeys()
    {
        if (_hotkeyManager == null) return;
        _hotkeyManager.Register(1, _hotkeyOn, OnBridgeOnHotkey);
        _hotkeyManager.Register(2, _hotkeyPaused, OnBridgePausedHotkey);
        _hotkeyManager.Register(3, _hotkeyToggle, OnBridgeToggleHotkey);
    }

    private void OnBridgeOnHotkey()
    {
        if (_runner == null) return;
        if (_runner.PassthroughMode) _runner.DisablePassthroughMode();
        RefreshBridgeModeUi();
    }

    private void OnBridgePausedHotkey()
    {
        if (_runner == null) return;
        if (!_runner.PassthroughMode) _runner.EnablePassthroughMode();
        RefreshBridgeModeUi();
    }

    private void OnBridgeToggleHotkey()
    {
        ToggleBridge();
    }

    private void OpenHotkeysDialog()
    {
        using var dlg = new HotkeySettingsDialog(_hotkeyOn, _hotkeyPaused, _hotkeyToggle);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _hotkeyOn = dlg.BridgeOn;
        _hotkeyPaused = dlg.BridgePaused;
        _hotkeyToggle = dlg.BridgeToggle;
        RegisterAllHotkeys();
        SaveHotkeysOnly();
    }

    /// <summary>
    /// Persist just the hotkey fields without disturbing other settings.
    /// Used right after the dialog returns so a quick window-close doesn't
    /// lose the user's hotkey choices.
    /// </summary>
    private void SaveHotkeysOnly()
    {
        var existing = SettingsStore.TryLoad() ?? new PortSelectionSettings();
        existing.HotkeyBridgeOn = _hotkeyOn;
        existing.HotkeyBridgePaused = _hotkeyPaused;
        existing.HotkeyBridgeToggle = _hotkeyToggle;
        SettingsStore.Save(existing);
    }

    protected override void WndProc(ref Message m)
    {
        const int WM_HOTKEY = 0x0312;
        if (m.Msg == WM_HOTKEY)
        {
            int id = m.WParam.ToInt32();
            if (_hotkeyManager?.OnHotKeyMessage(id) == true)
            {
                return;
            }
        }
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
            try { _trayIcon?.Dispose(); } catch { /* shutdown path */ }
            try { _hotkeyManager?.Dispose(); } catch { /* shutdown path */ }
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(800, 450);
        this.Text = "MainForm";
    }

    #endregion
}
