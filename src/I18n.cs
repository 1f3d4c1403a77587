/*
 * Holds the process-wide display language and picks the matching text for it. Every caller passes
 * all three variants and reads Current at call time, so text already built keeps the old language
 * after a switch.
 */
namespace DalriBex.Catering
{
    internal static class Lang
    {
        public const string ZhCN = "zh-CN";
        public const string ZhHK = "zh-HK";
        public const string En = "en";

        public static string Current = ZhCN;

        public static void Use(string code)
        {
            // Any code other than the two known alternatives, null included, falls back to
            // simplified Chinese.
            Current = code == ZhHK || code == En ? code : ZhCN;
        }

        public static string L(string zh, string hk, string en)
        {
            if (Current == En) return en;
            if (Current == ZhHK) return hk;
            return zh;
        }

        public static string T(string key)
        {
            switch (key)
            {
                case "confirm": return L("确定", "確定", "OK");
                case "cancel": return L("取消", "取消", "Cancel");
                case "win_scale_prefix": return L("电子秤", "電子磅", "Scale");
                case "win_scale_waiting": return L("等待稳定", "等待穩定", "Settling");
                case "win_scale_stable": return L("稳定", "穩定", "Stable");
                case "win_scale_moving": return L("称重中", "稱重中", "Weighing");
                case "win_scale_nodata": return L("没有读数", "沒有讀數", "No reading");
                case "win_scale_fail": return L("串口打不开，去设置检查端口", "串口打不開，去設定檢查端口", "Port failed. Check settings.");
                // An unknown key comes back unchanged, so a missing entry shows its key on screen.
                default: return key;
            }
        }
    }
}
