/*
 * Builds a SimpleStringExtractor that captures the text between before and after and reports it
 * under name.
 */
namespace Weldania.Extractor.StringExtractor
{
    using System.Xml.XPath;

    public class StringExtractorFactory
    {
        public static IStringExtractor CreateSimpleStringExtractor(string name, string before, string after)
        {
            return new SimpleStringExtractor
            {
                Name = name,
                StringBefore = before,
                StringAfter = after
            };
        }
    }
}
