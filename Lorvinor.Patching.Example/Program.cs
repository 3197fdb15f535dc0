// The library's caller in its shortest form: publish a staged build into a store folder, promote a
// build to another channel, or update an install from a store served over HTTP.
using Lorvinor.Patching;

try
{
    switch (args.FirstOrDefault())
    {
        case "publish" when args.Length is 6 or 7:
            var result = ReleasePublisher.Publish(
                new PublishOptions(args[1], args[2], args[3], args[4], args[5], args.ElementAtOrDefault(6)),
                Console.WriteLine);
            Console.WriteLine($"Build id: {result.Manifest.BuildId}");
            Console.WriteLine(
                $"{result.Manifest.Files.Count} files, {result.TotalChunks} chunks, {ReleasePublisher.Mb(result.TotalBytes)}; " +
                $"{result.NewChunks} new chunks, {ReleasePublisher.Mb(result.NewStoredBytes)} added to the store");
            return 0;

        case "promote" when args.Length is 4 or 5:
            var promoted = ReleasePublisher.Promote(args[1], args[2], args[3], args.ElementAtOrDefault(4));
            Console.WriteLine($"Channel {args[3]} now serves {promoted.Version} ({promoted.BuildId})");
            return 0;

        // Accepts exactly four arguments, or five when the fifth is "--verify"; any other fifth
        // argument falls through to the usage text.
        case "update" when args.Length is 4 || args is [_, _, _, _, "--verify"]:
            var channel = args[3];
            var updater = new Updater(new HttpContentSource(args[1]), args[2]);
            if (await updater.GetNotesAsync(channel) is { } notes)
                Console.WriteLine(notes);
            // The pattern above allows a fifth argument only when it is "--verify", so a length of
            // 5 means verify was asked for.
            var plan = await updater.CheckAsync(channel, verify: args.Length == 5);
            foreach (var file in plan.Changed) Console.WriteLine($"changed: {file.Path}");
            foreach (var path in plan.Removed) Console.WriteLine($"removed: {path}");
            Console.WriteLine($"To download: {ReleasePublisher.Mb(plan.DownloadBytes)}");
            // ApplyAsync runs only when something changed, so an up-to-date install writes
            // nothing.
            if (plan.UpToDate)
                Console.WriteLine($"Up to date: {plan.Manifest.Version}");
            else
                await updater.ApplyAsync(plan, new ConsoleProgress());
            Console.WriteLine($"Installed exe: {updater.InstalledExe()}");
            return 0;
    }
}
catch (Exception e) when (e is ArgumentException or IOException or InvalidOperationException
                              or InvalidDataException or HttpRequestException)
{
    // Only these expected failures become exit code 1 with a one-line message; any other exception
    // escapes.
    Console.Error.WriteLine(e.Message);
    return 1;
}

// Reached when no case matched, including a known command with the wrong argument count; exit code
// 2 keeps usage errors apart from failures.
Console.Error.WriteLine("""
    usage:
      publish BUILD_DIR STORE_DIR CHANNEL VERSION EXE [NOTES_FILE]
      promote STORE_DIR BUILD_ID CHANNEL [NOTES_FROM_CHANNEL]
      update STORE_URL INSTALL_DIR CHANNEL [--verify]
    """);
return 2;

// Prints on the reporting thread, so every line is out before ApplyAsync returns.
sealed class ConsoleProgress : IProgress<UpdateProgress>
{
    public void Report(UpdateProgress p) => Console.WriteLine($"{p.Stage}: {p.Done}/{p.Total}");
}
