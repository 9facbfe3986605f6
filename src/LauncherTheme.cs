/*
 * Recursively gives a control tree dark colours. Input controls and buttons get a lighter fill,
 * and buttons become flat with an accent-coloured border. Disabled buttons are repainted in grey.
 */
namespace WeldeLor;

internal static class LauncherTheme
{
    public static void Apply(Control root, Color accent)
    {
        root.BackColor = Color.FromArgb(23, 27, 34);
        root.ForeColor = Color.FromArgb(230, 235, 240);

        // Children are themed before the parent's own switch. The parent's type-specific colours
        // only affect that parent itself.
        foreach (Control child in root.Controls) Apply(child, accent);

        switch (root)
        {
            // RichTextBox does not derive from TextBox, so it keeps the base dark colours set
            // above.
            case TextBox or ListBox or ComboBox:
                root.BackColor = Color.FromArgb(36, 42, 52);
                break;
            case Button button:
                button.UseVisualStyleBackColor = false;
                // With mnemonics off, an "&" in a button's text is shown literally. NoPrefix in
                // the paint handler matches this.
                button.UseMnemonic = false;
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = accent;
                button.BackColor = Color.FromArgb(36, 42, 52);
                button.ForeColor = Color.White;
                button.Cursor = Cursors.Hand;
                // Removing the handler before adding it keeps repeated Apply calls from attaching
                // it twice.
                button.Paint -= PaintDisabledButton;
                button.Paint += PaintDisabledButton;
                break;
        }
    }

    /// <summary>
    /// Runs after the default paint, and only for disabled buttons. It fills the inside, inset by 2
    /// pixels so the flat border stays visible, then draws the text centred and wrapped in grey.
    /// </summary>
    private static void PaintDisabledButton(object? sender, PaintEventArgs e)
    {
        if (sender is not Button button || button.Enabled) return;
        var rectangle = Rectangle.Inflate(button.ClientRectangle, -2, -2);
        using SolidBrush brush = new(button.BackColor);
        e.Graphics.FillRectangle(brush, rectangle);
        TextRenderer.DrawText(e.Graphics, button.Text, button.Font, rectangle, Color.FromArgb(170, 180, 192),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }
}
