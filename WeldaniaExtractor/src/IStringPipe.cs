/*
 * One stage of a string pipeline, turning a collection of strings into another.
 */
using System.Collections.Generic;
using System.Xml.XPath;
using System.Xml.Xsl;
using HtmlAgilityPack;

namespace Weldania.Extractor
{
    public interface IStringPipe
    {
        ICollection<string> Handle(ICollection<string> inputStrings);
    }
}
