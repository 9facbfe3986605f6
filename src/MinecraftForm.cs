/*
 * A WinForms window that keeps a separate mod instance for each of two game versions. The profile
 * combo box sets Version, and the instance folder, profile title and settings keys are all derived
 * from it. Every long-running button goes through RunAsync, which saves the manifest URL, locks
 * the interactive controls and runs the action under one shared CancellationTokenSource.
 * SetupAsync and SyncAsync fetch a manifest, install the loader through MinecraftSetupService,
 * sync mods with ModSyncService and register a launcher profile. ImportAsync copies local jars
 * instead, and RegisterAsync only registers. FeriumService configuration and the auto-update flag
 * are stored per version in LauncherSettings.
 */
using System.Text.Json.Nodes;

namespace WeldeLor;

sealed class MinecraftForm : Form
{
    /// <summary>
    /// Non-null exactly while a RunAsync action is in flight. It is the busy flag that blocks a
    /// second action, and FormClosing uses it to cancel the running one.
    /// </summary>
    CancellationTokenSource? _operation;
    /// <summary>
    /// Recomputed on each access from the selected index: index 1 gives 1.21.4 and every other
    /// index gives 26.3. RunAsync disables the combo box, so the value cannot change during an
    /// operation.
    /// </summary>
    string Version => _profile.SelectedIndex == 1 ? "1.21.4" : "26.3";
    string WorldTitle => _profile.SelectedIndex == 1 ? "Jonas & Lea – Alte Welt" : "Aktuelle Welt";
    string ProfileTitle => $"Selvotia – {WorldTitle} ({Version})";
    /// <summary>
    /// The instance folder sits under LauncherPaths.Root, for example Root/Minecraft/26.3. It is
    /// kept apart from the game's own data folder in MinecraftRoot.
    /// </summary>
    string Instance => Path.Combine(LauncherPaths.Root, "Minecraft", Version);
    /// <summary>
    /// The game's data folder under the roaming application data directory. launcher_profiles.json
    /// and the loader checks are read from here.
    /// </summary>
    string MinecraftRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
    readonly ComboBox _profile = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox _manifest = new();
    readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(820, 0) };
    readonly ListBox _mods = new();
    readonly ProgressBar _progress = new();
    readonly Button _autoUpdate = new() { AutoSize = true, Padding = new Padding(6) };
    readonly Button _removeFerium = new() { Text = "Ferium-Einrichtung entfernen", AutoSize = true, Padding = new Padding(6) };
    readonly Label _feriumStatus = new() { AutoSize = true, MaximumSize = new Size(820, 0) };
    readonly FeriumService _ferium = new();
    /// <summary>
    /// Loaded once when the form is built and saved back in place. Manifest URLs and auto-update
    /// flags are keyed by Version.
    /// </summary>
    readonly LauncherSettings _settings = SettingsStore.Load();
    public MinecraftForm()
    {
        Text = "Selvotia • Minecraft / NeoForge";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1000, 850);
        MinimumSize = new Size(850, 600);
        Font = new Font("Segoe UI", 10);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26), ColumnCount = 1, RowCount = 11, AutoScroll = true };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 5 is the only percent row, and it holds _mods, the sixth control added. The mods
        // list therefore takes the remaining height, while every other row sizes to its content.
        for (var row = 0; row < root.RowCount; row++) root.RowStyles.Add(new RowStyle(row == 5 ? SizeType.Percent : SizeType.AutoSize, row == 5 ? 100 : 0));
        root.Controls.Add(new Label { Text = "MINECRAFT / SELVOTIA", AutoSize = true, Font = new Font(Font.FontFamily, 20, FontStyle.Bold) });
        root.Controls.Add(new Label { Text = "Eigene Instanz • bestehende Installationen bleiben unverändert • zurück über Fenster schließen", AutoSize = true });
        _profile.Items.AddRange(new object[] { "Aktuelle Welt — Minecraft 26.3", "Jonas & Lea – Alte Welt — Minecraft 1.21.4" });
        _profile.Dock = DockStyle.Top;
        root.Controls.Add(_profile);
        root.Controls.Add(new Label { Text = "Manifest-URL des Minecraft-Modpacks", AutoSize = true });
        _manifest.Dock = DockStyle.Top;
        root.Controls.Add(_manifest);
        _mods.Dock = DockStyle.Fill; _mods.MinimumSize = new Size(0, 100);
        root.Controls.Add(_mods);
        _progress.Dock = DockStyle.Top;
        root.Controls.Add(_progress);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        // Dialog buttons return a completed Task to fit the Func<Task> signature. They bypass
        // RunAsync, so the busy check does not apply to them.
        AddButton(buttons, "Anleitung & Hilfe", () => { using var f = new GuideForm(); f.ShowDialog(this); return Task.CompletedTask; });
        AddButton(buttons, "Auf diesem PC einrichten", () => RunAsync(SetupAsync));
        AddButton(buttons, "Lokal übernehmen", () => RunAsync(ImportAsync));
        AddButton(buttons, "Update prüfen", () => RunAsync(token => SyncAsync(false, token)));
        AddButton(buttons, "Modpack aktualisieren", () => RunAsync(token => SyncAsync(true, token)));
        AddButton(buttons, "Modpack verwalten (Testentwurf)", () => { using var f = new MinecraftPackForm(Instance, MinecraftRoot, Version, ProfileTitle); f.ShowDialog(this); return Task.CompletedTask; });
        AddButton(buttons, "Launcher-Profil einrichten", () => RunAsync(RegisterAsync));
        // When auto-update is on for this version, the FeriumService update runs first. If it
        // throws, RunAsync reports the error and the launcher is not opened.
        AddButton(buttons, "Minecraft-Launcher öffnen", () => RunAsync(async token => { if (AutoUpdateEnabled) await UpdateFeriumAsync(token); MinecraftLauncher.Open(); _status.Text = "Start des Minecraft-Launchers angefordert. Dort die Installation „" + ProfileTitle + "“ auswählen und Spielen drücken."; }));
        root.Controls.Add(buttons);
        var feriumBox = new GroupBox { Text = "Ferium & Auto-Update · optional, pro Welt", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(12) };
        var feriumLayout = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, RowCount = 3 };
        feriumLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var row = 0; row < feriumLayout.RowCount; row++) feriumLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        feriumLayout.Controls.Add(_feriumStatus);
        feriumLayout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(860, 0), Text = "Für den gemeinsamen Server: „Modpack aktualisieren“ lädt den veröffentlichten Stand. Ferium lädt eigenständig neuere Mods; der Server wird dabei nicht aktualisiert." });
        var feriumButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
        AddButton(feriumButtons, "Ferium einrichten / neu erfassen", () => RunAsync(PrepareFeriumAsync));
        AddButton(feriumButtons, "Einmal mit Ferium aktualisieren", () => RunAsync(async token => { if (ConfirmFeriumUpdate()) await UpdateFeriumAsync(token); }));
        // Kept as fields instead of being created by AddButton, because RefreshFeriumStatus
        // changes their text and enabled state.
        _autoUpdate.Click += async (_, _) => await RunAsync(ToggleAutoUpdateAsync);
        feriumButtons.Controls.Add(_autoUpdate);
        _removeFerium.Click += async (_, _) => await RunAsync(RemoveFeriumAsync);
        feriumButtons.Controls.Add(_removeFerium);
        // Caps the wrap width of the button row and the status label to the group box's inner
        // width, with a floor of 300. Example: a 900-wide box with 24 horizontal padding gives 900
        // - 24 - 12 = 864.
        feriumBox.SizeChanged += (_, _) => { var buttonWidth = Math.Max(300, feriumBox.ClientSize.Width - feriumBox.Padding.Horizontal - 12); feriumButtons.MaximumSize = new Size(buttonWidth, 0); _feriumStatus.MaximumSize = new Size(buttonWidth, 0); };
        feriumLayout.Controls.Add(feriumButtons);
        feriumBox.Controls.Add(feriumLayout);
        root.Controls.Add(feriumBox);
        root.Controls.Add(_status);
        Controls.Add(root);
        // On each profile switch, the manifest URL comes from the settings for the new version, or
        // from a default URL built from the version. The mods list and the updater status are then
        // rebuilt.
        _profile.SelectedIndexChanged += (_, _) => { _manifest.Text = _settings.MinecraftManifestUrls.GetValueOrDefault(Version, "https://mods.game-server.example/minecraft/" + Version + "/manifest.json"); RefreshMods(); RefreshFeriumStatus(); };
        // Setting the index after the handler is attached fires the handler once, which fills the
        // manifest box and the lists for the first profile.
        _profile.SelectedIndex = 0;
        LauncherTheme.Apply(this, Color.MediumSeaGreen);
        // While an operation runs, closing only requests cancellation and keeps the form open. A
        // later close succeeds once RunAsync has cleared _operation.
        FormClosing += (_, e) => { if (_operation is not null) { _operation.Cancel(); e.Cancel = true; } };
    }
    /// <summary>
    /// Wires a button to an async action. The Click lambda awaits the action, so actions routed
    /// through RunAsync have their errors handled by its catch blocks.
    /// </summary>
    static void AddButton(Control parent, string text, Func<Task> action)
    {
        var button = new Button { Text = text, AutoSize = true, Padding = new Padding(6) };
        button.Click += async (_, _) => await action();
        parent.Controls.Add(button);
    }
    /// <summary>
    /// Runs one cancellable action at a time. Cancellation shows a neutral message. An
    /// HttpRequestException whose message contains ": 404 (" is treated as an unpublished release
    /// and shown as information from GetMissingReleaseMessage. Any other exception is logged and
    /// shown as an error. The finally block always disposes the token source, clears the busy flag,
    /// re-enables the locked controls and refreshes the updater status.
    /// </summary>
    async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // A click while an action is running is ignored, not queued.
        if (_operation is not null) return;
        _operation = new CancellationTokenSource();
        // Only controls that are enabled right now are recorded and disabled. The finally block
        // re-enables exactly these, and RefreshFeriumStatus then re-applies _removeFerium's own
        // enabled rule.
        var lockedControls = InteractiveControls(this).Where(control => control.Enabled).ToArray();
        foreach (var control in lockedControls) control.Enabled = false;
        // The trimmed URL is saved before the action runs, so it persists even if the action
        // fails. On success the mods list is refreshed with updateStatus false, which keeps the
        // status text the action wrote.
        try { _settings.MinecraftManifestUrls[Version] = _manifest.Text.Trim(); SettingsStore.Save(_settings); await action(_operation.Token); RefreshMods(false); }
        catch (OperationCanceledException) { _status.Text = "Abgebrochen. Du kannst das Fenster jetzt schließen."; }
        catch (HttpRequestException exception) when (exception.Message.Contains(": 404 (")) { LauncherLogger.Error("Minecraft-Release auf dem Modserver nicht gefunden.", exception); _status.Text = GetMissingReleaseMessage(Version); MessageBox.Show(this, _status.Text, "Minecraft-Modpack noch nicht online", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch (Exception exception) { LauncherLogger.Error("Minecraft-Vorgang fehlgeschlagen.", exception); _status.Text = exception.Message; MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { _operation.Dispose(); _operation = null; foreach (var control in lockedControls) control.Enabled = true; RefreshFeriumStatus(); }
    }
    /// <summary>
    /// Walks the control tree depth-first and yields buttons, combo boxes and text boxes.
    /// Containers are searched but not yielded, and the children of a matching control are not
    /// visited. ListBox and ProgressBar are never yielded, so the mods list and progress bar stay
    /// enabled.
    /// </summary>
    static IEnumerable<Control> InteractiveControls(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is Button or ComboBox or TextBox) yield return child;
            else foreach (var nested in InteractiveControls(child)) yield return nested;
        }
    }
    bool AutoUpdateEnabled => _settings.IsMinecraftAutoUpdateEnabled(Version);
    /// <summary>
    /// Remove is enabled when a config file exists at FeriumService.ConfigPath for the instance, or
    /// when the auto-update flag is set. This way a flag left on without a config can still be
    /// cleared.
    /// </summary>
    void RefreshFeriumStatus()
    {
        _autoUpdate.Text = AutoUpdateEnabled ? "Auto-Update ausschalten" : "Auto-Update einrichten & einschalten";
        var configured = File.Exists(FeriumService.ConfigPath(Instance));
        _removeFerium.Enabled = configured || AutoUpdateEnabled;
        _feriumStatus.Text = $"{Version} · Ferium-Profil: {(configured ? "eingerichtet" : "nicht eingerichtet")} · Auto-Update: {(AutoUpdateEnabled ? "AN" : "AUS")}\nNur vor „Minecraft-Launcher öffnen“ in dieser Anwendung. Windows-Aufgaben / Hintergrundjobs: keine.";
    }
    /// <summary>
    /// True only when the user picks OK. Closing the box counts as cancel.
    /// </summary>
    bool ConfirmFeriumUpdate() => MessageBox.Show(this, "Ferium lädt neuere Mods unabhängig vom veröffentlichten Server-Modpack. Der Minecraft-Server wird nicht aktualisiert; der Beitritt kann danach fehlschlagen. Für den Serverstand bitte „Modpack aktualisieren“ verwenden.\n\nMit Ferium fortfahren?", "Ferium: unabhängige Mod-Updates", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;
    /// <summary>
    /// Turning auto-update on needs confirmation and a successful PrepareFeriumAsync before the
    /// flag is saved; if preparation throws, the flag stays off. Turning it off skips both steps
    /// and just saves false.
    /// </summary>
    async Task ToggleAutoUpdateAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested(); var enabled = !AutoUpdateEnabled;
        if (enabled) { if (!ConfirmFeriumUpdate()) return; await PrepareFeriumAsync(token); }
        _settings.MinecraftAutoUpdates[Version] = enabled;
        SettingsStore.Save(_settings);
        _status.Text = $"Auto-Update für {WorldTitle}: {(enabled ? "aktiviert" : "deaktiviert")}. Manuelle Updates bleiben möglich.";
    }
    /// <summary>
    /// Synchronous work returned as a Task so it fits RunAsync. The flag is cleared and saved
    /// before RemoveConfiguration, so auto-update is already off even if the removal throws.
    /// </summary>
    Task RemoveFeriumAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested(); if (MessageBox.Show(this, $"Ferium-Einrichtung für {WorldTitle} ({Version}) entfernen und Auto-Update ausschalten?\n\nMods, Welten, Backups und das Minecraft-Launcher-Profil bleiben erhalten. Es gibt keine Windows-Jobs zu löschen.", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return Task.CompletedTask;
        _settings.MinecraftAutoUpdates[Version] = false; SettingsStore.Save(_settings); _ferium.RemoveConfiguration(Instance); _status.Text = "Ferium-Einrichtung für " + Version + " entfernt. Auto-Update AUS. Mods und Launcher-Profil bleiben erhalten."; return Task.CompletedTask;
    }
    async Task PrepareFeriumAsync(CancellationToken token)
    {
        _status.Text = "Modpack vorhanden. Ferium wird installiert und für dieses Profil eingerichtet…";
        await _ferium.PrepareAsync(Instance, Version, token);
        _status.Text = "Modpack und Ferium eingerichtet. Auto-Update lässt sich für jedes Profil separat ausschalten.";
    }
    async Task UpdateFeriumAsync(CancellationToken token)
    {
        _status.Text = "Ferium prüft und aktualisiert die Mods; vorheriger Stand wird gesichert…";
        await _ferium.UpdateAsync(Instance, Version, token);
        _status.Text = "Ferium-Update abgeschlossen. Vorherige Mods liegen im Instanzordner unter mods.before-ferium-…. Serverkompatibilität bitte prüfen.";
    }
    /// <summary>
    /// Picks the explanatory text by version. 26.3 gets one variant and every other version gets
    /// the other. Static, so the result depends only on the argument.
    /// </summary>
    internal static string GetMissingReleaseMessage(string version) => "Das Minecraft-Modpack für " + version + " wurde unter der eingestellten Adresse nicht gefunden (HTTP 404).\n\n" +
        (version == "26.3"
            ? "Das 26.3-Testpaket wurde lokal vorbereitet, ist aber möglicherweise noch nicht auf dem Webserver veröffentlicht. " +
              "Auf einem neuen PC benötigt „Auf diesem PC einrichten“ ein veröffentlichtes Modpack. Auf deinem eingerichteten PC kannst du stattdessen „Lokal übernehmen“ und danach „Launcher-Profil einrichten“ verwenden. Existiert die Selvotia-Instanz bereits, kannst du direkt das Launcher-Profil einrichten.\n\n"
            : "Das Modpack für „Jonas & Lea – Alte Welt“ ist noch in Vorbereitung. Eine vorhandene lokale Smarthome-Instanz kannst du alternativ über „Lokal übernehmen“ einrichten.\n\n") +
        "Für Online-Updates müssen das passende Manifest und ZIP auf dem Modserver bereitgestellt werden. Bitte auch die Manifest-URL prüfen. Vorhandene Mods wurden durch diese Anfrage nicht verändert.";
    /// <summary>
    /// Builds a new instance from the jars that FindLocalMods locates, then prepares the updater.
    /// It refuses when the instance folder already exists, so an import never merges into or
    /// replaces existing files.
    /// </summary>
    async Task ImportAsync(CancellationToken token)
    {
        var source = MinecraftSetupService.FindLocalMods(MinecraftRoot, Version) ?? throw new DirectoryNotFoundException("Keine passende lokale Minecraft-Instanz mit Mods gefunden. Auf einem neuen PC bitte „Auf diesem PC einrichten“ verwenden.");
        if (Directory.Exists(Instance)) throw new InvalidOperationException("Die Selvotia-Instanz existiert bereits. Sie wird nicht durch einen lokalen Import überschrieben.");
        // Only top-level jars are copied. Subfolders such as .old are ignored here.
        var files = Directory.GetFiles(source, "*.jar");
        if (files.Length == 0) throw new InvalidDataException(GetEmptyModsMessage(source));
        var target = Instance;
        // Files go into a uniquely named sibling folder first, and one Directory.Move then puts
        // the whole folder at the instance path. A cancelled or failed copy never leaves a partial
        // instance. The finally block deletes staging only if it still exists, which means the
        // move did not happen.
        var staging = target + ".import-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(staging, "mods"));
        try
        {
            foreach (var file in files)
            {
                token.ThrowIfCancellationRequested();
                using var input = File.OpenRead(file);
                using var output = File.Create(Path.Combine(staging, "mods", Path.GetFileName(file)));
                await input.CopyToAsync(output, token);
            }
            Directory.Move(staging, target);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        // Set before PrepareFeriumAsync, which overwrites this text as it runs.
        _status.Text = $"{files.Length} Mods übernommen. Keine Welten oder persönlichen Einstellungen kopiert. Als Nächstes Launcher-Profil einrichten.";
        await PrepareFeriumAsync(token);
    }
    /// <summary>
    /// Tells an empty folder that has archived jars in its .old subfolder apart from one that has
    /// none. The archive check looks only at the top level of .old.
    /// </summary>
    internal static string GetEmptyModsMessage(string source)
    {
        var archive = Path.Combine(source, ".old");
        if (Directory.Exists(archive) && Directory.EnumerateFiles(archive, "*.jar").Any()) return "Der aktive Mods-Ordner ist leer:\n" + source + "\n\nIm Unterordner .old wurden archivierte Mod-JARs gefunden. Diese werden nicht automatisch aktiviert: Das Archiv kann mehrere Versionen derselben Mod enthalten. Bitte zuerst ein geprüftes Modpack für diese Minecraft-Version zusammenstellen. Es wurden keine Dateien verändert.";
        return "Keine Mod-JARs im aktiven Quellordner gefunden:\n" + source + "\n\nBitte die passende Minecraft-Instanz und deren Mods prüfen. Mods anderer Minecraft-Versionen werden nicht übernommen. Es wurden keine Dateien verändert.";
    }
    /// <summary>
    /// With install false, only reports whether the mods and the loader are current. With install
    /// true, it requires the launcher to be closed and valid and asks for confirmation. It then
    /// installs the loader, syncs mods only when outdated, records the loader id and java path, and
    /// registers the profile. Updater configuration runs last. A failure there, other than
    /// cancellation, is logged and reported without undoing the install.
    /// </summary>
    async Task SyncAsync(bool install, CancellationToken token)
    {
        // state.json in the instance holds the sync state that ModSyncService compares against.
        // The service is disposed when the method returns.
        using var sync = new ModSyncService("minecraft", Path.Combine(Instance, "state.json"));
        _status.Text = "Manifest wird geprüft…";
        var manifest = await sync.GetManifestAsync(_manifest.Text.Trim(), token);
        // Rejects a manifest for another version before anything is changed, for example a 1.21.4
        // manifest while 26.3 is selected.
        if (manifest.GameVersion != Version) throw new InvalidDataException("Die Minecraft-Version des Manifests passt nicht zum gewählten Profil.");
        var mods = Path.Combine(Instance, "mods");
        var modsCurrent = sync.IsCurrent(manifest, mods);
        var loaderCurrent = MinecraftPackService.IsLoaderCurrent(Instance, MinecraftRoot, Version, manifest.LoaderVersion);
        if (!install) { _status.Text = $"Modpack {manifest.ModpackVersion}: {(modsCurrent ? "aktuell" : "Update verfügbar")} · NeoForge {manifest.LoaderVersion}: {(loaderCurrent ? "installiert" : "Installation/Wechsel erforderlich")}. „Modpack aktualisieren“ richtet beides ein."; return; }
        // These checks come before the confirmation, so the user is never asked to approve an
        // update that cannot proceed.
        MinecraftSetupService.EnsureLauncherClosed(); MinecraftSetupService.ValidateLauncher(MinecraftRoot);
        if (MessageBox.Show(this, $"Modpack {manifest.ModpackVersion} und NeoForge-Profil {manifest.LoaderVersion} übernehmen?\n\nMinecraft und Launcher müssen geschlossen sein. Geänderte Mods werden ersetzt und vorher gesichert; der passende Loader und das Launcher-Profil werden automatisch eingerichtet.", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        using var setup = new MinecraftSetupService(Path.Combine(LauncherPaths.Root, "Tools"));
        var status = new Progress<string>(message => _status.Text = message);
        var java = await setup.EnsureLoaderAsync(MinecraftRoot, Version, manifest.LoaderVersion, status, token);
        if (!modsCurrent) await sync.SynchronizeAsync(new Uri(_manifest.Text.Trim()), manifest, mods, true, new Progress<int>(value => _progress.Value = value), token);
        // RegisterAsync reads both files later, so a plain re-registration reuses this loader id
        // and java path.
        SettingsStore.WriteAtomically(Path.Combine(Instance, "loader-profile.txt"), manifest.LoaderVersion);
        SettingsStore.WriteAtomically(Path.Combine(Instance, "java-path.txt"), java);
        MinecraftSetupService.RegisterProfile(MinecraftRoot, Instance, Version, manifest.LoaderVersion, ProfileTitle, java);
        try { var ferium = await setup.EnsureFeriumAsync(status, token); await setup.ConfigureFeriumAsync(ferium, Instance, Version, ProfileTitle, status, token); }
        catch (Exception exception) when (exception is not OperationCanceledException) { LauncherLogger.Error("Release installiert, Ferium-Erfassung fehlgeschlagen.", exception); _status.Text = "Modpack und Launcher-Profil aktualisiert. Ferium konnte nicht aktualisiert werden; Details im Log. Erneutes Aktualisieren versucht die Erfassung erneut."; return; }
        _status.Text = $"Modpack {manifest.ModpackVersion}, NeoForge {manifest.LoaderVersion} und Launcher-Profil sind aktuell.";
    }
    /// <summary>
    /// Throws when the id is not usable for this root and version. RegisterAsync relies on that
    /// exception to skip candidates.
    /// </summary>
    void EnsureLoader(string id) => MinecraftSetupService.ValidateLoader(MinecraftRoot, Version, id);
    /// <summary>
    /// Follows the same install sequence as SyncAsync with install true. The difference is that the
    /// launcher checks and the confirmation come before the manifest is fetched, and
    /// GetInstallerVersion is called on the loader version before any download starts.
    /// </summary>
    async Task SetupAsync(CancellationToken token)
    {
        MinecraftSetupService.EnsureLauncherClosed(); MinecraftSetupService.ValidateLauncher(MinecraftRoot);
        if (MessageBox.Show(this, "„" + ProfileTitle + "“ auf diesem PC einrichten?\n\nMinecraft muss geschlossen sein. Java, NeoForge und Ferium werden heruntergeladen. Nur der Mods-Ordner der eigenen Selvotia-Instanz wird aktualisiert und vorher gesichert. Bestehende Installationen bleiben erhalten.", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
        using var sync = new ModSyncService("minecraft", Path.Combine(Instance, "state.json"));
        _status.Text = "Veröffentlichtes Modpack wird geprüft…";
        var manifest = await sync.GetManifestAsync(_manifest.Text.Trim(), token);
        if (manifest.GameVersion != Version) throw new InvalidDataException("Das Modpack passt nicht zur ausgewählten Welt.");
        MinecraftSetupService.GetInstallerVersion(manifest.LoaderVersion);
        using var setup = new MinecraftSetupService(Path.Combine(LauncherPaths.Root, "Tools"));
        var status = new Progress<string>(message => _status.Text = message);
        var java = await setup.EnsureLoaderAsync(MinecraftRoot, Version, manifest.LoaderVersion, status, token);
        var mods = Path.Combine(Instance, "mods");
        // A fresh instance is never current, so the first setup always syncs. Running it again
        // downloads only when the state differs.
        if (!sync.IsCurrent(manifest, mods)) await sync.SynchronizeAsync(new Uri(_manifest.Text.Trim()), manifest, mods, true, new Progress<int>(value => _progress.Value = value), token);
        SettingsStore.WriteAtomically(Path.Combine(Instance, "loader-profile.txt"), manifest.LoaderVersion);
        SettingsStore.WriteAtomically(Path.Combine(Instance, "java-path.txt"), java);
        MinecraftSetupService.RegisterProfile(MinecraftRoot, Instance, Version, manifest.LoaderVersion, ProfileTitle, java);
        try { var ferium = await setup.EnsureFeriumAsync(status, token); await setup.ConfigureFeriumAsync(ferium, Instance, Version, ProfileTitle, status, token); }
        catch (Exception exception) when (exception is not OperationCanceledException) { LauncherLogger.Error("Einrichtung abgeschlossen, optionale Ferium-Erfassung fehlgeschlagen.", exception); _status.Text = "Einrichtung abgeschlossen: „" + ProfileTitle + "“. Java, NeoForge, Modpack und Servereintrag sind eingerichtet. Ferium konnte nicht alle Mods erfassen (z. B. eigene Server-Mods); Details im Log. Du kannst Minecraft jetzt starten."; return; }
        _status.Text = "Einrichtung abgeschlossen: „" + ProfileTitle + "“. Ferium, Java, NeoForge und Servereintrag sind eingerichtet. Jetzt den Minecraft-Launcher öffnen und dieses Profil starten.";
    }
    /// <summary>
    /// Registers the launcher profile without downloading anything. The loader id starts as the
    /// lastVersionId of this version's own profile entry. loader-profile.txt overrides it when
    /// present. If the id is still blank, the first profile whose lastVersionId starts with
    /// "neoforge-" and passes EnsureLoader is used. Candidates that fail with IOException,
    /// InvalidDataException or KeyNotFoundException are skipped. A saved java path is passed along
    /// when present, otherwise null.
    /// </summary>
    Task RegisterAsync(CancellationToken token)
    {
        // Checks run in order. A missing mods folder, a missing or unparsable
        // launcher_profiles.json, or a missing profiles object each throw before any choice is
        // made. The chosen loader is validated once more before the user is asked.
        token.ThrowIfCancellationRequested(); MinecraftSetupService.EnsureLauncherClosed(); MinecraftSetupService.ValidateLauncher(MinecraftRoot); if (!Directory.Exists(Path.Combine(Instance, "mods"))) throw new InvalidOperationException("Bitte zuerst lokal übernehmen oder das Modpack installieren."); var config = JsonNode.Parse(File.ReadAllText(Path.Combine(MinecraftRoot, "launcher_profiles.json")))?.AsObject() ?? throw new InvalidDataException("Launcher-Profile konnten nicht gelesen werden."); var profiles = config["profiles"]?.AsObject() ?? throw new InvalidDataException("profiles fehlt in der Launcher-Konfiguration."); var existing = profiles["smarthome-" + Version]?.AsObject(); var loader = existing?["lastVersionId"]?.GetValue<string>(); var savedLoaderPath = Path.Combine(Instance, "loader-profile.txt"); if (File.Exists(savedLoaderPath)) loader = File.ReadAllText(savedLoaderPath).Trim(); if (string.IsNullOrWhiteSpace(loader)) { foreach (var item in profiles) { var candidate = item.Value?["lastVersionId"]?.GetValue<string>(); if (candidate is null || !candidate.StartsWith("neoforge-", StringComparison.Ordinal)) continue; try { EnsureLoader(candidate); loader = candidate; break; } catch (Exception exception) when (exception is IOException or InvalidDataException or KeyNotFoundException) { } } } if (string.IsNullOrWhiteSpace(loader)) throw new InvalidOperationException("Kein passendes lokales NeoForge-Profil gefunden. Bitte NeoForge zuerst im offiziellen Launcher einrichten."); EnsureLoader(loader);
        // Declining here leaves everything unchanged, since only reads and validation have
        // happened so far.
        if (MessageBox.Show(this, "Bitte Minecraft vollständig schließen, bevor die Serverliste ergänzt wird. Ist das Spiel geschlossen?", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return Task.CompletedTask;
        var savedJavaPath = Path.Combine(Instance, "java-path.txt"); MinecraftSetupService.RegisterProfile(MinecraftRoot, Instance, Version, loader, ProfileTitle, File.Exists(savedJavaPath) ? File.ReadAllText(savedJavaPath).Trim() : null);
        _status.Text = $"Profil „{ProfileTitle}“ eingerichtet. Server {MinecraftServers.Address(Version)} steht im Spiel unter Mehrspieler bereit.";
        return Task.CompletedTask;
    }
    /// <summary>
    /// updateStatus is false when called after a RunAsync action, so the list is refreshed while
    /// the action's own status message stays visible.
    /// </summary>
    void RefreshMods(bool updateStatus = true)
    {
        // The list shows file names sorted with the default string comparer. An instance without a
        // mods folder gives an empty list and a count of 0.
        _mods.Items.Clear(); var modsDir = Path.Combine(Instance, "mods"); if (Directory.Exists(modsDir)) _mods.Items.AddRange(Directory.GetFiles(modsDir, "*.jar").Select(Path.GetFileName).OrderBy(name => name).Cast<object>().ToArray()); if (updateStatus) _status.Text = $"{WorldTitle} · {_mods.Items.Count} Mods · {Instance}\nNeuer PC: „Auf diesem PC einrichten“. Vorhandene Mods: „Lokal übernehmen“. Die Welt selbst wird nicht mitgeliefert.";
    }
}
