using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Lorvinor.Patching;

namespace TorreRio;

/// <summary>
/// The launcher's one window: updates the launcher itself, then lets the player pick a channel,
/// read its patch notes, install or update it and play, and set the install folder and access key.
/// Errors are left to App's DispatcherUnhandledException handler.
/// </summary>
public partial class MainWindow : Window
{
    private readonly string[] _args = Environment.GetCommandLineArgs()[1..];
    private readonly LauncherConfig _config;
    private readonly LauncherSettings _settings = LauncherSettings.Load();
    private IContentSource _source;
    private Updater? _updater;
    private UpdatePlan? _plan;

    public MainWindow()
    {
        InitializeComponent();
        _config = LauncherConfig.Load(_args);
        string? key = _settings.GetKey();
        _source = new HttpContentSource(_config.Store, key);
        VersionText.Text = $"{_config.VersionLabel}\nLauncher {LauncherConfig.LauncherVersion}";
        InstallRootBox.Text = _settings.InstallRoot ?? "";
        DefaultRootText.Text = "Left empty, the game goes to " + LauncherSettings.DefaultInstallRoot;
        KeyBox.Password = key ?? "";
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        SelfUpdater.CleanUp();
        bool replaced = false;
        try
        {
            // True means the new launcher has already been started in this one's place.
            replaced = await SelfUpdater.TryUpdateAsync(_source, _args, ShowProgress(), CancellationToken.None);
        }
        finally
        {
            // A self-update that failed (App shows why) still leaves the game's channels to the player.
            if (replaced) Close();
            else ShowChannels();
        }
    }

    private void ShowChannels()
    {
        ChannelBox.ItemsSource = _config.Channels;
        // Selecting the saved channel, or else the first, loads it through OnChannelChanged.
        ChannelBox.SelectedItem = _config.Channels.FirstOrDefault(c => c.Id == _settings.Channel)
                                  ?? _config.Channels.FirstOrDefault();
    }

    private async void OnChannelChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ChannelBox.SelectedItem is not ChannelInfo channel) return;
        ChannelDescription.Text = channel.Description;
        _settings.Channel = channel.Id;
        _settings.Save();
        await RefreshAsync();
    }

    /// <summary>Shows the chosen channel's notes and sets the action button from its install's status.</summary>
    private async Task RefreshAsync()
    {
        string channel = _settings.Channel;
        _plan = null;
        SetBusy(true);
        try
        {
            _updater = new Updater(_source, _settings.InstallDir(channel));
            PatchNotesView.Render(NotesPanel, await _updater.GetNotesAsync(channel) ?? "");
            _plan = await _updater.CheckAsync(channel, progress: ShowProgress());
        }
        finally
        {
            SetBusy(false);
        }

        ActionButton.Content = _plan.UpToDate ? "Play"
            : _updater.InstalledExe() is null ? "Install"
            : $"Update ({ReleasePublisher.Mb(_plan.DownloadBytes)})";
        if (_args.Contains("--preview")) Close();
    }

    private async void OnAction(object sender, RoutedEventArgs e)
    {
        if (_updater is null || _plan is null) return;
        if (_plan.UpToDate)
        {
            string exe = _updater.InstalledExe()!;
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)! });
            return;
        }

        SetBusy(true);
        try
        {
            await _updater.ApplyAsync(_plan, ShowProgress());
        }
        finally
        {
            SetBusy(false);
        }
        await RefreshAsync();
    }

    private async void OnSaveSettings(object sender, RoutedEventArgs e)
    {
        // An empty folder means the default one, and an empty key clears the stored key.
        _settings.InstallRoot = string.IsNullOrWhiteSpace(InstallRootBox.Text) ? null : InstallRootBox.Text.Trim();
        _settings.SetKey(KeyBox.Password);
        _settings.Save();
        // The changed key goes with every request from here on.
        _source = new HttpContentSource(_config.Store, _settings.GetKey());
        await RefreshAsync();
    }

    private void SetBusy(bool busy)
    {
        ChannelBox.IsEnabled = SaveButton.IsEnabled = !busy;
        ActionButton.IsEnabled = !busy && _plan is not null;
    }

    private Progress<UpdateProgress> ShowProgress() => new(p =>
    {
        StageText.Text = p.Stage;
        ProgressBar.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
    });
}
