/*
 * These tests run the whole program in-process by invoking its assembly entry point on one
 * dedicated STA thread that a queue feeds, so every start shares that thread. Run queues a start
 * and returns a task that completes when the entry point returns. WithProgram polls with Until
 * until an OptimizerWindow is visible and its page answers a script, then runs the test body and
 * posts Application.Exit. On reads control state on the window's own thread. The self-test cases
 * pass "--smoke" and a temp file path, then read back what the program left in that file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// Each test starts the program, which lets one instance run at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class ProgramTests
{
    // Mono's WinForms posts the program's awaits to the first thread that ran a window, so every start runs there.
    private static readonly BlockingCollection<Action> windowThread = StartWindowThread();

    /// <summary>
    /// The consumer loop never ends, so the thread is marked background so that it doesn't keep the
    /// test process alive. The apartment state has to be set before Start, because it can't be
    /// changed once the thread runs.
    /// </summary>
    private static BlockingCollection<Action> StartWindowThread()
    {
        var queue = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var action in queue.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    /// <summary>
    /// The args are passed as the single string[] parameter of the entry point, so Main() starts
    /// the program with an empty argument array.
    /// </summary>
    private static void Main(params string[] args) => typeof(OptimizerWindow).Assembly.EntryPoint.Invoke(null, new object[] { args });

    private static Task Run(params string[] args)
    {
        var ended = new TaskCompletionSource<bool>();
        // The task completes only after the entry point returns, that is, after the program has
        // ended.
        windowThread.Add(() => { Main(args); ended.SetResult(true); });
        return ended.Task;
    }

    private static T On<T>(Control control, Func<T> read)
    {
        // The read runs on the control's thread through its message loop. If the window gives no
        // answer within 10 s, the assertion fails instead of the test hanging.
        var call = control.BeginInvoke(read);
        Assert.True(call.AsyncWaitHandle.WaitOne(10000), "the window does not answer");
        return (T)control.EndInvoke(call);
    }

    private static async Task Until(Func<Task<bool>> done)
    {
        // This polls up to 100 times, 100 ms apart, for roughly 10 s, then checks once more so
        // that a timeout fails the test.
        for (int i = 0; i < 100 && !await done(); i++) await Task.Delay(100);
        Assert.True(await done());
    }

    // Starts the program, waits for its page, runs the test, and ends the program.
    private static async Task WithProgram(Func<OptimizerWindow, WebView2, Task> test)
    {
        var program = Run();
        OptimizerWindow? window = null;
        // The assignment keeps the window that was found. The && short-circuits, so On and Loaded
        // run only once a window exists, and Controls[0] is taken to be the WebView2.
        await Until(async () => (window = Application.OpenForms.OfType<OptimizerWindow>().FirstOrDefault()) is not null &&
            On(window, () => window.Visible) && await Loaded((WebView2)window.Controls[0]));
        try { await test(window!, (WebView2)window!.Controls[0]); }
        finally
        {
            window!.BeginInvoke(new Action(Application.Exit));
            Assert.True(program.Wait(10000));
        }
    }

    private static async Task<bool> Loaded(WebView2 web)
    {
        // Any exception, such as CoreWebView2 still being null before initialization, counts as
        // not loaded. The result is JSON text, so a true value arrives as "true".
        try { return await web.ExecuteScriptAsync("document.getElementById('tab-faq') !== null") == "true"; }
        catch (Exception) { return false; }
    }

    private static string SelfTest()
    {
        var result = Path.GetTempFileName();
        Assert.True(Run("--smoke", result).Wait(60000));
        return File.ReadAllText(result);
    }

    [Fact]
    public void SelfTestPasses() =>
        Assert.StartsWith("PASS: WebView bridge, taskbar minimize, close to tray, custom tray menu, restore and exit", SelfTest());

    [Fact]
    public void WithoutThePageTheProgramSaysWhatIsMissingAndEnds()
    {
        var page = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "R-Optimizer-Preview.html");
        // The page is moved back in the finally block, so later tests still find it even when the
        // assertion fails.
        File.Move(page, page + ".away");
        try { Assert.Contains("FileNotFoundException: Распакуй ZIP целиком. Рядом с программой нужен файл R-Optimizer-Preview.html.", SelfTest()); }
        finally { File.Move(page + ".away", page); }
    }

    [Fact]
    public Task SecondStartBringsTheFirstBackFromTheTray() => WithProgram(async (window, web) =>
    {
        await web.ExecuteScriptAsync("window.chrome.webview.postMessage('hide')");
        await Until(() => Task.FromResult(!On(window, () => window.Visible)));
        // A second start from a pool thread must return within 10 s, and afterwards the first
        // window must be visible again and shown in the taskbar.
        Assert.True(Task.Run(() => Main()).Wait(10000));
        await Until(() => Task.FromResult(On(window, () => window.Visible && window.ShowInTaskbar)));
    });

    [Fact]
    public Task MessagesOtherThanTheWordsAreIgnoredAndClosingHidesToTray() => WithProgram(async (window, web) =>
    {
        // Both the numeric message and 'maximize' are expected to leave the window visible, Normal
        // and in the taskbar.
        await web.ExecuteScriptAsync("window.chrome.webview.postMessage(5); window.chrome.webview.postMessage('maximize')");
        Assert.True(On(window, () => window.Visible && window.WindowState == FormWindowState.Normal && window.ShowInTaskbar));
        On(window, () => { window.Close(); return 0; });
        Assert.True(On(window, () => !window.Visible && !window.ShowInTaskbar && !window.IsDisposed));
    });

    [Fact]
    public Task NavigationAwayFromThePageIsCancelled() => WithProgram(async (window, web) =>
    {
        var other = Path.GetTempFileName();
        var cancelled = new bool[2];
        var i = 0;
        // This handler is added after the program's own handlers, so it sees the Cancel value they
        // set. The stub raises NavigationStarting before its first await, so both slots, i = 0 and
        // then 1, are filled by the time On returns.
        web.CoreWebView2.NavigationStarting += (_, navigation) => cancelled[i++] = navigation.Cancel;
        On(window, () => { web.CoreWebView2.Navigate("https://prosettings.net/"); web.CoreWebView2.Navigate(new Uri(other).AbsoluteUri); return 0; });
        Assert.Equal(new[] { true, true }, cancelled);
        Assert.True(await Loaded(web));
    });
}
