using System.Diagnostics;
using System.IO;
using Lorvinor.Patching;

namespace TorreRio;

/// <summary>
/// Replaces the running launcher with a newer build with no in-app walkthrough: download
/// the launcher channel, swap the EXE files (Windows lets a running one be renamed), start
/// the new one, close.
/// </summary>
public static class SelfUpdater
{
    public const string Channel = "launcher";

    /// <summary>Deletes a stale ".old" copy of the launcher EXE left behind by a previous self-update.</summary>
    public static void CleanUp()
    {
        string old = Environment.ProcessPath + ".old";
        try { if (File.Exists(old)) File.Delete(old); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// If a newer launcher is published, installs it and starts it (returns <c>true</c>).
    /// Returns <c>false</c> when up to date, when no launcher channel is available, or
    /// when the new EXE can't be put in place.
    /// </summary>
    public static async Task<bool> TryUpdateAsync(IContentSource source, string[] args,
        IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // The "--updated" flag marks the freshly started copy, so it never tries to update itself
        // again in a loop.
        if (args.Contains("--updated") || Environment.ProcessPath is not { } exePath)
            return false;
        string workDir = Path.Combine(LauncherSettings.DataDir, "LauncherUpdate");
        var updater = new Updater(source, workDir);
        ChannelPointer pointer;
        try
        {
            pointer = await updater.GetPointerAsync(Channel, ct);
        }
        catch (InvalidOperationException)
        {
            return false; // no launcher channel published yet, or the pointer is unreadable
        }
        // The cheap pointer check comes before CheckAsync, so nothing is downloaded when the
        // version is not newer.
        if (!Versions.IsNewer(pointer.Version, LauncherConfig.LauncherVersion))
            return false;
        UpdatePlan plan = await updater.CheckAsync(Channel, false, null, ct);
        if (!plan.UpToDate)
            await updater.ApplyAsync(plan, progress, ct);

        string? newExe = updater.InstalledExe();
        if (newExe is null) return false;
        bool moved = false;
        try
        {
            // The running EXE is renamed rather than overwritten, because Windows locks its
            // contents but allows the rename. The ".old" file is deleted later by CleanUp.
            File.Move(exePath, exePath + ".old", overwrite: true);
            moved = true;
            File.Copy(newExe, exePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The rollback runs whenever the move succeeded and the copy did not, replacing a copy
            // left part-written, so a launcher EXE is never lost.
            if (moved)
                File.Move(exePath + ".old", exePath, overwrite: true); // roll back if the copy failed mid-way
            return false;
        }

        // Any earlier "--updated" is removed before exactly one is appended, so the arguments
        // don't pile up across restarts.
        Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false,
            Arguments = string.Join(' ', args.Where(a => a != "--updated").Append("--updated").Select(Quote)) });
        return true;
    }

    /// <summary>
    /// Only arguments containing spaces are wrapped in quotes. Embedded quotes are passed through
    /// unchanged.
    /// </summary>
    private static string Quote(string a) => a.Contains(' ') ? "\"" + a + "\"" : a;
}
