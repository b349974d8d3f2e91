/*
 * Binds an option to a property through reflection, mirroring the field-based variant. Value reads
 * the property and formats it, and writing Value converts the text to the property type and
 * assigns it. The long name falls back to the property name when the attribute or its LongOption
 * is missing, and a null Instance addresses a static property.
 */
using System.Reflection;
using bralatra.type;

namespace bralatra.application
{
    public class PropertyArgument : IArgument
    {
        public PropertyInfo PropertyInfo { get; }
        public object Instance { get; }
        
        public PropertyArgument(PropertyInfo propertyInfo) : this(null,propertyInfo,propertyInfo.GetCustomAttribute<StaticArgumentAttribute>())
        {
        }
        
        public PropertyArgument(object instance,PropertyInfo propertyInfo) : this(instance,propertyInfo,propertyInfo.GetCustomAttribute<StaticArgumentAttribute>())
        {
        }
        
        public PropertyArgument(PropertyInfo propertyInfo,StaticArgumentAttribute staticArgumentAttribute) : this(null,propertyInfo,staticArgumentAttribute)
        {
        }
        
        public PropertyArgument(object instance,PropertyInfo propertyInfo, StaticArgumentAttribute staticArgumentAttribute)
        {
            PropertyInfo = propertyInfo;
            OptionName = staticArgumentAttribute?.Option ?? '\0';
            LongOptionName = staticArgumentAttribute?.LongOption ?? propertyInfo.Name;
            HelpString = staticArgumentAttribute?.HelpString ?? "";
            // Bool properties are flags that consume no token, and setting Value always stores
            // true whatever text arrives.
            HasArgument = propertyInfo.PropertyType!=typeof(bool);
            Instance = instance;
        }

        
        public char OptionName { get;  }
        
        public string LongOptionName { get;  }
        
        public bool HasArgument { get; }
        
        public string HelpString { get; }
        
        public string Value
        {
            // A property returning null yields a null Value rather than an exception.
            get => PropertyInfo.GetValue(Instance)?.ToString();
            set 
            {
                if (HasArgument)
                {
                    // Converts the text with the bralatra.type To extension to the property's type.
                    PropertyInfo.SetValue(Instance, value.To(PropertyInfo.PropertyType));
                }
                else
                    PropertyInfo.SetValue(Instance,true);
            }
        }
    }
}
