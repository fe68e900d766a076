/*
 * Enables visual styles and GDI text rendering for controls; it must run before any window is
 * created.
 */
namespace ClientApp;

/// <summary>Windows Forms 启动配置（新版 .NET 会自动生成此类）</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
