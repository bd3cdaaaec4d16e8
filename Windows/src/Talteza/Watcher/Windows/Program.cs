/*
 * Runs a single-instance tray program: a named mutex turns away a second launch, and the first one
 * runs the watcher window until it is closed for real. Settings holds the saved server address,
 * the replay key stored encrypted for the current Windows user, and the folder preferences, and
 * builds a Connection only when every required value is present. The window loads those settings
 * and hands the scan engine a decoder process and an upload client. A folder watcher plus a
 * polling timer start scans on a background thread, and the UI thread shows the results. Closing
 * the window only hides it; the tray Exit item is what ends the program.
 */
using System.Text.Json.Serialization;

namespace Talteza.Watcher.Windows;

/// <summary>Owns the single tray application process.</summary>
static class Program
{
    /// <summary>
    /// WinForms needs a single-threaded apartment for dialogs such as the folder browser used
    /// below.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // Must come before any window is created, because WinForms rejects the text-rendering
        // default once a window exists.
        ApplicationConfiguration.Initialize();
        // The Local\ prefix limits the name to the current logon session. The using declaration
        // keeps the mutex held until Main returns, so a second launch in that session sees
        // createdNew false for as long as this one runs.
        using var mutex = new Mutex(true, @"Local\TaltezaReplayWatcher", out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show(
                "Replay Watcher is already in the Windows notification area.",
                "Talteza Replay Watcher",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        using var form = new WatcherForm();
        Application.Run(form);
    }
}

/// <summary>Stores the saved connection and only local watching preferences on this computer.</summary>
sealed class Settings
{
    public string ApiUrl { get; set; } = "";
    public string ProtectedKey { get; set; } = "";
    public string ReplayFolder { get; set; } = DefaultDemos;
    public string PlayerLabel { get; set; } = "";
    /// <summary>
    /// A fresh 32-hex-digit GUID with no hyphens is made for every new Settings object, so the
    /// value stays stable only once a loaded file supplies it.
    /// </summary>
    public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Connection returns null while this is unset.
    /// </summary>
    public DateTimeOffset? WatchSince { get; set; }

    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Talteza Replay Watcher");

    public static string Pathname => Path.Combine(DataDirectory, "settings.json");

    public static string DefaultDemos => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FortniteGame", "Saved", "Demos");

    /// <summary>Secret protected with DPAPI for the current Windows user; the ciphertext only opens for that user.</summary>
    [JsonIgnore]
    public string Secret
    {
        // Only ProtectedKey is written to JSON, and this property decrypts it on each read.
        get
        {
            // A key that was never saved reads as empty, which Connection treats as not
            // configured.
            if (ProtectedKey.Length == 0) return "";
            try
            {
                return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(ProtectedKey), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or FormatException)
            {
                // Another Windows user or machine cannot decrypt it. Ask this user to save the key again.
                return "";
            }
        }
        // Stores Base64 text of the ciphertext, so the settings file never holds the plain key.
        set => ProtectedKey = Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(value), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }

    public Connection? Connection()
    {
        var secret = Secret;
        // A missing address, an unreadable or unsaved key, or a null WatchSince all give null, and
        // callers read null as "not ready to watch or upload".
        return ApiUrl.Length == 0 || secret.Length == 0 || WatchSince == null ? null : new Connection(
            Watcher.Connection.Address(ApiUrl),
            secret,
            ReplayFolder,
            PlayerLabel,
            DeviceId,
            WatchSince.Value);
    }
}

/// <summary>Small Windows shell: one action, tiny status, visible chest outcome.</summary>
sealed partial class WatcherForm : Form
{
    private static readonly Color PanelColor = Color.FromArgb(27, 34, 52);
    private static readonly Color TextColor = Color.FromArgb(242, 244, 252);
    private static readonly Color QuietColor = Color.FromArgb(173, 186, 208);
    private static readonly Color GoldColor = Color.FromArgb(255, 208, 99);

    private readonly Settings _settings;
    private readonly ReplayClient _client;
    private readonly ScanEngine _engine;
    /// <summary>
    /// Cancelled when the window closes, which stops any scan still running inside the engine.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Ticks every 2.2 s, but a tick scans only after a folder event or once 14 s have passed. With
    /// no events and a scan started at zero, the first tick at or past 14 s is the seventh, at 15.4
    /// s.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 2200 };
    private readonly Icon _chest;
    private readonly NotifyIcon _tray;

