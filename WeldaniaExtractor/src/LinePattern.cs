/*
 * Plain holder that pairs a Name with a Key string.
 */
using System;
using System.Xml.XPath;

namespace Weldania.Extractor
{
    public class LinePattern
    {
        public String Name { get; set; }
        public String Key { get; set; }
    }
}
