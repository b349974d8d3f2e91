/*
 * Carries one CRUD event: its kind, the type of the object involved, its identity, the instance
 * and the field values. The constructor sets all of them, and none can change afterwards.
 */
using System;

namespace bralatra.http.rest
{
    public class CRUDEventArgs : EventArgs
    {
        public CRUDEventType EventType { get; }
        public Type ObjectType { get; }
        public object ObjectIdentity { get; }
        public object ObjectInstance { get; }
        public FieldValueList FieldValues { get; }

        public CRUDEventArgs(CRUDEventType eventType, Type objectType, object objectIdentity, object objectInstance, FieldValueList fieldValues)
        {
            EventType = eventType;
            ObjectType = objectType;
            ObjectIdentity = objectIdentity;
            ObjectInstance = objectInstance;
            FieldValues = fieldValues;
        }
    }
}
