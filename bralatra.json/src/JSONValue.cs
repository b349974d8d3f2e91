/*
 * Base of every JSON node, holding its kind as a JSONValueType set in the constructor. Children,
 * both indexers, ToNative and ToString throw here, so each subclass overrides only the members
 * that fit its kind; HasChildren stays false unless a subclass overrides it.
 */
using System;
using System.Collections.Generic;
using bralatra.json.mapping;

namespace bralatra.json
{
    public abstract class JSONValue
    {
        public JSONValueType ValueType { get; private set; }
        public virtual bool HasChildren { get { return false; } }

        /// <summary>
        /// Throws NotSupportedException for leaf values; check HasChildren before enumerating.
        /// </summary>
        public virtual IEnumerable<JSONValue> Children
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public virtual object ToNative()
        {
            throw new NotImplementedException();
        }

        public JSONValue(JSONValueType valueType)
        {
            ValueType = valueType;
        }

        public virtual JSONValue this[string property]
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public virtual JSONValue this[int index]
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override string ToString()
        {
            throw new NotImplementedException();
        }
    }


}
