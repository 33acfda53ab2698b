/*
 * Names the two interface languages that CsrLoc can show. ZhCn is the first value, so a field
 * left at its default reads as Chinese, the same language CsrLoc starts in.
 */
namespace PeakCSR
{
    /// <summary>CsrLoc 的界面语言：简体中文 / 英文。</summary>
    public enum CsrLanguage
    {
        ZhCn,
        EnUs,
    }
}
