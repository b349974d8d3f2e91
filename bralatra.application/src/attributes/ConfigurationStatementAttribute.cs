/*
 * Attribute carrying a settable Name string for the element it decorates.
 */
using System;

namespace bralatra.application.attributes
{
    public class ConfigurationStatementAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
