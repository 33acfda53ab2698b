/*
 * Holds the pixel geometry of the main menu window and the standalone board window as constants,
 * which PcsrMenuWindow copies to place its title bar and panels and LadderBoardView reads to size
 * its window.
 */
namespace PeakCSR
{
    /// <summary>
    /// 主窗口几何常量单一真源。
    /// PcsrMenuWindow 读这里搭界面；
    /// 改布局只改本文件。
    /// </summary>
    public static class MenuLayout
    {
        public const float WindowWidth = 1300f;
        public const float WindowHeight = 1090f;
        public const float TitleBarHeight = 82f;
        public const float ColGap = 18f;
        public const float BoxPad = 24f;
        public const float LeftX = 26f;
        public const float LeftW = 600f;
        /// <summary>
        /// Columns and rows chain by ColGap: RightX is 26 + 600 + 18 = 644, Row2Y is 8 + 380 + 18 =
        /// 406, Row3Y is 406 + 250 + 18 = 674.
        /// </summary>
        public const float RightX = 644f;
        public const float RightW = 630f;
        public const float FullW = 1248f;
        public const float Row1Y = 8f;
        public const float Row1H = 380f;
        public const float Row2Y = 406f;
        public const float Row2H = 250f;
        public const float Row3Y = 674f;
        public const float Row3H = 280f;
        public const float Row3W = 600f;
        /// <summary>
        /// The history box spans rows two and three: 406 + 548 = 954, equal to ContentBottomY.
        /// </summary>
        public const float HistoryH = 548f;
        public static float ContentBottomY => Row3Y + Row3H;

        // ---- 独立排行窗 ----
        public const float BoardWindowWidth = 1300f;
        public const float BoardWindowHeight = 920f;
        public const float BoardTitleBarHeight = 82f;
    }
}
