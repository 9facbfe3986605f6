/*
 * Builds a resizable help window with four tabs of read-only German instructions, then applies the
 * shared dark theme to it. The constructor creates one TabControl and calls AddPage once per
 * topic, so the call order is the tab order. AddPage puts each text into its own RichTextBox, with
 * the heading set in bold above the body. The theme is applied last so that its recursive pass
 * reaches every tab page and text box.
 */
namespace WeldeLor;

internal sealed class GuideForm : Form
{
    public GuideForm()
    {
        Text = "Selvotia • Anleitung";
        // CenterParent takes effect when the form is shown with an owner, for example through
        // ShowDialog(owner).
        StartPosition = FormStartPosition.CenterParent;
        // ClientSize sets the inner area to 850 by 650. MinimumSize limits the outer window,
        // border included, so that text is not squeezed too far. Longer text scrolls instead.
        ClientSize = new Size(850, 650);
        MinimumSize = new Size(650, 450);
        // Child controls that don't set their own font, such as the tab headers, inherit this one.
        Font = new Font("Segoe UI", 11);

        // For a TabControl, Padding is a Point. It adds 16 pixels of horizontal and 8 of vertical
        // space around each tab's title text.
        TabControl tabs = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Point(16, 8)
        };

        // Each call passes the tab title, a bold heading and the body text. Inside a body,
        // "\r\n\r\n" separates paragraphs with a blank line.
        AddPage(tabs, "Minecraft starten", "Minecraft auf einem neuen PC",
            "1. Installiere den offiziellen Minecraft-Launcher, melde dich an und starte Minecraft Java einmal. Schließe danach Minecraft und den offiziellen Launcher vollständig.\r\n\r\n" +
            "2. Wähle im Selvotia-Launcher „Minecraft“ und die richtige Welt: „Aktuelle Welt — Minecraft 26.3“ oder „Jonas & Lena – Alte Welt — Minecraft 1.21.4“.\r\n\r\n" +
            "3. Klicke „Auf diesem PC einrichten“. Die Anwendung lädt das veröffentlichte Modpack, die passende Java-Version und NeoForge, richtet ein eigenes Launcher-Profil ein und ergänzt die Serverliste. Anmeldung und Spielbesitz bleiben beim offiziellen Launcher.\r\n\r\n" +
            "4. Lass Ferium-Auto-Update für den gemeinsamen Server ausgeschaltet. Klicke „Minecraft-Launcher öffnen“, wähle dort das nach der Welt benannte Selvotia-Profil und starte es.\r\n\r\n" +
            "5. Öffne im Spiel „Mehrspieler“ und wähle den eingetragenen Server. Aktuelle Welt: minecraft.gameserver.example:25566. Alte Welt: minecraft.gameserver.example:25565.\r\n\r\n" +
            "Vor späteren Spielterminen: „Update prüfen“ fragt den veröffentlichten Stand ab. „Modpack aktualisieren“ installiert ihn einschließlich des passenden Loaders und Launcher-Profils. Minecraft und Launcher vorher schließen.");

        // Only the heading is bold. The button names at the start of each paragraph here stay in
        // the normal font, because AddPage styles just the heading.
        AddPage(tabs, "Knöpfe & eigene Daten", "Was verändert welcher Knopf?",
            "Auf diesem PC einrichten\r\n" +
            "Vollständige Einrichtung der gewählten Welt. Vorhandene Mods in dieser Selvotia-Instanz werden bei Bedarf ersetzt und gesichert.\r\n\r\n" +
            "Lokal übernehmen\r\n" +
            "Kopiert Mod-JARs aus einer passenden vorhandenen lokalen Instanz. Quelle, Welten und persönliche Einstellungen werden nicht kopiert oder verändert. Eine bestehende Selvotia-Zielinstanz wird nicht überschrieben.\r\n\r\n" +
            "Update prüfen / Modpack aktualisieren\r\n" +
            "Prüft beziehungsweise installiert das veröffentlichte Client-Modpack. Der gesamte Mods-Ordner der gewählten Selvotia-Instanz wird beim Update ersetzt; eigene zusätzliche Mods dort werden zuvor gesichert.\r\n\r\n" +
            "Launcher-Profil einrichten\r\n" +
            "Legt das feste Profil dieser Welt an oder aktualisiert es. Keine Profil-Duplikate. Die bestehende Launcher-Konfiguration und Änderungen an der Serverliste werden gesichert.\r\n\r\n" +
            "Modpack verwalten (Testentwurf)\r\n" +
            "Erweiterte Bearbeitung eigener Modpack-Zusammenstellungen. Für den normalen Serverbeitritt den veröffentlichten Modpackstand verwenden.\r\n\r\n" +
            "Eigene Instanzen liegen unter %LOCALAPPDATA%\\WeldeLor\\Minecraft\\26.3 beziehungsweise 1.21.4. Andere Minecraft-Installationen und deren Welten bleiben erhalten. Launcher-Logs und Modpack-Backups liegen unter %LOCALAPPDATA%\\WeldeLor. Ferium-Backups liegen neben dem jeweiligen mods-Ordner.");

