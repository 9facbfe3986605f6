/*
 * Manages a modpack draft that is kept apart from the players' installation. Each button runs one
 * async step through Add, which blocks re-entry, disables the inputs, passes a shared cancellation
 * token and reports failures in the status label and a message box. The steps are meant to run in
 * order: create the draft, add or update mods, install a loader, register a test profile, then
 * export. The later steps read loader-profile.txt and java-path.txt, which InstallLoaderAsync
 * writes into the draft. Closing the form while a step runs cancels that step instead of closing.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace WeldeLor;

internal sealed class MinecraftPackForm : Form
{
    private readonly string _source, _draft, _version, _root, _title;
    private readonly TextBox _identifiers = new() { Dock = DockStyle.Top };
    /// <summary>
    /// The DropDown style lets the user type a full loader ID that is not in the fetched list.
    /// </summary>
    private readonly ComboBox _loader = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDown };
    private readonly TextBox _release = new() { Dock = DockStyle.Top, Text = "1.0.1" };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new(800, 0) };
    private readonly FlowLayoutPanel _buttons = new() { AutoSize = true, Dock = DockStyle.Top };
    /// <summary>
    /// One token source serves the form's whole lifetime: once it is cancelled, every later action
    /// sees a cancelled token, which is why the status text asks the user to reopen the window.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Set and cleared only on the UI thread by the click handler in Add, so it needs no locking.
    /// </summary>
    private bool _busy;

    internal MinecraftPackForm(string source, string root, string version, string title)
    {
        _source = source; _root = root; _version = version; _title = title;
        // The draft is per version, for example version "1.21.1" gives
        // Root\MinecraftDrafts\1.21.1, so reopening the form for the same version reuses the
        // existing draft.
        _draft = Path.Combine(LauncherPaths.Root, "MinecraftDrafts", version);
        Text = $"Modpack verwalten – {title}";
        ClientSize = new(880, 570);
        AutoScroll = true;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10f);
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new(20), ColumnCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new(800, 0), Text = "VERWALTUNG / TESTENTWURF\nÄnderungen betreffen nur einen separaten Entwurf. Vor Veröffentlichung Spielstart, Abhängigkeiten und Serverkompatibilität prüfen. Keine automatische Serveraktualisierung." });
        layout.Controls.Add(new Label { AutoSize = true, Text = "Mods hinzufügen: Modrinth-Slug/ID, CurseForge-ID oder GitHub owner/repo (mit Leerzeichen getrennt)" });
        layout.Controls.Add(_identifiers);
        layout.Controls.Add(new Label { AutoSize = true, Text = "NeoForge-Profil (Liste abrufen oder vollständige neoforge-… ID eingeben)" });
        layout.Controls.Add(_loader);
        layout.Controls.Add(new Label { AutoSize = true, Text = "Neue Modpack-Version für den Export" });
        layout.Controls.Add(_release);
        layout.Controls.Add(_buttons);
        layout.Controls.Add(_status);
        Controls.Add(layout);

        Add("Entwurf erstellen", CreateAsync);
        Add("Mods hinzufügen + aktualisieren", token => UpdateAsync(true, token));
        Add("Mod-Updates laden", token => UpdateAsync(false, token));
        Add("Manuelle Änderungen neu erfassen", RescanAsync);
        Add("NeoForge-Versionen abrufen", LoadVersionsAsync);
        Add("NeoForge für Entwurf installieren", InstallLoaderAsync);
        Add("Testprofil einrichten", RegisterTestAsync);
        Add("Release exportieren", ExportAsync);
        Add("Entwurfsordner öffnen", _ => {
            if (!Directory.Exists(_draft)) throw new IOException("Bitte zuerst einen Entwurf erstellen.");
            using var process = Process.Start(new ProcessStartInfo(_draft) { UseShellExecute = true });
            return Task.CompletedTask;
        });

        // The loader is preselected from the draft's file when a draft exists, otherwise from the
        // source pack.
        var loaderFile = Path.Combine(Directory.Exists(_draft) ? _draft : source, "loader-profile.txt");
        if (File.Exists(loaderFile)) _loader.Text = File.ReadAllText(loaderFile).Trim();
        _status.Text = $"Entwurf: {_draft}\nDu kannst JARs auch im Entwurfsordner manuell hinzufügen oder entfernen. Nicht den Spieler-Mods-Ordner bearbeiten.";
        LauncherTheme.Apply(this, Color.FromArgb(46, 204, 113));
        // While a step runs, closing is refused and the token is cancelled; the user must close
        // again after the step has unwound.
        FormClosing += (_, e) => { if (_busy) { e.Cancel = true; _cancel.Cancel(); _status.Text = "Vorgang wird abgebrochen. Danach das Fenster erneut schließen."; } };
        // The token source is disposed only after the form has closed, so no handler can reach it
        // afterwards.
        FormClosed += (_, _) => _cancel.Dispose();
    }

    private void Add(string text, Func<CancellationToken, Task> action)
    {
        var button = new Button { Text = text, AutoSize = true, Margin = new(3, 6, 3, 6) };
        // An async void handler: every exception is caught inside, so none escapes to the message
        // loop.
        button.Click += async (_, _) =>
        {
            // This guards against a second click that arrives before the controls are disabled.
            if (_busy) return;
            _busy = true; _buttons.Enabled = _loader.Enabled = _release.Enabled = _identifiers.Enabled = false;
            // OperationCanceledException is caught first because the general Exception handler
            // would otherwise swallow it as a failure.
            try { await action(_cancel.Token); }
            catch (OperationCanceledException) { _status.Text = "Abgebrochen. Fenster schließen und neu öffnen, um fortzufahren."; }
            catch (Exception ex) { LauncherLogger.Error("Modpack-Verwaltung fehlgeschlagen.", ex); _status.Text = ex.Message; MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { _busy = false; _buttons.Enabled = _loader.Enabled = _release.Enabled = _identifiers.Enabled = true; }
        };
        _buttons.Controls.Add(button);
    }

    /// <summary>
    /// Each action creates and disposes its own setup service, rooted in the Tools folder.
    /// </summary>
    private MinecraftSetupService Setup() => new(Path.Combine(LauncherPaths.Root, "Tools"));
    /// <summary>
    /// Progress&lt;string&gt; is created on the UI thread and captures its context, so reports from
    /// background work update the label safely.
    /// </summary>
    private IProgress<string> Status() => new Progress<string>(text => _status.Text = text);

    private async Task CreateAsync(CancellationToken token)
    {
        using var setup = Setup();
        await MinecraftPackService.CreateDraftAsync(_source, _draft, _version, $"Test – {_title}", setup, Status(), token);
        _status.Text = $"Entwurf erstellt: {_draft}";
    }

    private async Task UpdateAsync(bool add, CancellationToken token)
    {
        // This runs before the confirmation dialog; if it throws, Add shows the message and
        // nothing changes.
        MinecraftSetupService.EnsureLauncherClosed();
        if (MessageBox.Show(this, "Minecraft einschließlich des TEST-Profils vollständig schließen. Der Entwurf wird gesichert und aktualisiert. Fortfahren?", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        // When add is false, an empty list is passed, so only mods already in the draft are
        // updated.
        var identifiers = add ? MinecraftPackService.ParseIdentifiers(_identifiers.Text) : Array.Empty<string>();
        using var setup = Setup();
        await MinecraftPackService.UpdateDraftAsync(_draft, identifiers, setup, Status(), token);
        _status.Text = "Entwurf aktualisiert und vorheriger Stand gesichert. Abhängigkeiten und Teststart vor Freigabe prüfen.";
    }

    private async Task LoadVersionsAsync(CancellationToken token)
    {
        var selected = _loader.Text;
        var versions = await MinecraftPackService.GetLoaderVersionsAsync(_version, token);
        // The previous text is restored after the items are replaced, so fetching the list never
        // changes the chosen loader.
        _loader.Items.Clear(); _loader.Items.AddRange(versions); _loader.Text = selected;
        _status.Text = $"{versions.Length} NeoForge-Versionen gefunden. Gewünschte Version bewusst auswählen; Beta-Versionen sind gekennzeichnet.";
    }
    private async Task RescanAsync(CancellationToken token)
    {
        if (!Directory.Exists(Path.Combine(_draft, "mods"))) throw new IOException("Bitte zuerst einen Entwurf erstellen.");
        using var setup = Setup();
        var cli = await setup.EnsureFeriumAsync(Status(), token);
        var configuration = Path.Combine(_draft, "ferium.json");
        // The random GUID suffix keeps repeated rescans from overwriting earlier backups of the
        // configuration.
        if (File.Exists(configuration)) File.Copy(configuration, configuration + ".backup-" + Guid.NewGuid().ToString("N"));
        await setup.ConfigureFeriumAsync(cli, _draft, _version, $"TEST – {_title}", Status(), token);
        _status.Text = "Aktive JARs neu erfasst. Manuell entfernte Mods werden bei späteren Updates nicht aus der alten Liste wieder hinzugefügt.";
    }

    private async Task InstallLoaderAsync(CancellationToken token)
    {
        if (!Directory.Exists(_draft)) throw new IOException("Bitte zuerst einen Entwurf erstellen.");
        MinecraftSetupService.EnsureLauncherClosed();
        var loader = _loader.Text.Trim();
        using var setup = Setup();
        var java = await setup.EnsureLoaderAsync(_root, _version, loader, Status(), token);
        // These files are written only after EnsureLoaderAsync completes, so they record a loader
        // that was actually installed; RegisterTestAsync and ExportAsync compare the selection
        // against them.
        SettingsStore.WriteAtomically(Path.Combine(_draft, "loader-profile.txt"), loader);
        SettingsStore.WriteAtomically(Path.Combine(_draft, "java-path.txt"), java);
        _status.Text = "Loader für den Testentwurf installiert. Das Spielerprofil wurde nicht verändert.";
    }
    private Task RegisterTestAsync(CancellationToken token)
    {
        // This step runs synchronously. If the loader was never installed, ReadAllText throws, and
        // Add reports the error.
        token.ThrowIfCancellationRequested();
        var loader = File.ReadAllText(Path.Combine(_draft, "loader-profile.txt")).Trim();
        // Prevents registering a profile for a loader that was selected but never installed into
        // the draft.
        if (loader != _loader.Text.Trim()) throw new InvalidOperationException("Bitte zuerst den ausgewählten NeoForge-Loader für den Entwurf installieren.");
        var java = File.ReadAllText(Path.Combine(_draft, "java-path.txt")).Trim();
        // The profile ID is derived from the version, for example "1.21.1" gives
        // "zalmemex-test-1.21.1", so each version has one test profile.
        MinecraftSetupService.RegisterNamedProfile(_root, _draft, _version, loader, $"TEST – {_title}", java, $"zalmemex-test-{_version}");
        _status.Text = "Separates TEST-Profil eingerichtet. Im offiziellen Launcher starten. Vor Tests mit kopierten Welten immer Backups anlegen!";
        return Task.CompletedTask;
    }

    private async Task ExportAsync(CancellationToken token)
    {
        var loader = _loader.Text.Trim();
        // Validation and the check against the installed loader happen before any dialog is shown.
        MinecraftSetupService.ValidateLoader(_root, _version, loader);
        if (File.ReadAllText(Path.Combine(_draft, "loader-profile.txt")).Trim() != loader) throw new InvalidOperationException("Bitte den ausgewählten Loader zuerst im Entwurf installieren und testen.");
        if (MessageBox.Show(this, "Wurde der Entwurf getestet?\n\nExportiert werden nur aktive Mod-JARs, Manifest und Prüfsummen. Keine Welten, Konten oder persönlichen Einstellungen. Weiterverteilungsrechte prüfen. Client-only Mods nicht ungeprüft auf den Spielserver kopieren.", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        using var picker = new FolderBrowserDialog { Description = "Leeren/neuen Exportordner wählen; danach minecraft/<Version> auf dem Modserver veröffentlichen." };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        var output = picker.SelectedPath;
        var release = _release.Text.Trim();
        // The export runs on the thread pool to keep the UI responsive. The token is checked only
        // before it starts, because ExportRelease receives no token.
        var exported = await Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            return MinecraftPackService.ExportRelease(_draft, output, _version, loader, release);
        }, token);
        _status.Text = $"Release exportiert: {exported}. Noch nicht online! Nach Freigabe auf den Modserver übertragen; Spieler können dann „Modpack aktualisieren“ verwenden.";
    }
}
