/*
 * Starts the main window after hooking a handler for exceptions that escape on the UI thread. The
 * handler appends each exception to a timestamped log under the shared data directory and marks it
 * handled, so the app keeps running. With "--preview" on the command line, no dialog is shown and
 * the app exits with code 1 instead.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace TorreRio;

public partial class App : Application
{
    public static string LogPath => Path.Combine(LauncherSettings.DataDir, "launcher.log");

    protected override void OnStartup(StartupEventArgs e)
    {
        // The handler is attached before the window is built, so exceptions thrown while
        // constructing MainWindow are logged too.
        DispatcherUnhandledException += OnUnhandled;
        base.OnStartup(e);
        new MainWindow().Show();
    }

    private static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception.ToString());
        // Marking the exception handled stops WPF from ending the process.
        e.Handled = true;

        bool preview = Environment.GetCommandLineArgs().Contains("--preview");
        if (!preview)
            MessageBox.Show("Something went wrong:\n\n" + e.Exception.Message +
                            "\n\nDetails were written to " + LogPath,
                            "TorreRio", MessageBoxButton.OK, MessageBoxImage.Error);
        if (preview)
            Current.Shutdown(1);
    }

    // Best-effort, synchronous.
    public static void Log(string text)
    {
        // The directory is created first because appending fails when the folder does not exist
        // yet.
        try { Directory.CreateDirectory(LauncherSettings.DataDir);
              File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}"); }
        catch (IOException) { }
    }
}
