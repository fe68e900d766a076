/*
 * Holds the client's shared colors and fonts as public static fields, grouped into background,
 * accent, navigation, text, border, status and font sets. The fields are assignable, so a change
 * made anywhere is seen by every later reader. The four Font objects are built once, when the
 * class is first used, and are then shared.
 */
namespace ClientApp;

/// <summary>白粉色主题常量</summary>
internal static class CTheme
{
    // ── 背景 ──
    public static Color BgDark    = Color.FromArgb(240, 242, 246);   // 极浅灰白
    public static Color BgPanel   = Color.FromArgb(250, 251, 253);   // 近白
    public static Color BgCard    = Color.White;                       // 纯白卡片
    public static Color BgHover   = Color.FromArgb(232, 236, 244);   // 浅灰蓝 hover

    // ── 强调色：樱花粉系 ──
    public static Color Accent      = Color.FromArgb(210, 45, 65);   // 主红（按钮/激活态）
    public static Color AccentHover = Color.FromArgb(230, 65, 85);   // 浅红，hover
    /// <summary>
    /// AccentLight and NavActiveBg have identical values.
    /// </summary>
    public static Color AccentLight = Color.FromArgb(255, 235, 238);   // 极淡粉

    // ── 导航激活色 ──
    public static Color NavActiveBg   = Color.FromArgb(255, 235, 238);  // 淡粉白

    // ── 文字 ──
    public static Color TextPrimary = Color.FromArgb(30,  32,  40);   // 近黑
    public static Color TextSecond  = Color.FromArgb(100, 105, 125);   // 深灰
    public static Color TextHint    = Color.FromArgb(170, 175, 190);   // 占位淡灰

    // ── 边框 ──
    public static Color Border = Color.FromArgb(218, 220, 230);

    // ── 状态色 ──
    public static Color Success = Color.FromArgb(30,  160,  90);
    public static Color Warning = Color.FromArgb(200, 130,  20);
    public static Color Danger  = Color.FromArgb(210,  45,  65);

    // ── 字体 ──
    public static Font FontMain  = new Font("微软雅黑", 9.5f);
    public static Font FontSmall = new Font("微软雅黑", 8.5f);
    public static Font FontTitle = new Font("微软雅黑", 11f, FontStyle.Bold);
    /// <summary>
    /// A monospaced font, so the characters of a string line up in columns.
    /// </summary>
    public static Font FontMono  = new Font("Consolas", 9f);
}