        // The body text mixes plain paragraphs with section names on lines of their own, laid out
        // the same way as the previous page.
        AddPage(tabs, "Ferium & Server-Updates", "Gemeinsam auf demselben Modstand bleiben",
            "Für den gemeinsamen Server: Auto-Update AUS und „Modpack aktualisieren“ verwenden. „Update prüfen“ sucht ausschließlich nach eurem veröffentlichten Modpack, nicht nach neuen Einzelmods.\r\n\r\n" +
            "Der Betreiber aktualisiert und testet zuerst die Server-Mods und veröffentlicht anschließend das dazu passende Client-Modpack. Manche Mods gehören nur auf den Client oder nur auf den Server. Der Client-Launcher aktualisiert keinen laufenden Spielserver.\r\n\r\n" +
            "Ferium einrichten / neu erfassen\r\n" +
            "Erstellt oder ersetzt die separate ferium.json dieser Welt und erfasst die installierten Mods. Es entsteht kein zusätzliches Profil pro Klick. Es wird noch kein Mod-Upgrade ausgeführt.\r\n\r\n" +
            "Einmal mit Ferium aktualisieren\r\n" +
            "Sucht eigenständig neuere Mods für Minecraft-Version und NeoForge. Diese können vom Serverstand abweichen und den Beitritt verhindern. Vorherige Mods werden gesichert.\r\n\r\n" +
            "Auto-Update einrichten & einschalten\r\n" +
            "Erfasst zuerst erfolgreich das Ferium-Profil. Danach läuft vor „Minecraft-Launcher öffnen“ in dieser Anwendung ein Ferium-Update. Direkter Start des offiziellen Launchers führt kein Update aus. Ohne gespeicherte Auswahl ist Auto-Update aus.\r\n\r\n" +
            "Auto-Update ausschalten\r\n" +
            "Beendet die automatische Aktualisierung für die gewählte Welt; manuelle Updates und die Ferium-Einrichtung bleiben verfügbar.\r\n\r\n" +
            "Ferium-Einrichtung entfernen\r\n" +
            "Schaltet Auto-Update aus und löscht nur die Ferium-Konfiguration dieser Welt. Mods, Welten, Backups und Launcher-Profil bleiben erhalten. Es gibt keine Windows-Aufgaben oder Hintergrundjobs zu löschen. Eine spätere Modpack-Einrichtung kann Ferium wieder einrichten, ohne Auto-Update einzuschalten.");

        // This last page ends with two web addresses. They appear as plain text, because AddPage
        // turns off URL detection.
        AddPage(tabs, "Probleme & 7 Days", "Wenn etwas nicht funktioniert",
            "Minecraft-Update oder Einrichtung blockiert\r\n" +
            "Minecraft, den offiziellen Launcher und laufende Java-Anwendungen schließen. Danach erneut versuchen. Es werden keine Prozesse automatisch beendet.\r\n\r\n" +
            "Server meldet unpassende Mods\r\n" +
            "Richtige Welt prüfen, Ferium-Auto-Update ausschalten und „Modpack aktualisieren“ ausführen. Danach das richtige Selvotia-Profil im offiziellen Launcher wählen.\r\n\r\n" +
            "Ferium erkennt nicht alle Mods\r\n" +
            "Keine beliebigen JARs erzwingen. Ein veröffentlichtes Modpack kann unabhängig von Ferium verwendet werden. Bei Problemen Fehlermeldung und Launcher-Log an den Betreiber geben.\r\n\r\n" +
            "Download nicht verfügbar\r\n" +
            "Verbindung und Manifest-Adresse prüfen. Der Betreiber muss Manifest und ZIP für die ausgewählte Version veröffentlicht haben.\r\n\r\n" +
            "7 Days to Die\r\n" +
            "In der Spielauswahl „7 Days to Die“ öffnen, Spielpfad und benötigten Steam-Zweig prüfen und das Spiel schließen. „Aktualisieren und Spiel starten“ installiert das Modpack und startet das Spiel. Server im normalen Serverbrowser auswählen.\r\n\r\n" +
            "Bei direkter Installation ersetzt das Modpack den Mods-Ordner der gewählten 7-Days-Installation und sichert vorhandene Mods unter %LOCALAPPDATA%\\WeldeLor\\Backups. Der alternative Profilmodus verwendet einen getrennten UserDataFolder und erfordert den Start über diesen Launcher.\r\n\r\n" +
            "Weitere Anleitungen: https://mods.gameserver.example/minecraft-anleitung.html und https://mods.gameserver.example/anleitung.html. Diese integrierte Anleitung funktioniert auch ohne Internet.");

        // The tabs must be in Controls before the theme runs; otherwise LauncherTheme.Apply would
        // not recurse into them.
        Controls.Add(tabs);
        // The accent colour only affects Buttons, and this form has none. So here only the
        // background and text colours take effect.
        LauncherTheme.Apply(this, Color.MediumSeaGreen);
    }

    /// <summary>
    /// Wraps one topic in a padded TabPage and appends it to the end of the tab list, so tabs
    /// appear in the order AddPage is called.
    /// </summary>
    private static void AddPage(TabControl tabs, string title, string heading, string text)
    {
        // The 16-pixel page padding keeps the text off the tab page's edges.
        TabPage page = new(title) { Padding = new Padding(16) };
        // ReadOnly stops editing but still allows selecting and copying text. DetectUrls set to
        // false keeps addresses from turning into clickable links. Trim removes whitespace at the
        // start and end of the body, so no blank lines trail it.
        RichTextBox box = new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            DetectUrls = false,
            Font = new Font("Segoe UI", 11),
            Text = heading + "\n\n" + text.Trim(),
            ScrollBars = RichTextBoxScrollBars.Vertical
        };
        // Text must be set before this step. Selecting the first heading.Length characters works
        // because the heading is the start of Text. A heading with a line break would still be
        // counted correctly, since the join uses "\n" and the RichTextBox normalises line ends.
        box.Select(0, heading.Length);
        // Makes the selected heading range bold by building a bold font from the box's own font.
        box.SelectionFont = new Font(box.Font, FontStyle.Bold);
        // Collapses the selection to the start. The heading does not show as highlighted, and the
        // caret sits at the top of the text.
        box.Select(0, 0);
        page.Controls.Add(box);
        tabs.TabPages.Add(page);
    }
}
