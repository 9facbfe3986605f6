/*
 * Shows the starting window: two large card buttons each open one game's form as a modal dialog,
 * and a button below them opens the help guide. The shared theme is applied after all controls are
 * added.
 */
namespace WeldeLor;

internal sealed class GameSelectionForm : Form
{
    public GameSelectionForm()
    {
        Text = "Selvotia • Game Hub"; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(900, 440); MinimumSize = new Size(760, 450);
        Font = new Font("Segoe UI", 11);
        // Two equal 50% columns; the rows hold the title and intro text, both spanning both
        // columns, then the two cards side by side, then the guide button.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(32), ColumnCount = 2, RowCount = 4 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var title = new Label { Text = "SELVOTIA / GAME HUB", AutoSize = true, Font = new Font(Font.FontFamily, 23, FontStyle.Bold), Margin = new Padding(0, 0, 0, 12) };
        panel.Controls.Add(title, 0, 0); panel.SetColumnSpan(title, 2);
        var text = new Label { Text = "Wähle dein Spiel. Deine Modpacks bleiben sauber getrennt.", AutoSize = true, Margin = new Padding(0, 0, 0, 28) };
        panel.Controls.Add(text, 0, 1); panel.SetColumnSpan(text, 2);
        var sdtd = Card("7 DAYS TO DIE\n\nSurvival · Mods · Steam", System.Drawing.Color.Coral);
        var mc = Card("MINECRAFT\n\nKreativität · Mods · NeoForge", System.Drawing.Color.MediumSeaGreen);
        // Each click builds a new form, and OpenGame disposes it once its dialog closes.
        sdtd.Click += (_, _) => OpenGame(new MainForm());
        mc.Click += (_, _) => OpenGame(new MinecraftForm());
        panel.Controls.Add(sdtd, 0, 2); panel.Controls.Add(mc, 1, 2);
        var guide = new Button
        {
            Text = "Anleitung & Hilfe",
            AutoSize = true,
            Padding = new Padding(8),
            Margin = new Padding(8)
        };
        guide.Click += (_, _) =>
        {
            using var form = new GuideForm();
            // The guide form is disposed by the using declaration when the handler returns after
            // the dialog closes.
            form.ShowDialog(this);
        };
        panel.Controls.Add(guide, 0, 3);
        panel.SetColumnSpan(guide, 2);
        Controls.Add(panel);
        LauncherTheme.Apply(this, System.Drawing.Color.SlateGray);
        // The border colours are assigned after LauncherTheme.Apply, so they are the last values
        // set on the cards.
        sdtd.FlatAppearance.BorderColor = System.Drawing.Color.Coral;
        mc.FlatAppearance.BorderColor = System.Drawing.Color.MediumSeaGreen;
    }

    private static Button Card(string text, System.Drawing.Color accent) => new()
    {
        Text = text, Dock = DockStyle.Fill, MinimumSize = new Size(300, 190), Margin = new Padding(8),
        Font = new Font("Segoe UI", 15, FontStyle.Bold), ForeColor = accent
    };

    /// <summary>
    /// Forms shown with ShowDialog are not disposed when they close, so the using block disposes
    /// the game form once the dialog returns.
    /// </summary>
    private void OpenGame(Form game) { using (game) game.ShowDialog(this); }
}
