/*
 * Gives the app's buttons and list the same theme colours, fonts and cursors by setting them in
 * each constructor, so callers only add text, size and columns. The navigation button paints
 * itself entirely: it picks a background from its active and hover state, then draws an icon
 * column and a label.
 */
namespace ClientApp;

/// <summary>扁平按钮：细边框，手型光标</summary>
internal class CFlatButton : Button
{
    public CFlatButton()
    {
        FlatStyle = FlatStyle.Flat;
        // With a flat style this colour replaces the 3D edge as the one-pixel border.
        FlatAppearance.BorderColor = CTheme.Border;
        ForeColor = CTheme.TextPrimary;
        Font      = CTheme.FontMain;
        Cursor    = Cursors.Hand;
    }
}

/// <summary>左侧导航按钮：图标 + 文字，激活时淡粉底和左侧红条</summary>
internal class CNavButton : Button
{
    /// <summary>
    /// Set by mouse enter and leave; it only changes the background while the button is not active.
    /// </summary>
    bool _hover;
    public string IconText { get; set; } = "";
    public bool   IsActive { get; set; }

    public CNavButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        Font   = CTheme.FontMain;
    }

    /// <summary>
    /// Invalidate forces an OnPaint so the hover background shows at once.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { _hover = true;  Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs pe)
    {
        var g = pe.Graphics;
        // Background priority is active first, then hover, then the normal panel colour.
        g.Clear(IsActive ? CTheme.NavActiveBg : _hover ? CTheme.BgHover : CTheme.BgPanel);
        // Active buttons get a 4-pixel accent bar inset 8 pixels at top and bottom, so a
        // 40-pixel-tall button gets a bar from y 8 to y 32.
        if (IsActive)
            using (var b = new SolidBrush(CTheme.Accent)) g.FillRectangle(b, 0, 8, 4, Height - 16);
        var color = IsActive ? CTheme.Accent : CTheme.TextPrimary;
        // Icon text sits in a 28-pixel column starting at x 16, and the label starts at x 48, so
        // the two never overlap.
        TextRenderer.DrawText(g, IconText, Font, new Rectangle(16, 0, 28, Height), color, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(48, 0, Width - 48, Height), color, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>列表：详细视图，整行选中（列由调用方添加）</summary>
internal class CDarkListView : ListView
{
    public CDarkListView()
    {
        View          = View.Details;
        FullRowSelect = true;
        // Keeps the selected row highlighted after the list loses focus.
        HideSelection = false;
        BorderStyle   = BorderStyle.None;
        BackColor     = CTheme.BgCard;
        ForeColor     = CTheme.TextPrimary;
        Font          = CTheme.FontMain;
    }
}
