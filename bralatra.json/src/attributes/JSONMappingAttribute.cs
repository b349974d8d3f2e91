/*
 * Marks a field or property; Private = true excludes it from object mapping.
 */
using System;
namespace bralatra.json.attributes
{
    public class JSONMappingAttribute : Attribute
    {
        public bool Private { get; set; }
    }
}
