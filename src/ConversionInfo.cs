/*
 * Pairs a conversion type with its ConversionAttribute and gives the table name used for console
 * output and /tables matching, falling back to the type name.
 */
using System;

namespace Talrenia.Common.Conversion
{
    public class ConversionInfo
    {
        public Type Type { get; set; }
        public ConversionAttribute Attribute { get; set; }
        public ConversionInfo(Type type, ConversionAttribute attribute) 
        {
            Type = type;
            Attribute = attribute;
        }
        public virtual string TableName { get => Attribute?.TableName ?? Type.Name; }
    }

}
