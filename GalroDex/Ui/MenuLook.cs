namespace GalroDex.App.Ui;

/// <summary>Context menus in the theme's colors and fonts.</summary>
internal static class MenuLook
{
    public static ContextMenuStrip Menu()
    {
        var p = Theme.P;
        return new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new Colors()) { RoundedEdges = false },
            BackColor = p.Reader,
            ForeColor = p.Ink,
            Font = Theme.FormFont,
            ShowImageMargin = false,
        };
    }

    /// <summary>A menu line; the shortcut is only shown, the window's own keys do the work.</summary>
    public static ToolStripMenuItem Item(string text, Action action, bool enabled = true, string? shortcut = null)
    {
        var item = new ToolStripMenuItem(text) { Enabled = enabled, ForeColor = Theme.P.Ink, ShortcutKeyDisplayString = shortcut };
        item.Click += (_, _) => action();
        return item;
    }

    private sealed class Colors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Theme.P.Reader;
        public override Color MenuBorder => Theme.P.Line;
        public override Color MenuItemBorder => Theme.P.Hover;
        public override Color MenuItemSelected => Theme.P.Hover;
        public override Color SeparatorDark => Theme.P.Line;
        public override Color SeparatorLight => Theme.P.Reader;
        public override Color ImageMarginGradientBegin => Theme.P.Reader;
        public override Color ImageMarginGradientMiddle => Theme.P.Reader;
        public override Color ImageMarginGradientEnd => Theme.P.Reader;
    }
}
