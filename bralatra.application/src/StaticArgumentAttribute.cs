/*
 * Marks members as options; '\0' Option means no letter, null LongOption means member name.
 */
using System;

namespace bralatra.application
{
    public class StaticArgumentAttribute : Attribute
    {
        public Char Option { get; set; }
        
        public String LongOption { get; set; }
        
        public String HelpString { get; set; }
    }
}
