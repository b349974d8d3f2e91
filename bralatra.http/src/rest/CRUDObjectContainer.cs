/*
 * Defines an abstract object store where subclasses supply create, lookup, update, delete and
 * enumeration keyed by type and identifier. The instance-based update and delete first resolve an
 * identifier through TryGetObjectIdentifier, then call the type-and-identifier overloads with the
 * instance's runtime type. Types are registered at most once in a private map, which also answers
 * field-descriptor queries. Subclasses report changes through the protected fire helpers, which
 * raise OnCRUDEvent with the container as sender.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace bralatra.http.rest
{
    public abstract class CRUDObjectContainer
    {

        public abstract bool TryGetObjectIdentifier(object objectInstance, out object objectIdentifier);
        public virtual bool TryUpdateObject(object objectInstance, FieldValueList fieldValues)
        {
            // If no identifier is obtained, the abstract update is never reached and false is
            // returned.
            return TryGetObjectIdentifier(objectInstance, out object ID) ? TryUpdateObject(objectInstance.GetType(), ID, fieldValues) : false;
        }
        public virtual bool TryDeleteObject(object objectInstance)
        {
            return TryGetObjectIdentifier(objectInstance, out object ID) ? TryDeleteObject(objectInstance.GetType(), ID) : false;
        }

        public event CRUDEvent OnCRUDEvent;
        protected void FireCRUDEvent(CRUDEventArgs args)
        {
            // The null-conditional call makes firing a no-op when nobody has subscribed.
            OnCRUDEvent?.Invoke(this, args);
        }
        protected void FireCRUDEVent(CRUDEventType EventType,
            Type ObjectType, object ObjectIdentity, object ObjectInstance, FieldValueList FieldValues)
        {
            FireCRUDEvent(new CRUDEventArgs(EventType, ObjectType, ObjectIdentity, ObjectInstance, FieldValues));
        }

        public abstract bool TryCreateObject(Type objectType, FieldValueList fieldValues, out object objectInstance);
        public abstract bool TryLookupObject(Type objectType, object objectIdentifier, out object objectInstance);
        public abstract bool TryUpdateObject(Type objectType, object objectIdentifier, FieldValueList fieldValues);
        public abstract bool TryDeleteObject(Type objectType, object objectIdentifier);

        private Dictionary<Type,RegisteredType> registeredTypes = new Dictionary<Type,RegisteredType>();
        public virtual IEnumerable<Type> RegisteredTypes => registeredTypes.Keys;
        public virtual bool ContainsRegisteredType(Type objectType) => registeredTypes.ContainsKey(objectType);
        public virtual bool TryRegisterType(Type objectType)
        {
            // Registers with a null getter, so TryGetObjectID on this type's record will always
            // report failure.
            return TryRegisterType(objectType, null);
        }
        public virtual bool TryRegisterType(Type objectType, Func<object,object> idGetter)
        {
            // A repeated type throws instead of returning false, so a completed registration
            // always returns true.
            if (ContainsRegisteredType(objectType))
                throw new ArgumentException("objectType already registered", nameof(objectType));

            RegisteredType regType = new RegisteredType(this, objectType, idGetter);
            registeredTypes.Add(objectType, regType);

            return true;
        }

        public virtual bool TryGetFieldDescriptors(Type objectType, out FieldDescriptor[] fieldDescriptors)
        {
            if (registeredTypes.TryGetValue(objectType, out RegisteredType regType))
            {
                // ToArray hands out a new array, so callers cannot change the registered list
                // through it; an unregistered type gives null and false.
                fieldDescriptors = regType.FieldDescriptors.ToArray();
                return true;
            }
            fieldDescriptors = null;
            return false;
        }

        public abstract IEnumerable<object> EnumerateObjectInstances(Type objectType, FieldValueList conditionalFieldValues);
        /// <summary>
        /// Passes null as the condition list.
        /// </summary>
        public virtual IEnumerable<object> EnumerateObjectInstances(Type objectType) => EnumerateObjectInstances(objectType,null);
        public abstract bool AddForeignObjectInstance(object objectInstance);

        /// <summary>
        /// Per-type record holding the identifier getter, the field descriptor list and a cache of
        /// instances keyed by identifier.
        /// </summary>
        private class RegisteredType
        {
            Func<object, object> _idGetter;

            public CRUDObjectContainer ObjectContainer { get; }
            public Type ObjectType { get; }

            public IEnumerable<FieldDescriptor> FieldDescriptors => fieldDescriptors;

            private Dictionary<object, object> objectCache = new Dictionary<object, object>();
            private List<FieldDescriptor> fieldDescriptors = new List<FieldDescriptor>();

            public RegisteredType(CRUDObjectContainer objectContainer, Type objectType, Func<object,object> idGetter)
            {
                ObjectContainer = objectContainer;
                ObjectType = objectType;
                _idGetter = idGetter;
            }


            /// <summary>
            /// Any exception from the getter, including the one from invoking a null getter, is
            /// turned into false with a null identifier.
            /// </summary>
            public bool TryGetObjectID(object objectInstance, out object objectIdentifier)
            {
                try
                {
                    objectIdentifier = _idGetter.Invoke(objectInstance);
                }
                catch (Exception)
                {
                    objectIdentifier = null;
                    return false;
                }
                return true;
            }
            public void AddCachedObject(object objectInstance)
            {
                Type objectType = objectInstance.GetType();
                // Compares types exactly, so an instance of a derived type is rejected with
                // ArgumentException.
                if (!ObjectType.Equals(objectType))
                    throw new ArgumentException();
                if (!TryGetObjectID(objectInstance, out object objectIdentifier))
                    throw new ArgumentOutOfRangeException();

                // Dictionary.Add throws on a duplicate identifier, and on a null one, so each
                // identifier can be cached once.
                objectCache.Add(objectIdentifier, objectInstance);
            }
            public void RemoveCachedObject(object objectInstance)
            {
                Type objectType = objectInstance.GetType();
                if (!ObjectType.Equals(objectType))
                    throw new ArgumentException();
                if (!TryGetObjectID(objectInstance, out object objectIdentifier))
                    throw new ArgumentOutOfRangeException();

                // Removal goes by identifier only: an absent identifier is ignored, and another
                // instance with the same identifier removes the cached one.
                objectCache.Remove(objectIdentifier);
            }

        }
    }
}
