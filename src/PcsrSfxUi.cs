/*
 * Plays the panel open and close sounds only when visibility actually changes. Each method takes
 * the previous visible state, so repeated open or close calls stay silent.
 */
namespace PeakCSR
{
    public static class PcsrSfxUi
    {
        /// <summary>PCSR 主面板打开响 ui_open.</summary>
        public static void Opened(bool wasVisible)
        {
            if (wasVisible)
            {
                return;
            }
            PcsrSfx.Play(PcsrSfxId.UiOpen);
        }

        /// <summary>主面板关闭响 ui_close.</summary>
        public static void Closed(bool wasVisible)
        {
            if (!wasVisible)
            {
                return;
            }
            PcsrSfx.Play(PcsrSfxId.UiClose);
        }
    }
}
