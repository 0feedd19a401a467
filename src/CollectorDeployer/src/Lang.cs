/*
 * Gives each UI string in Simplified Chinese or English, checking Localization.isZHCN every time a
 * property is read, so a change of game language takes effect at once.
 */
namespace CollectorDeployer
{
    internal static class Lang
    {
        public static string TipTitle { get { return T("部署轨道采集器", "Deploy Orbital Collectors"); } }
        public static string GalaxyTipTitle { get { return T("全银河部署轨道采集器", "Deploy Orbital Collectors on All Gas Giants"); } }

        // 游戏语言为中文时用中文,否则用英文
        public static string T(string zh, string en)
        {
            return Localization.isZHCN ? zh : en;
        }
    }
}