    private readonly TextBox _endpoint = Input();
    private readonly TextBox _secret = Input();
    private readonly TextBox _label = Input();
    private readonly TextBox _folder = Input();
    private readonly Label _status = Small("Save a replay API address and key to start.");
    private readonly Label _latestCount = Large("— chests");
    private readonly Label _teamCount = Small("Latest finished match");
    private readonly Button _save = Action("Save settings");
    private readonly Button _latest = Action("Count latest match", primary: true);
    private readonly Button _backfill = Action("Post saved replays since Nov 1");
    private readonly Button _web = Action("Open replay history");
    private readonly Button _browse = Action("Browse");
    private readonly ToolStripMenuItem _latestMenu = new("Count latest match");
    private readonly ToolStripMenuItem _backfillMenu =
        new("Post saved replays since Nov 1");

    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Set from the file watcher's event threads and read on the UI thread, hence volatile. It
    /// starts true so the first tick scans at once.
    /// </summary>
    private volatile bool _folderChanged = true;
    private DateTime _lastScan;
    /// <summary>
    /// Read and written only on the UI thread. It keeps timer ticks and button clicks from starting
    /// overlapping scans.
    /// </summary>
    private bool _busy;
    private bool _exiting;
    private bool _startInTray;
    /// <summary>
    /// Replay key of the match currently on screen, used in Run to tell a newly found match from a
    /// repeat.
    /// </summary>
    private string? _shownReplay;

