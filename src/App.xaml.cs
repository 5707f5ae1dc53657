/*
 * Keeps one running copy per data folder and hands later launches over to it. OnStartup hashes the
 * data folder path into a key that names a mutex, a show event and a pipe. A later copy writes its
 * file paths to the pipe, sets the event and shuts down. The first copy builds the main window and
 * shows a splash until the window's first frame. It opens any command-line files, then starts two
 * background threads: one reads paths off the pipe and the other brings the window forward when
 * the event fires. Log can be called from all of these threads.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace CalvaVex;

/// <summary>
/// Only one copy runs. Opening a file from Explorer while one is already running hands
/// the file to it instead of starting another window.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// These are kept in static fields for the whole run so the named objects stay open; the first
    /// copy owns _instanceMutex from its creation, so later launches find it already exists.
    /// </summary>
    private static Mutex? _instanceMutex;
    private static Mutex? _installerMutex;
    private static EventWaitHandle? _showSignal;

    private const nint DpiPerMonitorAwareV2 = -4;

    public App()
    {
        // This is set in the constructor, before any window is made, because a process's DPI mode
        // has to be chosen before its windows are created.
        SetProcessDpiAwarenessContext(DpiPerMonitorAwareV2);

        DispatcherUnhandledException += (_, e) =>
        {
            Log("UNHANDLED (UI): " + e.Exception);
            MessageBox.Show(e.Exception.Message, "calvaVex error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the message box instead of
            // ending the process.
            e.Handled = true;
        };
        // Exceptions off the UI thread can only be logged here; the process may still end.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log("UNHANDLED: " + e.ExceptionObject);
    }

    /// <summary>Appends a timestamped line to the app's log, rolling it when it grows large.</summary>
    public static void Log(string message)
    {
        // Any failure, such as a locked file, is swallowed so logging never throws into its
        // caller.
        try
        {
            // The lock stops lines from several threads, such as the pipe listener, from
            // interleaving or racing the roll-over below.
            lock (LogLock)
            {
                Directory.CreateDirectory(AppData.DataDirectory);
                var path = Path.Combine(AppData.DataDirectory, "debug.log");
                var info = new FileInfo(path);
                // Past 512 KiB (524,288 bytes) the log becomes debug.old.log, replacing any
                // earlier one, so at most about two logs' worth is kept.
                if (info.Exists && info.Length > 512 * 1024)
                    File.Move(path, Path.Combine(AppData.DataDirectory, "debug.old.log"), true);
                File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }

    private static readonly object LogLock = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Whatever was on the command line is files to open, including when the user has
        // right-clicked this and chosen "calvaVex" under Open with.
        var files = e.Args.Where(a => !a.StartsWith("--"))
            .Select(a => { try { return Path.GetFullPath(a); } catch { return a; } })
            .Where(a => File.Exists(a) || Directory.Exists(a)).ToArray();

        // One running copy per data folder.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AppData.DataDirectory.ToLowerInvariant())))
            .Substring(0, 16);
        // primary is true only when this call created the mutex. The key is the first 16 hex
        // digits of a SHA-256 of the lowercased data folder path, so copies using different data
        // folders don't collide, and paths that differ only in case share one name.
        bool primary;
        _instanceMutex = new Mutex(true, "MultiVideoPlayer-" + key, out primary);
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "MultiVideoPlayer-show-" + key);

        if (!primary)
        {
            // -1 lets any process set the foreground window, so the running copy can bring its
            // window to the front when the show event wakes it.
            AllowSetForegroundWindow(-1);
            // The files go before the signal, and SendFiles returns only after the pipe is closed.
            if (files.Length > 0) SendFiles(key, files);
            _showSignal.Set();
            // Returning straight after Shutdown stops the rest of startup, the window included,
            // from running in this copy.
            Shutdown();
            return;
        }

        // Lets the installer see that the program is running.
        if (!Folders.Portable && !e.Args.Contains("--selftest"))
            _installerMutex = new Mutex(false, "calvaVex-running");

        // A splash screen shows at once, while the main window is still being built.
        SplashScreen? splash = null;
        if (!e.Args.Contains("--selftest"))
        {
            try
            {
                splash = new SplashScreen("Assets/splash.png");
                // The splash is not auto-closed and is kept topmost; the ContentRendered handler
                // below closes it. A missing or unreadable image only skips the splash.
                splash.Show(false, true);
            }
            catch (Exception ex)
            {
                Log("Splash: " + ex.Message);
                splash = null;
            }
        }
        // The clock starts after the splash is on screen, so the 1.1-second minimum counts from
        // then.
        var showSplashSince = DateTime.UtcNow;

        var window = new MainWindow();
        MainWindow = window;
        if (splash != null)
            // ContentRendered waits until the first frame is actually on screen too, rather
            // than the window existing behind it.
            window.ContentRendered += async (_, _) =>
            {
                // The splash stays up for at least 1.1 seconds, then fades out.
                var shown = DateTime.UtcNow - showSplashSince;
                var wanted = TimeSpan.FromMilliseconds(1100);
                // Example: if the first frame renders 400 ms in, it waits the remaining 700 ms; if
                // rendering took 1.5 s, it closes at once.
                if (shown < wanted) await Task.Delay(wanted - shown);
                // Close fades the splash out over 300 ms.
                splash.Close(TimeSpan.FromMilliseconds(300));
                splash = null;
            };
        window.Show();
        if (files.Length > 0)
        {
            Log($"Opening {files.Length} file(s) from the command line");
            // The call is queued at ApplicationIdle so the files open after the window has
            // finished its own startup work on the dispatcher.
            window.Dispatcher.BeginInvoke(() => window.OpenFiles(files), DispatcherPriority.ApplicationIdle);
        }
        // The listener starts only once the window exists, because received files are handed to
        // it; a launch in between waits in SendFiles' Connect.
        ListenForFiles(key, window);

        var signal = _showSignal;
        // Because the event is AutoReset, each Set wakes this loop once. The window work is sent
        // to the UI thread because this thread can't touch the window itself.
        var waiter = new Thread(() =>
        {
            while (signal.WaitOne())
            {
                window.Dispatcher.BeginInvoke(() =>
                {
                    if (window.WindowState == WindowState.Minimized) SystemCommands.RestoreWindow(window);
                    window.Activate();
                    // Setting then clearing Topmost lifts the window above the others without
                    // leaving it pinned on top.
                    window.Topmost = true;
                    window.Topmost = false;
                });
            }
        }) { IsBackground = true, Name = "single-instance" };
        // IsBackground lets the process exit even though this wait never ends.
        waiter.Start();
    }

    private static void SendFiles(string key, string[] files)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", "calvaVex-open-" + key, PipeDirection.Out);
            // Connect waits up to 8 seconds for the running copy's listener, covering a copy still
            // starting up that hasn't opened its pipe yet; on timeout the files are only logged.
            pipe.Connect(8000);
            // The writer is disposed before the pipe, the reverse order of the usings, which
            // flushes the lines; the listener reads until that close.
            using var writer = new StreamWriter(pipe);
            foreach (var file in files) writer.WriteLine(file);
        }
        catch (Exception ex) { Log("Couldn't pass files to the running copy: " + ex.Message); }
    }

    private static void ListenForFiles(string key, MainWindow window)
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // Only one server instance exists at a time: each pass accepts one sender,
                    // reads until it disconnects, then disposes the pipe and opens a fresh one for
                    // the next sender.
                    using var pipe = new NamedPipeServerStream("calvaVex-open-" + key,
                        PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None);
                    pipe.WaitForConnection();
                    using var reader = new StreamReader(pipe);
                    // Blank lines are dropped, so a sender that writes nothing is logged as 0
                    // files and opens nothing.
                    var got = new List<string>();
                    while (reader.ReadLine() is { } line) if (line.Length > 0) got.Add(line);
                    Log($"Opening {got.Count} file(s) from another launch");
                    if (got.Count > 0) window.Dispatcher.BeginInvoke(() => window.OpenFiles(got));
                }
                catch (Exception ex)
                {
                    Log("File pipe: " + ex.Message);
                    // The pause keeps a repeating failure, such as a busy pipe name, from spinning
                    // the loop.
                    Thread.Sleep(500);
                }
            }
        }) { IsBackground = true, Name = "open-files" };
        thread.Start();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(nint value);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
}
