/*
 * Two extractors: one always returns an empty string, and the other returns the text between a
 * leading and a trailing marker.
 */
namespace Weldania.Extractor.StringExtractor
{
    public class EmptyStringExtractor : IStringExtractor
    {
        public string Name
        {
            get;
            set;
        }

        public string Extract(string input)
        {
            return string.Empty;
        }
    }

    public class SimpleStringExtractor : IStringExtractor
    {
        public SimpleStringExtractor()
        {
            Name = string.Empty;
        }

        public string Name
        {
            get;
            set;
        }

        public string StringBefore
        {
            get;
            set;
        }

        public string StringAfter
        {
            get;
            set;
        }

        public string Extract(string input)
        {
            int index = input.IndexOf(StringBefore);
            if (index < 0)
            {
                return null;
            }

            // The end marker is searched only after the start marker, so a trailing marker that
            // appears earlier in the input is ignored.
            int index2 = input.IndexOf(StringAfter, index + StringBefore.Length);
            if (index2 < 0)
            {
                return null;
            }

            // Example: input "a[xy]b" with markers "[" and "]" gives index 1 and index2 4, then
            // takes the substring from position 2 with length 2, which is "xy".
            return input.Substring(index + StringBefore.Length).Substring(0, index2 - index - StringBefore.Length);
        }
    }
}
