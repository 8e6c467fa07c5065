/*
 * Tests a Windows Forms window, created by type name from the zplay assembly. They check how it
 * loads and saves two selector choices in a settings file beside the test assembly, and how it
 * reports a local service on port 8765. Helpers find controls by type and position, reset the
 * settings file, and pump window messages while polling. Each service test closes its window in a
 * finally block and puts back any port or file it changed, so the next test starts clean.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the settings file beside the test assembly and the service's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class ZplayWindowTests
{
    private const string Address = "http://127.0.0.1:8765";
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string SettingsPath = Path.Combine(Root, "display-settings.txt");

    private static Form CreateWindow() =>
        (Form)Activator.CreateInstance(Type.GetType("ZplayWindow, zplay", true)!, nonPublic: true)!;

    /// <summary>
    /// Controls are found by their position in the Controls collection: selector 0 is resolution,
    /// selector 1 is quality, button 0 starts the session and button 1 exits.
    /// </summary>
    private static Label Status(Form window) => window.Controls.OfType<Label>().First();
    private static ComboBox[] Selectors(Form window) => window.Controls.OfType<ComboBox>().ToArray();
    private static Button[] Buttons(Form window) => window.Controls.OfType<Button>().ToArray();

    private static void ResetSettings(params string[] lines)
    {
        // The failed-save test leaves a directory at this path, and File.Delete cannot remove a
        // directory.
        if (Directory.Exists(SettingsPath)) Directory.Delete(SettingsPath);
        File.Delete(SettingsPath);
        foreach (string leftover in LeftoverTemporaryFiles()) File.Delete(leftover);
        // With no lines, the file stays absent, so the window starts from its defaults.
        if (lines.Length > 0) File.WriteAllLines(SettingsPath, lines);
    }

    /// <summary>Pumps the window's messages until the condition holds or 20 seconds pass.</summary>
    private static bool Until(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            // DoEvents lets the window's queued messages run on this thread while the test waits.
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    private static bool PortAnswers()
    {
        // A completed connection means something is listening; a refused one throws
        // SocketException.
        try { using (new TcpClient("127.0.0.1", 8765)) return true; }
        catch (SocketException) { return false; }
    }

    private static string[] LeftoverTemporaryFiles() => Directory.GetFiles(Root, "display-settings.txt.*.tmp");

    /// <summary>
    /// Known values select indexes 3 and 2. Unknown values fall back to 0 and 1. Three lines also
    /// give 0 and 1, although "1920x1080" and "low" are items 2 and 0.
    /// </summary>
    [Theory]
    [InlineData(new[] { "2560x1440", "detail" }, 3, 2)]
    [InlineData(new[] { "800x600", "ultra" }, 0, 1)]
    [InlineData(new[] { "1920x1080", "low", "extra" }, 0, 1)]
    public void LoadingSelectsSavedItemsOrDefaults(string[] lines, int resolution, int quality)
    {
        ResetSettings(lines);
        using Form window = CreateWindow();
        ComboBox[] selectors = Selectors(window);
        Assert.Equal(resolution, selectors[0].SelectedIndex);
        Assert.Equal(quality, selectors[1].SelectedIndex);
    }

    [Fact]
    public void ChoosingAnItemRewritesTheSettingsFile()
    {
        ResetSettings();
        using Form window = CreateWindow();
        ComboBox[] selectors = Selectors(window);
        selectors[0].SelectedIndex = 2;
        selectors[1].SelectedIndex = 0;
        // Setting SelectedIndex raises the change handler at once, so the file is rewritten before
        // this read.
        Assert.Equal(new[] { "1920x1080", "low" }, File.ReadAllLines(SettingsPath));
        Assert.Empty(LeftoverTemporaryFiles());
    }

    [Fact]
    public void FailedSaveIsReportedAndLeavesNoTemporaryFile()
    {
        ResetSettings();
        // A directory in place of the file makes the save fail.
        Directory.CreateDirectory(SettingsPath);
        try
        {
            using Form window = CreateWindow();
            Selectors(window)[0].SelectedIndex = 1;
            Assert.Equal("ذخیرهٔ تنظیمات تصویر انجام نشد.", Status(window).Text);
            Assert.Empty(LeftoverTemporaryFiles());
        }
        finally { Directory.Delete(SettingsPath); }
    }

    [Fact]
    public void ReadyServiceEnablesTheSessionAndExitEndsIt()
    {
        Form window = CreateWindow();
        try
        {
            window.Show();
            Button[] buttons = Buttons(window);
            Assert.True(Until(() => buttons[0].Enabled));
            // Fetching the page shows that the service really answers, not only that the button
            // was enabled.
            string page = new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Address);
            Assert.Contains("zplay", page);
            Assert.True(Until(() => Status(window).Text.EndsWith(Address, StringComparison.Ordinal)));
            buttons[1].PerformClick();
            // The port stops accepting connections once exit has stopped the service.
            Assert.True(Until(() => !PortAnswers()));
        }
        finally { window.Close(); }
    }

    [Fact]
    public void ServiceThatCannotBindIsReportedAsStopped()
    {
        var holder = new TcpListener(IPAddress.Loopback, 8765);
        // Holding the port first makes the service's bind fail.
        holder.Start();
        Form window = CreateWindow();
        try
        {
            window.Show();
            Assert.True(Until(() => Status(window).Text == "سرویس zplay اجرا نشد یا متوقف شد. تنظیمات سرور و درگاه 8765 را بررسی کنید."));
            Assert.False(Buttons(window)[0].Enabled);
        }
        finally { window.Close(); holder.Stop(); }
    }

    [Fact]
    public void MissingRuntimeAsksForARepair()
    {
        string runtime = Path.Combine(Root, "runtime", "python.exe");
        // Moving the runtime aside leaves it missing at startup; finally moves it back for later
        // tests.
        File.Move(runtime, runtime + ".aside");
        Form window = CreateWindow();
        try
        {
            window.Show();
            Assert.True(Until(() => Status(window).Text == "راه‌اندازی zplay انجام نشد. نصب برنامه را تعمیر کنید."));
        }
        finally { window.Close(); File.Move(runtime + ".aside", runtime); }
    }
}
