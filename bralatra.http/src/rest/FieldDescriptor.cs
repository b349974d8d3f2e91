/*
 * Wraps a reflected field or property behind one getter and one setter delegate, so callers read
 * and write the member on an instance without knowing which kind it is.
 */
using System;
using System.Reflection;

namespace bralatra.http.rest
{
    public class FieldDescriptor
    {
        public Type OwningType { get; }
        public string FieldName { get; }
        public Type FieldType { get; }
        public bool CanWrite { get;  }

        private Action<object, object> setter;
        private Func<object, object> getter;
        
        public FieldDescriptor(FieldInfo fieldInfo)
        {
            OwningType = fieldInfo.DeclaringType;
            FieldName = fieldInfo.Name;
            FieldType = fieldInfo.FieldType;
            // Readonly fields report CanWrite as false, but the setter is still bound and
            // SetFieldValue never checks the flag.
            CanWrite = !fieldInfo.IsInitOnly;

            getter = fieldInfo.GetValue;
            setter = fieldInfo.SetValue;
        }
        public FieldDescriptor(PropertyInfo propertyInfo)
        {
            OwningType = propertyInfo.DeclaringType;
            FieldName = propertyInfo.Name;
            FieldType = propertyInfo.PropertyType;
            CanWrite = propertyInfo.CanWrite;

            // Binds the non-indexed GetValue and SetValue overloads.
            getter = propertyInfo.GetValue;
            setter = propertyInfo.SetValue;
        }

        public void SetFieldValue(object objectInstance, object fieldValue)
        {
            setter(objectInstance,fieldValue);
        }
        public object GetFieldValue(object objectInstance)
        {
            return getter(objectInstance);
        }
    }
}
