/*
 * Binds an option to a field found by reflection: reading Value formats the field's current
 * content, and writing Value stores converted text into it. Names and help come from
 * StaticArgumentAttribute when present. Otherwise, or when its LongOption is null, the long name
 * is the field name, and without the attribute no short letter is set. A null Instance addresses a
 * static field.
 */
using System.Reflection;
using bralatra.type;

namespace bralatra.application
{
    public class FieldArgument : IArgument
    {
        public FieldInfo FieldInfo { get; }
        public object Instance { get; }
        
        public FieldArgument(FieldInfo fieldInfo) : this(null,fieldInfo,fieldInfo.GetCustomAttribute<StaticArgumentAttribute>())
        {
        }
        
        public FieldArgument(object instance,FieldInfo fieldInfo) : this(instance,fieldInfo,fieldInfo.GetCustomAttribute<StaticArgumentAttribute>())
        {
        }
        
        public FieldArgument(FieldInfo fieldInfo,StaticArgumentAttribute staticArgumentAttribute) : this(null,fieldInfo,staticArgumentAttribute)
        {
        }
        
        public FieldArgument(object instance,FieldInfo fieldInfo, StaticArgumentAttribute staticArgumentAttribute)
        {
            FieldInfo = fieldInfo;
            OptionName = staticArgumentAttribute?.Option ?? '\0';
            LongOptionName = staticArgumentAttribute?.LongOption ?? fieldInfo.Name;
            HelpString = staticArgumentAttribute?.HelpString ?? "";
            // Bool fields become flags. They take no following token and any assignment stores
            // true, so a flag can only be switched on from the command line.
            HasArgument = fieldInfo.FieldType!=typeof(bool);
            Instance = instance;
        }

        
        public char OptionName { get;  }
        
        public string LongOptionName { get;  }
        
        public bool HasArgument { get; }
        
        public string HelpString { get; }
        
        public string Value
        {
            // Returns null when the field holds null instead of throwing.
            get => FieldInfo.GetValue(Instance)?.ToString();
            set 
            {
                if (HasArgument)
                {
                    // Converts the text with the bralatra.type To extension to the field's type.
                    FieldInfo.SetValue(Instance, value.To(FieldInfo.FieldType));
                }
                else
                    FieldInfo.SetValue(Instance,true);
            }
        }
    }
}
