/*
 * Lets the user set the game executable, the manifest URL and the installation mode, saves them,
 * installs the mod pack when it is not current, and then starts the game. The settings are loaded
 * once when the form is built and written back from the inputs on each run. Every button action
 * goes through RunAsync, which runs one action at a time, using _operation both as the busy flag
 * and as the cancel source that FormClosing triggers. The chosen mode decides both the target Mods
 * folder and whether the game gets -UserDataFolder.
 */
using System.Diagnostics;

namespace WeldeLor;

/// <summary>
/// 7 Days to Die: installs the published mod pack into the game's Mods folder or into the separate
/// profile, then starts the game.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly TextBox _game = new() { Dock = DockStyle.Top };
    private readonly Label _branch = new() { AutoSize = true };
    private readonly TextBox _manifest = new() { Dock = DockStyle.Top };
    private readonly ComboBox _mode = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Top };
    private readonly FlowLayoutPanel _buttons = new() { AutoSize = true, Dock = DockStyle.Top };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(760, 0) };
    /// <summary>
    /// Loaded once here; UpdateAndStartAsync copies the current inputs into this instance and saves
    /// it before any check.
    /// </summary>
    private readonly LauncherSettings _settings = SettingsStore.Load();
    /// <summary>
    /// Set only while RunAsync runs an action; null means idle, and the FormClosing handler uses it
    /// to cancel instead of closing.
    /// </summary>
    private CancellationTokenSource? _operation;

    public MainForm()
    {
        Text = "Selvotia • 7 Days to Die";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(820, 520);
        MinimumSize = new Size(700, 450);
        Font = new Font("Segoe UI", 10);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26), ColumnCount = 1, AutoScroll = true };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label { Text = "7 DAYS TO DIE / SELVOTIA", AutoSize = true, Font = new Font(Font.FontFamily, 20, FontStyle.Bold) });
        layout.Controls.Add(new Label { Text = "Spielpfad (7DaysToDie.exe)", AutoSize = true });
        layout.Controls.Add(_game);
        layout.Controls.Add(_branch);
        layout.Controls.Add(new Label { Text = "Manifest-URL des Modpacks", AutoSize = true });
        layout.Controls.Add(_manifest);
        layout.Controls.Add(new Label { Text = "Installationsart", AutoSize = true });
        layout.Controls.Add(_mode);
        layout.Controls.Add(_progress);
        layout.Controls.Add(_buttons);
        layout.Controls.Add(_status);
        Controls.Add(layout);
        AddButton("Aktualisieren und Spiel starten", UpdateAndStartAsync);
        AddButton("Steam-Seite öffnen", _ => { SteamLocator.OpenGamePage(); return Task.CompletedTask; });
        // The items follow the numeric values of ModInstallationMode, so the index is the mode.
        _mode.Items.AddRange(new object[] { "Spielordner: Mods-Ordner des Spiels ersetzen (vorhandene Mods werden gesichert)", "Separates Profil: eigener UserDataFolder, Start nur über diesen Launcher" });
        // The cast depends on the item order above; a stored mode outside the two items makes the
        // SelectedIndex setter throw here.
        _mode.SelectedIndex = (int)_settings.InstallationMode;
        // A non-empty saved path wins; otherwise the Steam lookup is tried, and an empty box is
        // shown when that finds nothing.
        _game.Text = _settings.GameExecutable is { Length: > 0 } saved ? saved : SteamLocator.FindGameExecutable() ?? "";
        _manifest.Text = _settings.ManifestUrl;
        // Read from the starting path only; UpdateAndStartAsync refreshes it from the path
        // actually used.
        _branch.Text = "Steam-Zweig: " + SteamLocator.GetSelectedBranch(_game.Text);
        _status.Text = "Spielpfad und Steam-Zweig prüfen und das Spiel schließen. „Aktualisieren und Spiel starten“ installiert das Modpack und startet das Spiel.";
        LauncherTheme.Apply(this, Color.Coral);
        // While an operation runs, closing only requests cancellation and keeps the window open.
        FormClosing += (_, e) => { if (_operation is not null) { _operation.Cancel(); e.Cancel = true; } };
    }

    private void AddButton(string text, Func<CancellationToken, Task> action)
    {
        var button = new Button { Text = text, AutoSize = true, Padding = new Padding(6) };
        // RunAsync catches whatever the action throws, so no exception escapes this async event
        // handler.
        button.Click += async (_, _) => await RunAsync(action);
        _buttons.Controls.Add(button);
    }

    /// <summary>
    /// One operation at a time; the inputs stay locked until it has finished.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // A click while an action runs is ignored, not queued.
        if (_operation is not null) return;
        _operation = new CancellationTokenSource();
        // Disabling the panel disables every button in it, so no second action can start from the
        // UI.
        _buttons.Enabled = _game.Enabled = _manifest.Enabled = _mode.Enabled = false;
        // The token reaches the action, so a cancel from FormClosing ends as
        // OperationCanceledException in the first catch.
        try { await action(_operation.Token); }
        catch (OperationCanceledException) { _status.Text = "Abgebrochen. Du kannst das Fenster jetzt schließen."; }
        catch (Exception exception) { LauncherLogger.Error("7-Days-to-Die-Vorgang fehlgeschlagen.", exception); _status.Text = exception.Message; MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { _operation.Dispose(); _operation = null; _buttons.Enabled = _game.Enabled = _manifest.Enabled = _mode.Enabled = true; }
    }

    private async Task UpdateAndStartAsync(CancellationToken token)
    {
        // Saving comes before any check, so even a wrong path or URL is kept for the next start.
        _settings.GameExecutable = _game.Text.Trim();
        _settings.ManifestUrl = _manifest.Text.Trim();
        _settings.InstallationMode = (ModInstallationMode)_mode.SelectedIndex;
        SettingsStore.Save(_settings);
        var executable = _settings.GameExecutable;
        // Checked only after saving, so the bad path stays in the box and in the settings for
        // correction.
        if (!File.Exists(executable)) throw new FileNotFoundException("7DaysToDie.exe wurde nicht gefunden. Bitte den Spielpfad prüfen.", executable);
        var profile = _settings.InstallationMode == ModInstallationMode.SeparateProfile;
        var folder = Path.GetDirectoryName(executable)!;
        // Disposed when the method returns, after the game has been started.
        using var sync = new ModSyncService();
        _status.Text = "Manifest wird geprüft…";
        var manifest = await sync.GetManifestAsync(_settings.ManifestUrl, token);
        _branch.Text = $"Steam-Zweig: {SteamLocator.GetSelectedBranch(executable)} · Modpack für: {manifest.GameVersion}";
        // Direct installation replaces the game's Mods folder and keeps the old mods under Backups;
        // the separate profile has its own Mods folder.
        var mods = profile ? LauncherPaths.ModsDirectory : Path.Combine(folder, "Mods");
        // When the installed pack is current, nothing is downloaded and the game starts with the
        // mods already on disk.
        if (!sync.IsCurrent(manifest, mods))
        {
            _status.Text = $"Modpack {manifest.ModpackVersion} wird installiert…";
            // The fourth argument is true only in game-folder mode. Progress<int> made on the UI
            // thread posts each value back to it, and the value must stay within the bar's 0 to
            // 100 range.
            await sync.SynchronizeAsync(new Uri(_settings.ManifestUrl), manifest, mods, !profile, new Progress<int>(value => _progress.Value = value), token);
        }

        // The game folder is the working directory, as for a start from its own folder.
        var start = new ProcessStartInfo(executable) { WorkingDirectory = folder, UseShellExecute = false };
        // Passed as one ArgumentList item, so a ProfileRoot with spaces is quoted as one argument.
        if (profile) start.ArgumentList.Add("-UserDataFolder=" + LauncherPaths.ProfileRoot);
        if (!manifest.Eac) start.ArgumentList.Add("-noeac");
        // Disposing only releases the process handle; the game keeps running and the method does
        // not wait for it.
        using var process = Process.Start(start);
        LauncherLogger.Info("7 Days to Die gestartet: " + executable + " " + start.Arguments);
        _status.Text = $"Modpack {manifest.ModpackVersion} ist installiert. 7 Days to Die wurde gestartet.";
    }
}
