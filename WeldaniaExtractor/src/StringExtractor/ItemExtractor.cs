/*
 * Runs the registered string extractors over one input and collects their results in a list keyed
 * by each extractor's Name and sorted by key.
 */
namespace Weldania.Extractor.StringExtractor
{
    using System;
    using System.Collections.Generic;
    using System.Collections;

    public class ItemExtractor
    {
        protected List<IStringExtractor> StringExtractors
        {
            get;
            set;
        }

        public ItemExtractor()
        {
            StringExtractors = new List<IStringExtractor>();            
        }

        public void Add(IStringExtractor extractor)
        {
            // Null is refused here, so Extract never meets a null entry.
            if (extractor == null)
            {
                throw new ArgumentNullException("extractor");
            }

            StringExtractors.Add(extractor);
        }

        public SortedList<string, string> Extract(string input)
        {
            SortedList<string, string> list = new SortedList<string, string>();
            foreach (IStringExtractor extractor in StringExtractors)
            {
                string value = extractor.Extract(input);
                // Null results are left out, and when two extractors share a Name, the later value
                // overwrites the earlier one.
                if (value!=null)
                {
                    string key = extractor.Name;
                    list[key] = value;
                }
            }

            return list;
        }
    }
}