    public WatcherForm()
    {
        _settings = JsonFiles.Load<Settings>(Settings.Pathname);
        _client = new ReplayClient();
        var path = Path.Combine(AppContext.BaseDirectory, "Decoder", "Talteza.ReplayDecoder.exe");
        var decoder = new DecoderProcess(path);
        // The engine keeps its own state in replays.json and receives decoding and sending as
        // delegates, so it never touches the decoder process or the HTTP client directly.
        _engine = new ScanEngine(Path.Combine(Settings.DataDirectory, "replays.json"),
            decoder.CountAsync, _client.SendAsync);

        Text = "Talteza Replay Watcher";
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(17, 23, 37);
        ForeColor = TextColor;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(548, 545);
        using var iconStream = typeof(WatcherForm).Assembly.GetManifestResourceStream(
            "Talteza.Chest.ico");
        _chest = new Icon(iconStream!);
        Icon = _chest;

        _endpoint.Text = _settings.ApiUrl;
        _secret.Text = _settings.Secret;
        _secret.UseSystemPasswordChar = true;
        _label.Text = _settings.PlayerLabel;
        _label.MaxLength = 50;
        _label.AccessibleDescription = "Optional · defaults to your Fortnite name";
        _folder.Text = _settings.ReplayFolder;
        _endpoint.AccessibleDescription = "https://your-server.example";
        _secret.AccessibleDescription = "Replay key from your server";
        // With a usable connection the window starts hidden. Turning the taskbar button off first
        // stops a brief flash before the Shown handler hides the window.
        _startInTray = ActiveConnection() != null;
        ShowInTaskbar = !_startInTray;

        BuildForm();
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Watcher", null, (_, _) => OpenForm());
        menu.Items.Add(_latestMenu);
        menu.Items.Add(_backfillMenu);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) =>
        {
            // Lets the FormClosing handler allow this close instead of turning it into a hide.
            _exiting = true;
            Close();
        });
        _tray = new NotifyIcon { Icon = _chest, Text = Text, ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => OpenForm();
        _timer.Tick += async (_, _) =>
        {
            if (!_busy && (_folderChanged || DateTime.UtcNow - _lastScan >= TimeSpan.FromSeconds(14)))
                await Run(ScanMode.Watch);
        };
        Shown += (_, _) =>
        {
            // Application.Run always shows the form, so a tray start hides it here, after it has
            // been shown once.
            if (_startInTray) Hide();
            StartWatch();
            UpdateButtons();
        };
        FormClosing += (_, e) =>
        {
            // Only a close by the user becomes a hide. Other reasons, such as Windows shutting
            // down, close the form for real.
            if (!_exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };
        FormClosed += (_, _) =>
        {
            // The timer stops before the token is cancelled, so no new scan can start once the
            // running one has been told to stop.
            _timer.Stop();
            _lifetime.Cancel();
            _watcher?.Dispose();
            // The icon is hidden before it is disposed so it leaves the notification area at once.
            _tray.Visible = false;
            _tray.Dispose();
            _client.Dispose();
            _chest.Dispose();
        };
        _save.Click += (_, _) => SaveSettings();
        _latest.Click += async (_, _) => await Run(ScanMode.Latest);
        _backfill.Click += async (_, _) => await Run(ScanMode.Backfill);
        _latestMenu.Click += async (_, _) =>
        {
            // The window opens first so the user can see the scan's progress text.
            OpenForm();
            await Run(ScanMode.Latest);
        };
        _backfillMenu.Click += async (_, _) =>
        {
            OpenForm();
            await Run(ScanMode.Backfill);
        };
        _browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog();
            dialog.SelectedPath = _folder.Text;
            dialog.Description = "Choose the Fortnite replay folder";
            if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
        };
        _web.Click += (_, _) =>
        {
            var connection = ActiveConnection();
            if (connection == null) return;
            var link = new Uri(connection.Endpoint, "/?view=replays");
            // Mono's shell execute opens no links on Linux; xdg-open opens them in the default browser.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                System.Diagnostics.Process.Start("xdg-open", link.AbsoluteUri);
                return;
            }
            // .NET leaves UseShellExecute false by default, and without the shell a URL cannot be
            // handed to the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.AbsoluteUri)
            {
                UseShellExecute = true,
            });
        };
    }

    private void BuildForm()
    {
        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            AutoScroll = true,
            Padding = new Padding(18),
        };
        // Field labels sit in a fixed 112 px column, and the inputs take the rest of the width.
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddWide(shell, Large("Talteza Replay Watcher"));
        AddWide(shell, Small("PLAYERONE"));

        var score = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Margin = new Padding(0, 12, 0, 8),
            BackColor = PanelColor,
            Padding = new Padding(13, 8, 13, 8),
        };
        _latestCount.ForeColor = GoldColor;
        score.Controls.Add(_latestCount);
        score.Controls.Add(_teamCount);
        AddWide(shell, score);

        AddField(shell, "Server / API", _endpoint);
        AddField(shell, "Replay key", _secret);
        AddField(shell, "Player label", _label);
        var folderRow = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = Padding.Empty,
        };
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        folderRow.Controls.Add(_folder, 0, 0);
        folderRow.Controls.Add(_browse, 1, 0);
        AddField(shell, "Replay folder", folderRow);

        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            WrapContents = true,
            Margin = new Padding(0, 8, 0, 4),
        };
        // The order here sets how the buttons wrap, with the primary action first.
        actions.Controls.AddRange([_latest, _save, _backfill, _web]);
        AddWide(shell, actions);
        // The width cap makes the auto-sized status label wrap long messages; a height of 0 leaves
        // its height unlimited.
        _status.MaximumSize = new Size(486, 0);
        _status.Margin = new Padding(0, 8, 0, 0);
        AddWide(shell, _status);
        Controls.Add(shell);
        // Pressing Enter in any text box saves the settings.
        AcceptButton = _save;
    }

    private static void AddWide(TableLayoutPanel grid, Control item)
    {
        // The post-increment returns the old count as the new row index: on an empty grid the item
        // lands in row 0 and RowCount becomes 1.
        var row = grid.RowCount++;
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.Controls.Add(item, 0, row);
        grid.SetColumnSpan(item, 2);
    }

    private static void AddField(TableLayoutPanel grid, string name, Control item)
    {
        var row = grid.RowCount++;
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var label = Small(name);
        label.Margin = new Padding(0, 9, 0, 0);
        // Gives screen readers the visible label text as the input's name.
        item.AccessibleName = name;
        grid.Controls.Add(label, 0, row);
        grid.Controls.Add(item, 1, row);
    }

    private static TextBox Input() => new()
    {
        Dock = DockStyle.Top,
        BackColor = PanelColor,
        ForeColor = TextColor,
        BorderStyle = BorderStyle.FixedSingle,
        Margin = new Padding(0, 6, 4, 4),
    };

    private static Label Small(string text) => new()
    {
        AutoSize = true,
        Text = text,
        ForeColor = QuietColor,
        Margin = new Padding(0, 4, 0, 4),
    };

    private static Label Large(string text) => new()
    {
        AutoSize = true,
        Text = text,
        ForeColor = TextColor,
        Font = new Font("Segoe UI", 15F, FontStyle.Bold),
        Margin = Padding.Empty,
    };

    /// <summary>
    /// The primary button gets the gold background with dark text; the others use the panel colour.
    /// </summary>
    private static Button Action(string text, bool primary = false) => new()
    {
        Text = text,
        AutoSize = true,
        MinimumSize = new Size(0, 34),
        FlatStyle = FlatStyle.Flat,
        BackColor = primary ? GoldColor : PanelColor,
        ForeColor = primary ? Color.FromArgb(31, 22, 11) : TextColor,
        Padding = new Padding(8, 1, 8, 1),
        Margin = new Padding(0, 4, 6, 3),
        UseVisualStyleBackColor = false,
    };

    /// <summary>
    /// An ArgumentException while building the connection is treated the same as missing settings,
    /// so callers see null either way.
    /// </summary>
    private Connection? ActiveConnection()
    {
        try
        {
            return _settings.Connection();
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private void OpenForm()
    {
        // Undoes the tray start's hidden taskbar button, and setting Normal restores a minimized
        // window.
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>Watches this PC for finished match files after every start, including silent tray starts.</summary>
    private void StartWatch()
    {
        // Repeat calls replace the old watcher rather than stacking event handlers.
        _watcher?.Dispose();
        _watcher = null;
        var connection = ActiveConnection();
        if (connection == null)
        {
            // Without a connection nothing is polled until a later call finds one.
            _timer.Stop();
            return;
        }
        // A missing folder or a failed watcher setup still leaves the timer running, so scans fall
        // back to the 14 s polling.
        if (Directory.Exists(connection.ReplayFolder))
        {
            try
            {
                _watcher = new FileSystemWatcher(connection.ReplayFolder, "*.replay")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                _watcher.Changed += (_, _) => _folderChanged = true;
                _watcher.Created += (_, _) => _folderChanged = true;
                _watcher.Renamed += (_, _) => _folderChanged = true;
                // A watcher error, such as an overflowed event buffer, can hide changes, so it
                // also forces a rescan.
                _watcher.Error += (_, _) => _folderChanged = true;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // Makes the next tick scan right away, so a start or restart catches replays that finished
        // while the program was closed.
        _folderChanged = true;
        _timer.Start();
        _status.Text = "Watching for finished replays. Closing this window leaves it in the system tray.";
    }

    private void UpdateButtons()
    {
        var ready = ActiveConnection() != null;
        // The scan and web buttons need both an idle state and a usable connection; Save and
        // Browse need only idle.
        _latest.Enabled = _backfill.Enabled = _web.Enabled = !_busy && ready;
        _latestMenu.Enabled = _backfillMenu.Enabled = !_busy && ready;
        _save.Enabled = _browse.Enabled = !_busy;
    }

    private async Task Run(ScanMode mode)
    {
        var connection = ActiveConnection();
        // The connection is taken once here, so a scan in progress keeps the settings it started
        // with.
        if (_busy || connection == null) return;
        _busy = true;
        // The flag is cleared before scanning, so files that change during the scan set it again
        // and trigger another pass.
        _folderChanged = false;
        _lastScan = DateTime.UtcNow;
        UpdateButtons();
        // Watch scans leave the status line alone so periodic background scans do not overwrite
        // it.
        if (mode != ScanMode.Watch)
            _status.Text = mode == ScanMode.Latest
                ? "Finding your latest finished match…"
                : "Scanning saved replays…";
        // Progress is created on the UI thread and captures its context, so reports from the
        // background scan update the label on the UI thread.
        IProgress<string> progress = new Progress<string>(line =>
        {
            if (!IsDisposed) _status.Text = line;
        });
        try
        {
            // Task.Run keeps decoding off the UI thread. After the await, the code resumes on the
            // UI thread, where the window may already have been closed.
            var result = await Task.Run(() => _engine.ScanAsync(
                connection, mode, progress.Report, _lifetime.Token));
            if (IsDisposed) return;
            var latest = result.Latest;
            if (latest != null)
            {
                // Compared before the stored key is replaced, so fresh is true only when the
                // latest replay differs from the one on screen.
                var fresh = _shownReplay != latest.ReplayKey;
                _shownReplay = latest.ReplayKey;
                _latestCount.Text = latest.Opens + " personal chests";
                // With Total 12, three players and Size 4, this shows "12 PC chests · 3 of 4
                // recorded".
                if (result.LatestMatch != null)
                    _teamCount.Text = result.LatestMatch.Total + " PC chests · " +
                        result.LatestMatch.Players.Length + " of " +
                        result.LatestMatch.Size + " recorded" +
                        (result.LatestMatch.Ungrouped ? " · match ID unavailable" : "");
                else if (fresh || mode == ScanMode.Latest)
                    _teamCount.Text = result.Pending > 0
                        ? "Decoded locally · waiting for server"
                        : "Decoded locally";
            }
            // Errors win over every other message, and a pending count of 2 adds " 2 queued.". A
            // watch scan that synced nothing leaves the status unchanged.
            if (result.Error != null)
                _status.Text = result.Error + (result.Pending > 0
                    ? " " + result.Pending + " queued."
                    : "");
            else if (mode == ScanMode.Backfill)
                _status.Text = "Backfill finished · " + result.Synced + " synced · " +
                    result.Skipped + " could not be read.";
            else if (mode == ScanMode.Latest && result.Latest == null)
                _status.Text = "No finished Treasure Hunters replay found in that folder.";
            else if (mode == ScanMode.Latest)
                _status.Text = "Latest finished match counted.";
            else if (result.Synced > 0)
                _status.Text = "Synced " + result.Synced + " finished " +
                    (result.Synced == 1 ? "match." : "matches.");
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            if (!IsDisposed) _status.Text = e.Message;
        }
        finally
        {
            // Reset in finally so a failed scan does not leave every button disabled.
            _busy = false;
            if (!IsDisposed) UpdateButtons();
        }
    }
}
