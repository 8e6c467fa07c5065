/*
 * Starts a bundled child process that runs a local service and watches its standard output for a
 * readiness line. When that line appears, it enables the session button and opens the loopback
 * address in the default browser. The process is created when the window is first shown and is
 * killed when the window closes. Its output and exit events arrive on worker threads, so Post
 * passes them to the UI thread. Two drop-down selectors load their choices from a two-line
 * settings file beside the executable and rewrite that file on every change.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal sealed class ZplayWindow : Form
{
    private const string Address = "http://127.0.0.1:8765";
    private readonly Label status = new();
    private readonly Button open = new();
    private Process? host;
    /// <summary>
    /// These are the values stored in the settings file. Their order must match the display items
    /// passed to AddSelector, because SelectedIndex indexes straight into these arrays.
    /// </summary>
    private static readonly string[] Resolutions = { "auto", "1280x720", "1920x1080", "2560x1440" };
    private static readonly string[] Qualities = { "low", "balanced", "detail" };
    private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "display-settings.txt");

    private ZplayWindow()
    {
        Text = "zplay 0.0.13";
        BackColor = Color.FromArgb(16, 20, 29);
        ForeColor = Color.FromArgb(238, 240, 246);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        ClientSize = new Size(440, 230);

        status.Text = "در حال راه‌اندازی سرویس محلی…";
        status.SetBounds(18, 18, 404, 58);

        open.Text = "باز کردن صفحهٔ جلسه";
        open.Enabled = false;
        open.SetBounds(18, 176, 190, 34);
        open.Click += (_, _) => OpenSession();

        Button exit = new() { Text = "خروج" };
        exit.SetBounds(220, 176, 100, 34);
        exit.Click += (_, _) => Close();

        foreach (Button button in new[] { open, exit })
        {
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Color.FromArgb(38, 51, 72);
            button.ForeColor = ForeColor;
        }

        Controls.AddRange(new Control[] { status, open, exit });
        AddDisplaySettings();
        Shown += (_, _) => StartHost();
    }

    private void AddDisplaySettings()
    {
        var resolution = AddSelector("رزولوشن ارسالی", new[] { "خودکار", "720p", "1080p", "1440p" }, 78);
        var quality = AddSelector("کیفیت تصویر", new[] { "کم‌مصرف", "متعادل", "جزئیات بیشتر" }, 118);
        // The defaults are the first resolution and the second quality. A file with any line count
        // other than two is ignored, so both defaults stay.
        int savedResolution = 0, savedQuality = 1;
        try
        {
            string[] saved = File.ReadAllLines(SettingsPath);
            if (saved.Length == 2)
            {
                // An unknown resolution gives -1, which is clamped to 0: a saved "800x600" falls
                // back to "auto". An unknown quality leaves its default of 1 instead.
                savedResolution = Math.Max(0, Array.IndexOf(Resolutions, saved[0]));
                int qualityIndex = Array.IndexOf(Qualities, saved[1]);
                if (qualityIndex >= 0) savedQuality = qualityIndex;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Selections are set before the handlers are attached below, so loading the file never
        // triggers a save.
        resolution.SelectedIndex = savedResolution;
        quality.SelectedIndex = savedQuality;
        var save = new EventHandler((_, _) =>
        {
            // The write goes to a uniquely named temporary file first, so the settings file is
            // only swapped in once fully written. On failure the temporary file is removed and the
            // status label reports the error.
            string temporary = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllLines(temporary, new[] { Resolutions[resolution.SelectedIndex], Qualities[quality.SelectedIndex] });
                if (File.Exists(SettingsPath)) File.Replace(temporary, SettingsPath, null);
                else File.Move(temporary, SettingsPath);
            }
            catch (IOException) { status.Text = "ذخیرهٔ تنظیمات تصویر انجام نشد."; TryDelete(temporary); }
            catch (UnauthorizedAccessException) { status.Text = "ذخیرهٔ تنظیمات تصویر انجام نشد."; TryDelete(temporary); }
        });
        resolution.SelectedIndexChanged += save;
        quality.SelectedIndexChanged += save;
    }

    /// <summary>
    /// Deletion is best effort: failures are swallowed so a failed save never throws into the UI.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// DropDownList stops typed entries, so SelectedIndex always refers to one of the given items
    /// or is -1.
    /// </summary>
    private ComboBox AddSelector(string caption, string[] items, int top)
    {
        Label label = new() { Text = caption, ForeColor = ForeColor };
        label.SetBounds(18, top + 5, 135, 25);
        ComboBox selector = new() { AccessibleName = caption, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(38, 51, 72), ForeColor = ForeColor };
        selector.Items.AddRange(items);
        selector.SetBounds(160, top, 244, 30);
        Controls.AddRange(new Control[] { label, selector });
        return selector;
    }

    private void OpenSession()
    {
        // Opening a URL starts the default browser. If that fails, the address is shown for manual
        // use.
        try { Process.Start(Address); }
        catch (Win32Exception)
        {
            status.Text = "این نشانی را در مرورگر باز کنید: " + Address;
        }
    }

    private void StartHost()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // UseShellExecute must be false for output redirection. EnableRaisingEvents is needed for
        // Exited to fire.
        host = new Process
        {
            StartInfo = new ProcessStartInfo(Path.Combine(root, "runtime", "python.exe"), "launch.py --no-browser")
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            },
            EnableRaisingEvents = true,
        };
        host.OutputDataReceived += (_, args) =>
        {
            // Null marks the end of the output stream. Only the readiness line acts, and it opens
            // the browser again each time it repeats.
            if (args.Data is null || !args.Data.StartsWith("zplay is running at", StringComparison.Ordinal)) return;
            Post(() =>
            {
                status.Text = "سرویس محلی آماده است. برای دریافت درخواست، صفحهٔ جلسه را باز نگه دارید.";
                open.Enabled = true;
                OpenSession();
            });
        };
        host.Exited += (_, _) => Post(() =>
        {
            status.Text = "سرویس zplay اجرا نشد یا متوقف شد. تنظیمات سرور و درگاه 8765 را بررسی کنید.";
            open.Enabled = false;
        });
        // Reading output can only begin after Start succeeds. A failed start clears host so
        // closing skips the kill.
        try { host.Start(); host.BeginOutputReadLine(); }
        catch (Win32Exception)
        {
            status.Text = "راه‌اندازی zplay انجام نشد. نصب برنامه را تعمیر کنید.";
            host.Dispose();
            host = null;
        }
    }

    /// <summary>
    /// BeginInvoke throws once the window handle is gone, for example when the process exits after
    /// the window closed. The action is then dropped.
    /// </summary>
    private void Post(Action action)
    {
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    protected override void OnFormClosed(FormClosedEventArgs args)
    {
        if (host is not null)
        {
            // HasExited and Kill can throw if the process already ended or cannot be accessed.
            // These errors are swallowed so closing still completes.
            try { if (!host.HasExited) host.Kill(); }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
            host.Dispose();
        }
        base.OnFormClosed(args);
    }

    /// <summary>
    /// Windows Forms requires a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new ZplayWindow());
    }
}
