/*
 * Returns the text between the first occurrence of ahead and the next occurrence of behind after
 * it, or null if either one is missing.
 */
namespace Weldania.Extractor
{
    using Weldania.Extractor.StringExtractor;

    public static class StringClassHelper
    {
        public static string Extract(string txt, string ahead, string behind)
        {
            SimpleStringExtractor ext = new SimpleStringExtractor();
            ext.StringBefore = ahead;
            ext.StringAfter = behind;

            string text = ext.Extract(txt);
            return text;
        }
    }
}
