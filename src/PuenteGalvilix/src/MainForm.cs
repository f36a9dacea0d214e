/*
 * Main window of a tray-resident tunnel client. It builds a fixed, console-styled layout, checks
 * the access code against the license server through LicenseClient, writes the returned plan and
 * tunnel settings into the shared AppConfig, saves them with ConfigStore, and then starts or
 * restarts the FrpcRunner. Runner state reaches the screen two ways: SnapshotChanged events queued
 * onto the UI thread, and a one-second timer that polls the current snapshot, and both end in
 * RefreshUi. A five-minute timer re-authorizes the session token and disconnects when the server
 * rejects it. A user close only hides the window to the tray, and the tray's exit item is what
 * really closes it.
 */
namespace PuenteGalvilix;

/// <summary>
/// Fixed-size window whose controls are created in code by BuildUi rather than by a designer.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly AppConfig _cfg;
    private readonly AppLog _log;
    private readonly FrpcRunner  _runner;

    // Panels / labels del layout tipo consola
    private Label _lblPlan = null!, _lblTunnels = null!, _lblServer = null!, _lblUrl = null!;
    private Dial _dial = null!;
    private Label _lblStatusBig = null!, _lblStatusSub = null!, _lblVence = null!;
    private TextBox _txtCode = null!;
    private Button _btnConnect = null!, _btnTrial = null!;
    private CheckBox _chkAutoStart = null!;
    private NotifyIcon _tray = null!;
    /// <summary>
    /// Set only by the tray's exit item; while false, a user-initiated close is turned into hiding
    /// to the tray.
    /// </summary>
    private bool _reallyClose;
    /// <summary>
    /// True while LoadConfigToUi writes saved state into controls, so ToggleAutoStart ignores the
    /// change events this causes.
    /// </summary>
    private bool _loading;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Session renewal interval of five minutes (300,000 ms); its Tick handler is attached in the
    /// Shown handler, not here.
    /// </summary>
    private readonly System.Windows.Forms.Timer _renew  = new() { Interval = 5 * 60 * 1000 };

    public MainForm(AppConfig cfg, AppLog log)
    {
        _cfg = cfg; _log = log;
        // The runner gets the same AppConfig instance that this form edits, so values written here
        // are visible to it on the next Start or Restart.
        _runner = new FrpcRunner(cfg, log);
        _runner.SnapshotChanged += s =>
        {
            // BeginInvoke queues RefreshUi onto the UI thread, so the handler works no matter
            // which thread raises the event.
            try { BeginInvoke(() => RefreshUi(s)); } catch { /* form en cierre */ }
        };
        // BuildUi must come before LoadConfigToUi, because the latter writes into the controls the
        // former creates.
        BuildUi();
        LoadConfigToUi();

        // Polling fallback: the status is redrawn every second even when no SnapshotChanged event
        // arrives.
        _timer.Tick += (_, _) => RefreshUi(_runner.Snapshot);
        _timer.Start();

        // Shown fires once for this form, so the renewal Tick handler is attached only once. The
        // await makes renewal start only after the automatic connect attempt has finished.
        Shown += async (_, _) =>
        {
            _log.Info("GALVILIX (consola) abierto.");
            // Conexión automática al iniciar si hay código guardado
            if (!string.IsNullOrWhiteSpace(_cfg.Code))
                await ConnectAsync(auto: true);
            // Renovación periódica de la sesión
            _renew.Tick += async (_, _) => await RenewAsync();
            _renew.Start();
        };
        // Minimizing is treated the same as closing: the window goes to the tray.
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) HideToTray(); };
        FormClosing += (_, e) =>
        {
            // Only UserClosing is cancelled. Other reasons, such as the ApplicationExitCall raised
            // by the tray's exit item or a Windows shutdown, let the form close.
            if (!_reallyClose && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; HideToTray(); return; }
            // Stops both timers so no tick runs against a closing form, then hides the tray icon
            // so it does not stay in the notification area.
            _timer.Stop(); _renew.Stop();
            try { _tray.Visible = false; } catch { }
        };
    }

    private void HideToTray()
    {
        Hide();
        ShowInTaskbar = false;
        // Shows a 1200 ms balloon telling the user the bridge keeps running. A failure to show it
        // is ignored.
        try { _tray.ShowBalloonTip(1200, "GALVILIX", "Sigue conectado en segundo plano.", ToolTipIcon.Info); } catch { }
    }

    private void RestoreFromTray()
    {
        // Restores taskbar presence and a minimized state before Show, so the window comes back at
        // normal size and in front.
        ShowInTaskbar = true;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show(); Activate(); BringToFront();
    }

    // Fondo cuadriculado como papel de dibujo
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Clears to the background color, then draws a grid with a 34 px step. For example, a
        // width of 900 gives vertical lines at x = 0, 34, …, 884, which is 27 lines.
        var g = e.Graphics;
        g.Clear(Theme.Background);
        try
        {
            using var pen = new Pen(Theme.Line, 1f);
            for (int x = 0; x < Width; x += 34) g.DrawLine(pen, x, 0, x, Height);
            for (int y = 0; y < Height; y += 34) g.DrawLine(pen, 0, y, Width, y);
        }
        catch { }
    }

    // ---------------------------------------------------------------- UI

    private void BuildUi()
    {
        // With scaling off, all the hard-coded pixel positions below stay exact whatever the
        // system DPI. The fixed border and disabled maximize keep the window at this size.
        AutoScaleMode = AutoScaleMode.None;
        Text = "GALVILIX";
        ClientSize = new Size(900, 608);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Mono;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        // Double buffering avoids flicker when the grid background is repainted.
        DoubleBuffered = true;

        // ===== Cabecera
        Controls.Add(new Label
        {
            Text = "LUX", Font = Theme.Word, ForeColor = Theme.Text,
            Location = new Point(24, 16), AutoSize = true
        });
        Controls.Add(new Label
        {
            Text = "IOT", Font = Theme.Word, ForeColor = Theme.Green,
            Location = new Point(96, 16), AutoSize = true
        });
        // Versión + build a la derecha del título (clic = información de la aplicación)
        var verInfo = new Label
        {
            Text = $"motor frpc · build v{Updater.CurrentVersion}\ntúneles gestionados",
            Font = Theme.MonoSmall, ForeColor = Theme.Sub,
            AutoSize = false, Size = new Size(260, 40),
            TextAlign = ContentAlignment.TopRight,
            Location = new Point(616, 22), Cursor = Cursors.Hand
        };
        // Clicking the version text opens the About box.
        verInfo.Click += (_, _) => ShowAbout();
        Controls.Add(verInfo);

        // ===== Tres readouts a la izquierda (PLAN / TÚNELES / SERVIDOR)
        _lblPlan    = Readout(24,  84, 200, 100, "PLAN");
        _lblTunnels = Readout(24, 196, 200, 100, "TÚNELES");
        _lblServer  = Readout(24, 308, 200, 100, "SERVIDOR");

        // ===== URL pública + COPIAR
        var urlPanel = ConsolePanel(238, 84, 638, 92);
        urlPanel.Controls.Add(Caption("URL PÚBLICA", 18, 12, Theme.Green));
        // AutoEllipsis truncates long URLs with "…" inside the fixed 500 px width.
        _lblUrl = new Label
        {
            Text = "—", Font = Theme.MonoBold, ForeColor = Theme.Text,
            Location = new Point(18, 40), AutoSize = false,
            Size = new Size(500, 26), AutoEllipsis = true
        };
        urlPanel.Controls.Add(_lblUrl);
        var copyUrl = ConsoleButton("COPIAR", 548, 36, 72, 30);
        // Copies the saved URL, not the label, so the "—" placeholder is never copied.
        copyUrl.Click += (_, _) => Copy(_cfg.PublicUrl, "URL copiada.");
        urlPanel.Controls.Add(copyUrl);

        // ===== Estado grande + dial + vencimiento
        var statusPanel = ConsolePanel(238, 188, 638, 120);
        _dial = new Dial { Location = new Point(22, 22) };
        statusPanel.Controls.Add(_dial);
        _lblStatusBig = new Label
        {
            Text = "SIN CONEXIÓN", Font = Theme.StatusBig, ForeColor = Theme.Text,
            Location = new Point(120, 18), AutoSize = true
        };
        statusPanel.Controls.Add(_lblStatusBig);
        _lblStatusSub = new Label
        {
            Text = "Estado del túnel", Font = Theme.Mono, ForeColor = Theme.Sub,
            Location = new Point(122, 56), AutoSize = true
        };
        statusPanel.Controls.Add(_lblStatusSub);
        _lblVence = new Label
        {
            Text = "Vence —", Font = Theme.Mono, ForeColor = Theme.Amber,
            Location = new Point(122, 84), AutoSize = true
        };
        statusPanel.Controls.Add(_lblVence);

        // ===== Campo de código + COPIAR
        var codePanel = ConsolePanel(238, 320, 638, 92);
        codePanel.Controls.Add(Caption("CÓDIGO PERMANENTE", 18, 12, Theme.Amber));
        // Input is forced to upper case. The 16-character limit fits a formatted code such as
        // "LUXI-1A57-30DA" (14 characters).
        _txtCode = new TextBox
        {
            Location = new Point(18, 38), Width = 500, Height = 30,
            Font = Theme.MonoCode, BackColor = Theme.Panel, ForeColor = Theme.Text,
            BorderStyle = BorderStyle.None, CharacterCasing = CharacterCasing.Upper,
            MaxLength = 16
        };
        codePanel.Controls.Add(_txtCode);
        var copyCode = ConsoleButton("COPIAR", 548, 36, 72, 30);
        copyCode.Click += (_, _) => Copy(_txtCode.Text, "Código copiado.");
        codePanel.Controls.Add(copyCode);

        // ===== Botones principales
        _btnConnect = ConsoleButton("CONECTAR", 238, 424, 310, 52, Theme.Green);
        _btnConnect.Font = Theme.MonoBold;
        // One button toggles between the two actions: if the runner is already running it
        // disconnects, otherwise it does a manual (non-automatic) connect.
        _btnConnect.Click += async (_, _) =>
        {
            if (_runner.IsRunning) Disconnect(); else await ConnectAsync(auto: false);
        };
        Controls.Add(_btnConnect);

        _btnTrial = ConsoleButton("PROBAR 7 DÍAS", 566, 424, 310, 52, Theme.LineBright);
        _btnTrial.Font = Theme.MonoBold;
        _btnTrial.Click += async (_, _) => await StartTrialAsync();
        Controls.Add(_btnTrial);

        // ===== Botones de herramientas (fila de 4 iguales)
        int gap = 12, bw = 150, by = 488, bh = 46;
        var btnDiag = ConsoleButton("DIAGNOSTICAR", 238 + 0 * (bw + gap), by, bw, bh, Theme.LineBright);
        btnDiag.Click += async (_, _) => await DiagnoseAsync();
        Controls.Add(btnDiag);

        var btnLogs = ConsoleButton("VER LOGS", 238 + 1 * (bw + gap), by, bw, bh, Theme.LineBright);
        btnLogs.Click += (_, _) => ShowLogs();
        Controls.Add(btnLogs);

        var btnUpd = ConsoleButton("ACTUALIZACIÓN", 238 + 2 * (bw + gap), by, bw, bh, Theme.LineBright);
        btnUpd.Click += async (_, _) => await CheckUpdateAsync(silent: false);
        Controls.Add(btnUpd);

        var btnLic = ConsoleButton("LICENCIA", 238 + 3 * (bw + gap), by, bw, bh, Theme.LineBright);
        btnLic.Click += async (_, _) => await PromptLicenseAsync();
        Controls.Add(btnLic);
        foreach (var b in new[] { btnDiag, btnLogs, btnUpd, btnLic })
            b.Font = Theme.MonoSmall;

        // ===== Opciones + pie
        var optPanel = ConsolePanel(24, 536, 852, 48, brackets: false);
        _chkAutoStart = new CheckBox
        {
            Text = "Iniciar con Windows (24/7, sin sesión)",
            Location = new Point(16, 14), AutoSize = true, ForeColor = Theme.Sub, FlatStyle = FlatStyle.Flat,
            Font = Theme.MonoSmall
        };
        // CheckedChanged also fires when the code sets Checked, which is why ToggleAutoStart
        // checks _loading.
        _chkAutoStart.CheckedChanged += (_, _) => ToggleAutoStart();
        optPanel.Controls.Add(_chkAutoStart);
        var ver = new Label
        {
            Text = "GALVILIX · frpc 0.71.0",
            Font = Theme.MonoSmall, ForeColor = Theme.Sub, AutoSize = true
        };
        // Aligns the label to the right edge: the panel width (852) minus the label's preferred
        // width minus 20 px of margin.
        ver.Location = new Point(852 - ver.PreferredWidth - 20, 16);
        optPanel.Controls.Add(ver);

        // ===== Bandeja
        _tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "GALVILIX", Visible = true };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir GALVILIX", null, (_, _) => RestoreFromTray());
        menu.Items.Add(new ToolStripSeparator());
        // _reallyClose is set before Close so the FormClosing handler does not cancel.
        // Application.Exit then ends the message loop.
        menu.Items.Add("Salir", null, (_, _) => { _reallyClose = true; Close(); System.Windows.Forms.Application.Exit(); });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => RestoreFromTray();
        // Only a left click restores the window. A right click is left to the context menu.
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) RestoreFromTray(); };
    }

    // ---------------------------------------------------------------- piezas de consola

    private static Label Caption(string text, int x, int y, Color color) => new()
    {
        Text = text, Font = Theme.MonoSmall, ForeColor = color,
        Location = new Point(x, y), AutoSize = true
    };

    /// <summary>
    /// Creates a panel, adds it straight to the form's Controls, and returns it, so callers only
    /// add children. The painted border and brackets use the w and h given here, so they assume the
    /// panel is never resized.
    /// </summary>
    private Panel ConsolePanel(int x, int y, int w, int h, bool brackets = true)
    {
        var p = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = Theme.Panel };
        Controls.Add(p);
        p.Paint += (s, e) =>
        {
            var g = e.Graphics;
            using var pen = new Pen(Theme.LineBright, 1f);
            // The rectangle is drawn to w - 1 and h - 1 because a rectangle of full width would
            // fall one pixel outside the panel.
            g.DrawRectangle(pen, 0, 0, w - 1, h - 1);
            if (brackets)
            {
                using var gp = new Pen(Theme.Green, 2f);
                // Length in pixels of each leg of the green corner brackets. Each corner gets one
                // horizontal and one vertical line.
                int k = 14;
                g.DrawLine(gp, 0, 0, k, 0); g.DrawLine(gp, 0, 0, 0, k);                      // ┌
                g.DrawLine(gp, w - 1, 0, w - 1 - k, 0); g.DrawLine(gp, w - 1, 0, w - 1, k);  // ┐
                g.DrawLine(gp, 0, h - 1, k, h - 1); g.DrawLine(gp, 0, h - 1, 0, h - 1 - k);  // └
                g.DrawLine(gp, w - 1, h - 1, w - 1 - k, h - 1); g.DrawLine(gp, w - 1, h - 1, w - 1, h - 1 - k); // ┘
            }
        };
        return p;
    }

    /// <summary>
    /// Builds a captioned panel and returns only its value label, which callers later set as text.
    /// The label is w - 32 wide, leaving 16 px of padding on each side.
    /// </summary>
    private Label Readout(int x, int y, int w, int h, string caption)
    {
        var p = ConsolePanel(x, y, w, h);
        p.Controls.Add(Caption(caption, 16, 14, Theme.Sub));
        var lbl = new Label
        {
            Text = "—", Font = Theme.MonoBold, ForeColor = Theme.Text,
            Location = new Point(16, 38), AutoSize = false,
            Size = new Size(w - 32, 44), AutoEllipsis = true
        };
        p.Controls.Add(lbl);
        return lbl;
    }

    /// <summary>
    /// A null accent falls back to the normal text color for the text and the bright line color for
    /// the border.
    /// </summary>
    private Button ConsoleButton(string text, int x, int y, int w, int h, Color? accent = null)
    {
        var b = new Button
        {
            Text = text, Location = new Point(x, y), Size = new Size(w, h),
            FlatStyle = FlatStyle.Flat, BackColor = Theme.Panel,
            ForeColor = accent ?? Theme.Text, Font = Theme.MonoBold, Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderColor = accent ?? Theme.LineBright;
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(20, 26, 30);
        return b;
    }

    private void Copy(string text, string okMsg)
    {
        // A null text becomes "". Clipboard.SetText throws on an empty string or when the
        // clipboard is busy, and the catch swallows both cases, so nothing is copied.
        try { Clipboard.SetText(text ?? ""); } catch { return; }
    }

    /// <summary>Información de versión de la aplicación.</summary>
    private void ShowAbout()
    {
        MessageBox.Show(
            this,
            $"GALVILIX\nPuente GALVILIX\n\nVersión: {Updater.CurrentVersion}\n" +
            $"Motor: frpc 0.71.0\n\nhttps://tunnel-bridge.example",
            "Acerca de GALVILIX", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void LoadConfigToUi()
    {
        // Setting the checkbox below would otherwise call ToggleAutoStart and enable or disable
        // auto-start again. The finally clears the flag even if loading fails.
        _loading = true;
        try
        {
            _txtCode.Text = FormatCode(_cfg.Code);
            // The checkbox reflects the actual auto-start registration, not a value from the
            // config.
            _chkAutoStart.Checked = AutoStart.IsEnabled();
        }
        finally { _loading = false; }
        RefreshInfo();
    }

    /// <summary>Los "tres números" y los readouts, a partir de la config guardada.</summary>
    private void RefreshInfo()
    {
        // Empty config fields are shown as "—".
        _lblPlan.Text    = string.IsNullOrWhiteSpace(_cfg.Plan) ? "—" : _cfg.Plan.ToUpperInvariant();
        // The tunnel limit takes priority over the total. For example, limit 3 with 1 active gives
        // "1 / 3 activos"; with limit 0 and total 2 it gives "1 / 2 activos"; when both are 0 it
        // shows "—".
        _lblTunnels.Text = _cfg.TunnelLimit > 0 ? $"{_cfg.ActiveTunnels} / {_cfg.TunnelLimit} activos" :
                           _cfg.TotalTunnels > 0 ? $"{_cfg.ActiveTunnels} / {_cfg.TotalTunnels} activos" : "—";
        _lblServer.Text  = string.IsNullOrWhiteSpace(_cfg.ServerIp) ? "—" : _cfg.ServerIp;
        _lblUrl.Text     = string.IsNullOrWhiteSpace(_cfg.PublicUrl) ? "—" : _cfg.PublicUrl;

        // int.MinValue is the "no usable expiry date" value. Negative days mean the plan has
        // already expired.
        int days = DaysLeft();
        if (days == int.MinValue) _lblVence.Text = "Vence —";
        else if (days < 0)        _lblVence.Text = "Vencido " + _cfg.PlanExpiry;
        else                      _lblVence.Text = $"Vence {_cfg.PlanExpiry}  ·  {days} días";
        _dial.Percent = DialPercent(days);
    }

    /// <summary>Dial: proporción de la suscripción restante (sobre ~30d). Sin vencimiento → lleno si el puente corre.</summary>
    private int DialPercent(int days)
    {
        // With no expiry date, the dial shows only whether the runner is running: 100 or 0.
        if (days == int.MinValue) return _runner.IsRunning ? 100 : 0;
        if (days < 0) return 0;
        // Scales against 30 days. For example, 15 days gives 50, 45 days gives 150 and is clamped
        // to 100, and 0 days gives 0.
        return Math.Clamp((int)Math.Round(days / 30.0 * 100), 0, 100);
    }

    private int DaysLeft()
    {
        // The expiry string must be exactly dd/MM/yyyy. An empty or unparsable value returns the
        // int.MinValue sentinel.
        if (string.IsNullOrWhiteSpace(_cfg.PlanExpiry)) return int.MinValue;
        if (!DateTime.TryParseExact(_cfg.PlanExpiry, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out var d)) return int.MinValue;
        // Both dates are at midnight, so the difference is a whole number of days. Expiring today
        // gives 0, and yesterday gives -1, which is shown as expired.
        return (int)Math.Ceiling((d.Date - DateTime.Today).TotalDays);
    }

    /// <summary>
    /// Upper-cases the input and keeps only letters and digits, so "luxi-1a57 30da" becomes
    /// "LUXI1A5730DA". A null input yields "".
    /// </summary>
    private static string NormalizeCode(string raw)
        => new((raw ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Muestra el código con guiones: "LUXI-1A57-30DA" / "1A57-30DA".</summary>
    private static string FormatCode(string raw)
    {
        // Traces: "LUXI1A5730DA" gives the body "1A5730DA" and the result "LUXI-1A57-30DA";
        // "1A5730DA" gives "1A57-30DA"; "LUXI12" gives "LUXI-12". Codes of 4 or fewer characters
        // are returned unchanged.
        var n = NormalizeCode(raw);
        if (n.Length <= 4) return n;
        // "LUXI" + 8 dígitos → LUXI-AAAA-BBBB · lo demás solo parte por 4
        string body = n.StartsWith("LUXI") ? n.Substring(4) : n;
        // Only the first 8 characters after the prefix are kept, so extra characters are dropped
        // from the display.
        if (body.Length > 8) body = body.Substring(0, 8);
        var parts = new System.Collections.Generic.List<string>();
        for (int i = 0; i < body.Length; i += 4) parts.Add(body.Substring(i, Math.Min(4, body.Length - i)));
        return (n.StartsWith("LUXI") ? "LUXI-" : "") + string.Join("-", parts);
    }

    /// <summary>Abre la sesión con el código: valida, registra el túnel y enciende el puente.</summary>
    private async Task ConnectAsync(bool auto)
    {
        var code = NormalizeCode(_txtCode.Text);
        // Codes shorter than 6 normalized characters are refused. In automatic mode this happens
        // silently, so start-up never shows a dialog.
        if (code.Length < 6)
        {
            if (!auto)
                MessageBox.Show(this, "Ingresá tu código permanente (LUXI-XXXX-XXXX).", "GALVILIX",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The button stays disabled for the whole exchange, and the finally re-enables it on every
        // return path.
        _btnConnect.Enabled = false;
        _lblStatusSub.Text = "Validando código...";
        try
        {
            // Machine id and name are created if missing before the session call, because the
            // server binds the code to this machine.
            _cfg.EnsureMachineId();
            _cfg.EnsureMachineName();
            var session = await LicenseClient.SessionAsync(_cfg.ApiBase, code, _cfg.MachineId, _cfg.MachineName);
            // A null session means the server could not be reached. Saved config and any running
            // bridge are left untouched.
            if (session is null)
            {
                _lblStatusSub.Text = "No se pudo contactar al servidor GALVILIX.";
                if (!auto) MessageBox.Show(this, "No se pudo contactar al servidor GALVILIX.", "GALVILIX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!session.Valid)
            {
                var msg = ReasonText(session.Reason, session.BoundName);
                _lblStatusSub.Text = msg;
                _log.Warn("Código rechazado: " + session.Reason);
                // A rejected code also stops a bridge that is already running, through Disconnect,
                // which revokes its token.
                if (_runner.IsRunning) Disconnect();
                if (!auto)
                    MessageBox.Show(this, msg, "GALVILIX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _cfg.Code = code;
            _cfg.Plan = session.Plan ?? "";
            // Fecha del servidor (expires_at_date); si no vino, hora local de expires_at.
            _cfg.PlanExpiry = !string.IsNullOrWhiteSpace(session.ExpiresAtDate)
                ? DateTime.Parse(session.ExpiresAtDate!).ToString("dd/MM/yyyy")
                : (string.IsNullOrWhiteSpace(session.ExpiresAt) ? "" : DateTime.Parse(session.ExpiresAt!).ToLocalTime().ToString("dd/MM/yyyy"));
            _cfg.TunnelLimit = session.TunnelLimit;
            _cfg.ActiveTunnels = session.ActiveTunnels;
            _cfg.TotalTunnels = session.TotalTunnels;
            _cfg.PublicUrl = session.PublicUrl ?? "";
            _cfg.SessionToken = session.SessionToken ?? "";
            // Server address and port are overwritten only when the server sends them. Otherwise
            // the saved values stay.
            if (!string.IsNullOrWhiteSpace(session.ServerIp)) _cfg.ServerIp = session.ServerIp;
            if (session.ServerPort > 0) _cfg.ServerPort = session.ServerPort;
            _cfg.Tunnels = new System.Collections.Generic.List<TunnelConfig>
            {
                new TunnelConfig
                {
                    Name = string.IsNullOrWhiteSpace(session.ProxyName) ? "galvilix-" + code.ToLowerInvariant() : session.ProxyName!,
                    LocalIp = string.IsNullOrWhiteSpace(session.LocalIp) ? "127.0.0.1" : session.LocalIp!,
                    LocalPort = session.LocalPort > 0 ? session.LocalPort : 3000,
                    Protocol = string.IsNullOrWhiteSpace(session.Protocol) ? "tcp" : session.Protocol!,
                    RemotePort = session.RemotePort > 0 ? session.RemotePort : 18080,
                    Enabled = true,
                },
            };
            // The config is saved before the runner starts, so the next launch can reconnect
            // automatically with this code.
            ConfigStore.Save(_cfg);
            _txtCode.Text = FormatCode(code);
            RefreshInfo();
            _log.Info($"Código aceptado: {_cfg.Plan} · vence {_cfg.PlanExpiry} · túneles {_cfg.ActiveTunnels}/{_cfg.TunnelLimit}.");
            // Si el puente ya corre se reinicia con la nueva configuración; si no, arranca
            if (_runner.IsRunning) _runner.Restart();
            else _runner.Start();
        }
        finally { _btnConnect.Enabled = true; }
    }

    /// <summary>
    /// Stops the runner first, then clears the token and saves before revoking. The cleared token
    /// also makes RenewAsync skip its later ticks.
    /// </summary>
    private void Disconnect()
    {
        _runner.Stop();
        if (!string.IsNullOrWhiteSpace(_cfg.SessionToken))
        {
            var t = _cfg.SessionToken; _cfg.SessionToken = ""; ConfigStore.Save(_cfg);
            // The revoke runs in the background with a local copy of the token. Its result is not
            // awaited.
            _ = LicenseClient.RevokeAsync(_cfg.ApiBase, t);
        }
        _log.Info("Puente detenido.");
    }

    /// <summary>Si la sesión expiró o nos revocaron, corta con el motivo.</summary>
    private async Task RenewAsync()
    {
        // Runs only while the bridge is running with a session token.
        if (!_runner.IsRunning || string.IsNullOrWhiteSpace(_cfg.SessionToken)) return;
        var auth = await LicenseClient.AuthorizeAsync(_cfg.ApiBase, _cfg.SessionToken, _cfg.EnsureMachineId());
        // The pattern matches only a non-null response with Valid false. A null response (server
        // unreachable) keeps the session running.
        if (auth is { Valid: false })
        {
            _log.Warn("Sesión rechazada al renovar: " + auth.Reason);
            _lblStatusSub.Text = ReasonText(auth.Reason, auth.BoundName);
            Disconnect();
        }
    }

    /// <summary>Mensaje amigable en seco según el motivo de rechazo (sin tecnicismos).</summary>
    private static string ReasonText(string? reason, string? boundName = null) => reason switch
    {
        "device_locked"      => string.IsNullOrWhiteSpace(boundName)
            ? "Este código ya está en uso en otro equipo. Solo puede usarse en una PC a la vez."
            : "Este código está vinculado a \"" + boundName + "\". Solo puede usarse en una PC a la vez.",
        "device_required"    => "Actualizá el programa para conectar (protección por equipo).",
        "expired"            => "Suscripción vencida. Renová para volver a conectar.",
        "suspended" or "subscription_suspended" => "Suscripción suspendida. Contactá al administrador.",
        "blocked"            => "Cuenta bloqueada. Contactá al administrador.",
        "tunnel_stopped"     => "Tu túnel fue cortado por el administrador.",
        "tunnel_suspended"   => "Tu túnel está suspendido.",
        "no_tunnel"          => "El código no tiene un túnel asignado.",
        "no_subscription"    => "El código no tiene una suscripción activa.",
        "code_not_found" or "invalid_code" => "Código inválido. Verificá tu código GALVILIX.",
        "session_revoked" or "session_expired" or "session_invalid" => "La sesión expiró. Volvé a conectar.",
        _                    => "No se pudo validar el código.",
    };

    private async Task StartTrialAsync()
    {
        // An already active trial only reports its expiry date, with no server call.
        if (_cfg.TrialStatus == "ACTIVE")
        {
            MessageBox.Show(this, $"Tu prueba gratuita vence el {_cfg.TrialExpiry}.", "GALVILIX",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The machine id is saved before the request, so later runs send the same id.
        _cfg.EnsureMachineId(); ConfigStore.Save(_cfg);
        var r = await LicenseClient.StartTrialAsync(_cfg.ApiBase, _cfg.MachineId, System.Environment.MachineName, Updater.CurrentVersion);
        if (r is null) { MessageBox.Show(this, "No se pudo contactar al servidor GALVILIX.", "GALVILIX", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (r.Ok)
        {
            // If the server sends no status, the trial is recorded as "ACTIVE". RefreshUi then
            // treats the window as having a code even without a permanent one.
            _cfg.TrialId = r.TrialId ?? ""; _cfg.TrialStatus = r.Status ?? "ACTIVE";
            _cfg.TrialExpiry = r.ExpiresAt != null ? DateTime.Parse(r.ExpiresAt).ToString("dd/MM/yyyy") : "";
            ConfigStore.Save(_cfg);
            MessageBox.Show(this, $"¡Prueba gratuita activada!\n\nVence el {_cfg.TrialExpiry}.", "GALVILIX", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            // Maps the two known refusal reasons; anything else gets the generic message.
            string msg = r.Reason switch
            {
                "ip_used" => "Esta conexión (IP) ya usó una prueba gratuita.",
                "machine_used" => "Esta PC ya usó una prueba gratuita.",
                _ => "No se pudo iniciar la prueba gratuita.",
            };
            MessageBox.Show(this, msg, "GALVILIX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task PromptLicenseAsync()
    {
        // Modal dialog with Enter and Esc bound to Activar and Cancelar through AcceptButton and
        // CancelButton.
        using var dlg = new Form
        {
            Text = "Licencia de GALVILIX", Width = 470, Height = 200, StartPosition = FormStartPosition.CenterParent,
            BackColor = Theme.Background, ForeColor = Theme.Text, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, Font = Theme.Mono
        };
        dlg.Controls.Add(new Label { Text = "LicenseKey (opcional)", Location = new Point(20, 20), AutoSize = true, ForeColor = Theme.Sub });
        var txt = new TextBox { Location = new Point(22, 46), Width = 410, Text = _cfg.LicenseKey, BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        dlg.Controls.Add(txt);
        var ok = new Button { Text = "Activar", Location = new Point(242, 96), Width = 90, Height = 32, DialogResult = System.Windows.Forms.DialogResult.OK, BackColor = Theme.Panel, ForeColor = Theme.Green, FlatStyle = FlatStyle.Flat };
        var cancel = new Button { Text = "Cancelar", Location = new Point(342, 96), Width = 90, Height = 32, DialogResult = System.Windows.Forms.DialogResult.Cancel, BackColor = Theme.Panel, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat };
        dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        // The key is trimmed, upper-cased and saved before the empty check, so confirming an empty
        // box clears the saved key.
        _cfg.LicenseKey = txt.Text.Trim().ToUpperInvariant();
        ConfigStore.Save(_cfg);
        if (string.IsNullOrWhiteSpace(_cfg.LicenseKey)) { MessageBox.Show(this, "Licencia vacía.", "GALVILIX"); return; }
        _cfg.EnsureMachineId();
        var r = await LicenseClient.ActivateAsync(_cfg.ApiBase, _cfg.LicenseKey, _cfg.MachineId, System.Environment.MachineName, Updater.CurrentVersion);
        if (r is null) { MessageBox.Show(this, "No se pudo contactar al servidor.", "GALVILIX"); return; }
        if (r.Valid)
        {
            _cfg.LicenseStatus = "ACTIVE";
            _cfg.LicenseExpiry = r.ExpiresAt != null ? DateTime.Parse(r.ExpiresAt).ToString("dd/MM/yyyy") : "";
            ConfigStore.Save(_cfg);
            MessageBox.Show(this, $"Licencia activada. Vence el {_cfg.LicenseExpiry}.", "GALVILIX", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            // A rejected key is still saved, marked with the invalid status, and the server's raw
            // reason is shown.
            _cfg.LicenseStatus = "INVÁLIDA"; ConfigStore.Save(_cfg);
            MessageBox.Show(this, $"Licencia rechazada: {r.Reason}", "GALVILIX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ToggleAutoStart()
    {
        // Ignores change events caused by LoadConfigToUi.
        if (_loading) return;
        if (_chkAutoStart.Checked)
        {
            var (ok, msg) = AutoStart.Enable(System.Windows.Forms.Application.ExecutablePath);
            _log.Info("Autoarranque: " + msg);
            // On failure the box is unchecked. That raises CheckedChanged again and runs the
            // Disable branch.
            if (!ok) { MessageBox.Show(this, msg, "GALVILIX", MessageBoxButtons.OK, MessageBoxIcon.Warning); _chkAutoStart.Checked = false; }
            else MessageBox.Show(this, msg, "GALVILIX", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            var (_, msg) = AutoStart.Disable();
            _log.Info("Autoarranque: " + msg);
        }
    }

    /// <summary>Actualiza colores, dial y readouts leyendo el estado real del frpc.</summary>
    private void RefreshUi(StatusSnapshot s)
    {
        string big; Color c;
        // A saved code or an active trial counts as having credentials. Without either the panel
        // shows no connection, whatever the runner reports.
        bool hasCode = !string.IsNullOrWhiteSpace(_cfg.Code) || _cfg.TrialStatus == "ACTIVE";
        if (!hasCode) { big = "SIN CONEXIÓN"; c = Theme.Sub; }
        else switch (s.Status)
        {
            case BridgeStatus.Connected:    big = "TÚNEL EN LÍNEA"; c = Theme.Green; break;
            case BridgeStatus.Connecting:   big = "RECONECTANDO";   c = Theme.Amber; break;
            default:                        big = "DESCONECTADO";   c = Theme.Red;   break;
        }

        _lblStatusBig.Text = big;
        _lblStatusBig.ForeColor = c;
        _dial.Accent = c;
        // Conectado → el dial se muestra al 100 %.
        if (s.Status == BridgeStatus.Connected && _dial.Percent < 100) _dial.Percent = 100;
        _dial.Invalidate();

        // The sub-label changes only for a red state with an error or for a green state. In other
        // cases it keeps earlier text such as "Validando código...".
        if (!string.IsNullOrWhiteSpace(s.LastError) && c == Theme.Red)
            _lblStatusSub.Text = "⚠ " + s.LastError;
        else if (c == Theme.Green)
            _lblStatusSub.Text = "Conexión estable · sin cortes";

        // The connect button's text and colors follow the runner's IsRunning flag, not the
        // snapshot status.
        _btnConnect.Text      = _runner.IsRunning ? "DESCONECTAR" : "CONECTAR";
        _btnConnect.ForeColor = _runner.IsRunning ? Theme.Red : Theme.Green;
        _btnConnect.FlatAppearance.BorderColor = _runner.IsRunning ? Theme.Red : Theme.Green;

        // Si el motor reporta otra cantidad de túneles activos que la de la config, refrescar la fila
        if (s.Status == BridgeStatus.Connected && s.ActiveProxies != _cfg.ActiveTunnels)
        {
            // The config is updated in memory only. It is not saved here.
            _cfg.ActiveTunnels = s.ActiveProxies;
            RefreshInfo();
        }
    }

    // -------------------------------------------------------- diagnóstico

    private async Task DiagnoseAsync()
    {
        // The result window is shown without blocking before the checks run, so progress lines
        // appear while they are running.
        var resultForm = new Form
        {
            Text = "Diagnóstico de conexión", Width = 660, Height = 440,
            StartPosition = FormStartPosition.CenterParent
        };
        resultForm.BackColor = Theme.Background; resultForm.ForeColor = Theme.Text; resultForm.Font = Theme.Mono;
        var box = new ListBox
        {
            Dock = DockStyle.Fill, BackColor = Theme.Panel, ForeColor = Theme.Text,
            BorderStyle = BorderStyle.None, Font = new Font("Consolas", 10f)
        };
        resultForm.Controls.Add(box);
        resultForm.Show(this);

        // Each progress message is added with a "…" prefix and scrolled into view. Errors from a
        // window closed in the meantime are swallowed.
        var items = await Diagnostics.RunAllAsync(_cfg, _cfg.EffectiveToken(),
            m => { try { box.Items.Add("… " + m); box.TopIndex = box.Items.Count - 1; } catch { } },
            CancellationToken.None);

        // The progress lines are replaced by the final results, one line per check, followed by a
        // summary. An empty result list counts as all OK.
        box.Items.Clear();
        foreach (var it in items)
            box.Items.Add((it.Ok ? "[OK] " : "[X] ") + it.Name + " — " + it.Detail);
        box.Items.Add("");
        box.Items.Add(items.All(r => r.Ok) ? "RESULTADO: todo OK." : "RESULTADO: revisá los [X] de arriba.");
    }

    // ----------------------------------------------------- logs / updates

    private void ShowLogs()
    {
        var dir = ConfigStore.LogsDir;
        // Picks the most recently written "puente-*.log" file. With no folder or no match, the
        // path is "", which fails File.Exists and shows the placeholder.
        string file = Directory.Exists(dir)
            ? (Directory.EnumerateFiles(dir, "puente-*.log")
                  .OrderByDescending(File.GetLastWriteTime).FirstOrDefault() ?? "")
            : "";
        var txt = File.Exists(file)
            ? File.ReadAllText(file)
            : "(sin logs todavía)";
        // The whole file is shown read-only in a window that does not block.
        var f = new Form { Text = "Logs (sin credenciales)", Width = 840, Height = 540, StartPosition = FormStartPosition.CenterParent };
        f.BackColor = Theme.Background;
        f.Controls.Add(new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Dock = DockStyle.Fill, BackColor = Theme.Panel, ForeColor = Theme.Text,
            Font = new Font("Consolas", 9f), Text = txt
        });
        f.Show(this);
    }

    /// <summary>
    /// silent hides only the "could not check" and "already current" messages. The prompt for a
    /// newer version is always shown.
    /// </summary>
    private async Task CheckUpdateAsync(bool silent)
    {
        var info = await LicenseClient.CheckVersionAsync(_cfg.ApiBase);
        if (info is null)
        {
            if (!silent) MessageBox.Show(this, "No se pudo consultar la versión.", "GALVILIX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!Updater.IsNewer(info.Version, Updater.CurrentVersion))
        {
            if (!silent) MessageBox.Show(this, $"Ya tenés la última versión ({Updater.CurrentVersion}).", "GALVILIX", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var ask = $"Nueva versión {info.Version} disponible (actual {Updater.CurrentVersion}).\n\n{info.Notes}\n\n¿Descargar y actualizar ahora? No se toca tu configuración ni tu código.";
        // A mandatory update only gets a prefix on the prompt; answering No still skips it.
        if (info.Mandatory) ask = "ACTUALIZACIÓN OBLIGATORIA.\n\n" + ask;
        if (MessageBox.Show(this, ask, "GALVILIX", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return;
        if (string.IsNullOrWhiteSpace(info.Url)) { MessageBox.Show(this, "La versión no tiene URL de descarga."); return; }

        var prog = new Form { Text = "Actualizando GALVILIX", Width = 460, Height = 150, StartPosition = FormStartPosition.CenterParent, BackColor = Theme.Background, ForeColor = Theme.Text, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ControlBox = false, Font = Theme.Mono };
        var bar = new ProgressBar { Location = new Point(24, 60), Size = new Size(400, 22), Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100 };
        var lbl = new Label { Text = "Descargando " + info.Version + "...", Location = new Point(24, 24), AutoSize = true, ForeColor = Theme.Text };
        prog.Controls.Add(lbl); prog.Controls.Add(bar); prog.Show(this);
        try
        {
            _log.Info("Descargando actualización " + info.Version + "...");
            // Passes the expected SHA-256 along with the URL. Progress values are clamped to 100,
            // and errors from a closed progress form are swallowed.
            var exe = await Updater.DownloadAsync(info.Url!, info.Sha256, p => { try { bar.Value = Math.Min(100, p); } catch { } });
            lbl.Text = "Aplicando y reiniciando...";
            bar.Value = 100;
            _log.Info("Actualización descargada. Reiniciando para aplicar...");
            // Runs only after the download has finished. Any exception from the download or the
            // apply step closes the progress form and is reported.
            Updater.ApplyAndRestart(exe);
        }
        catch (Exception e)
        {
            try { prog.Close(); } catch { }
            _log.Error("Error de actualización: " + e.Message);
            MessageBox.Show(this, "No se pudo actualizar: " + e.Message, "GALVILIX", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
