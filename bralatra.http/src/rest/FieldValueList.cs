/*
 * Maps field names to values for one object type; the container takes it as input to create and
 * update and as enumeration conditions.
 */
using System;
using System.Collections.Generic;

namespace bralatra.http.rest
{
    public class FieldValueList
    {

        public Type ObjectType { get; }

        private Dictionary<string, object> fieldValues = new Dictionary<string, object>();

        public FieldValueList(Type objectType)
        {
            ObjectType = objectType;
        }

        public IEnumerable<string> FieldNames => fieldValues.Keys;

        /// <summary>
        /// The indexer throws KeyNotFoundException for a name never set.
        /// </summary>
        public object GetFieldValue(string fieldName) => fieldValues[fieldName];
        /// <summary>
        /// Setting an existing name overwrites its value.
        /// </summary>
        public void SetFieldValue(string fieldName, object fieldValue) => fieldValues[fieldName] = fieldValue;
        public void RemoveFieldValue(string fieldName) => fieldValues.Remove(fieldName);
    }
}
