/*
 * Pulls one named value out of an input string.
 */
namespace Weldania.Extractor.StringExtractor
{
    public interface IStringExtractor
    {
        string Name
        {
            get;
        }

        string Extract(string input);
    }
}
