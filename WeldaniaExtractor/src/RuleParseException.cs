/*
 * Exception for errors found while parsing rule files, carrying only a message.
 */
using System;

namespace Weldania.Extractor
{
    public class RuleParseException : Exception
    {
        public RuleParseException(string msg)
            : base(msg)
        { }
    }
}
