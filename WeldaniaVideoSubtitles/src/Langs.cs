/*
 * Lists the subtitle language choices, with None as the zero default.
 */
namespace Weldania.Video.Subtitles
{
    public enum Langs
    {
        None = 0,
        CN,
        EN,
        Other
    }
}
