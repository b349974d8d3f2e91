/*
 * Registers option definitions under their short letter and long name, then walks a command line,
 * writing each recognised option's Value and returning the tokens it could not place. Definitions
 * come either from explicit Argument objects or from reflecting over members marked with
 * StaticArgumentAttribute. Those members become FieldArgument or PropertyArgument objects, so
 * parsing writes straight into them. An option with both names is one IArgument stored in both
 * dictionaries, so either spelling updates the same object. All definitions must be added before
 * Parse runs, because lookup happens during the walk.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace bralatra.application
{
    public class ArgumentContainer
    {
        private Dictionary<char, IArgument> shortOptionArguments = new Dictionary<char, IArgument>();
        private Dictionary<string, IArgument> longOptionArguments = new Dictionary<string, IArgument>();
        
        public ArgumentContainer()
        {
        }
        
        public ArgumentContainer(IEnumerable<Argument> argumentDefinitions)
        {
            AddRange(argumentDefinitions);
        }
        
        public ArgumentContainer(Type type)
        {
            AddStaticOptions(type);
        }
        
        public IArgument this[string optionName]
        {
            get => longOptionArguments[optionName];
        }

        public IArgument this[char option]
        {
            get => shortOptionArguments[option];
        }
        
        public bool Contains(string optionName)
        {
            return longOptionArguments.ContainsKey(optionName);
        }
        
        public bool Contains(char option)
        {
            return shortOptionArguments.ContainsKey(option);
        }

        public ArgumentContainer AddRange(IEnumerable<IArgument> arguments)
        {
            foreach (IArgument argument in arguments)
            {
                Add(argument);
            }

            return this;
        }

        public ArgumentContainer Add(IArgument argument)
        {
            // A '\0' letter means no short form. A letter or long name that is already registered
            // makes Dictionary.Add throw ArgumentException, so duplicates are rejected rather than
            // replaced.
            if (argument.OptionName > 0)
            {
                shortOptionArguments.Add(argument.OptionName, argument);
            }
            
            // A definition with neither a letter nor a long name is stored nowhere and can never
            // be matched.
            if (argument.LongOptionName!=null)
            {
                longOptionArguments.Add(argument.LongOptionName, argument);
            }

            return this;
        }
        
        public ArgumentContainer Add(char shortName)
        {
            return Add(new Argument(shortName, null));
        }
        
        public ArgumentContainer Add(string longName)
        {
            return Add(new Argument('\0', longName));
        }
        
        public ArgumentContainer Add(char shortName, string longName)
        {
            return Add(new Argument(shortName, longName));
        }
        
        public ArgumentContainer Add(char shortName, string longName, string defaultValue)
        {
            return Add(new Argument(shortName, longName, defaultValue));
        }
        
        /// <summary>
        /// Accepts an int code point and casts it to char, so 0 again means no short form.
        /// </summary>
        public ArgumentContainer Add(int shortName, string longName, string defaultValue)
        {
            return Add(new Argument((char)shortName, longName, defaultValue));
        }

        /// <summary>
        /// Uses a queue so an option that takes a value can consume the following token. Example
        /// with n taking a value and v a flag: {"-vn", "5", "in.txt", "--x"} sets v to "", sets n
        /// to "5", and returns {"in.txt", "--x"}. Each token must be non-empty, and a token
        /// starting with '-' needs a second character, because both positions are indexed directly.
        /// </summary>
        public string[] Parse(IEnumerable<string> args)
        {
            List<string> unParsable = new List<string>();
            Queue<string> arguments = new Queue<string>(args);
            while (arguments.Count > 0)
            {
                string argument = arguments.Dequeue();

                if (argument[0].Equals('-'))
                {
                    if (argument[1].Equals('-'))
                    {
                        string option = argument.Substring(2);
                        // This reserved name is checked before the registry. It consumes the next
                        // three tokens as type name, field name and value, so it works even when
                        // no option is registered.
                        if (option.Equals("change-static"))
                        {
                            string typeName = arguments.Dequeue();
                            string fieldname = arguments.Dequeue();
                            string value = arguments.Dequeue();
                            ChangeStatic(typeName, fieldname, value);
                        }
                        else if (Contains(option))
                        {
                            IArgument argumentDefinition = this[option];
                            // Flags receive an empty string, and for reflected bool members any
                            // assignment stores true. A value option at the end of the list makes
                            // Dequeue throw InvalidOperationException.
                            argumentDefinition.Value = argumentDefinition.HasArgument ? arguments.Dequeue() : "";
                        }
                        else
                        {
                            // The name is collected, but a value written after it stays in the
                            // queue and is later returned as a separate leftover token.
                            unParsable.Add("--" + option);
                        }
                    }
                    else
                    {
                        // Bundled letters such as -abc are handled one at a time. Each letter that
                        // takes a value consumes the next token, so in "-na 5" the 5 goes to n.
                        // Unlike long names, every letter must be registered, because the char
                        // indexer throws KeyNotFoundException for an unknown one.
                        string options = argument.Substring(1);
                        for (int i = 0; i < options.Length; i++)
                        {
                            char option = options[i];
                            IArgument argumentDefinition = this[option];
                            argumentDefinition.Value = argumentDefinition.HasArgument ? arguments.Dequeue() : "";
                        }
                    }
                }
                else
                {
                    unParsable.Add(argument);
                }
            }

            return unParsable.ToArray();
        }
        
        /// <summary>
        /// Replaces the caller's array with the leftovers so that the remaining positional tokens
        /// can be processed next.
        /// </summary>
        public void Parse(ref string[] args)
        {
            args = Parse(args);
        }

        /// <summary>
        /// Builds a one-off container from T's annotated static members, so parsing writes directly
        /// into those statics.
        /// </summary>
        public static string[] ApplyArguments<T>(string[] arguments)
        {
            ArgumentContainer argumentContainer = new ArgumentContainer();
            argumentContainer.AddStaticOptions(typeof(T));
            return argumentContainer.Parse(arguments);
        }
        
        public static void ApplyArguments<T>(ref string[] arguments)
        {
            arguments = ApplyArguments<T>(arguments);
        }
        
        /// <summary>
        /// Instance variant: the annotated instance fields and properties of T are written on the
        /// given object.
        /// </summary>
        public static string[] ApplyArguments<T>(T instance,string[] arguments)
        {
            ArgumentContainer argumentContainer = new ArgumentContainer();
            argumentContainer.AddOptions(instance);
            return argumentContainer.Parse(arguments);
        }
        
        public static void ApplyArguments<T>(T instance,ref string[] arguments)
        {
            arguments = ApplyArguments<T>(instance,arguments);
        }


        public ArgumentContainer AddStaticOptions(Type type)
        {
            // Scans both public and non-public statics. Only members carrying the attribute become
            // options, and the attribute is passed through to supply their names and help text.
            foreach (FieldInfo fieldInfo in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (fieldInfo.GetCustomAttribute<StaticArgumentAttribute>() != null)
                {
                    Add(new FieldArgument(fieldInfo, fieldInfo.GetCustomAttribute<StaticArgumentAttribute>()));
                }
            }

            foreach (PropertyInfo propertyInfo in type.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (propertyInfo.GetCustomAttribute<StaticArgumentAttribute>() != null)
                {
                    Add(new PropertyArgument(propertyInfo, propertyInfo.GetCustomAttribute<StaticArgumentAttribute>()));
                }
            }
            
            return this;
        }
        
        public ArgumentContainer AddOptions<T>(T instance)
        {
            // Reflects over the static type T, not instance.GetType(), so members declared only on
            // a derived runtime type are not found. The same StaticArgumentAttribute marks
            // instance members.
            foreach (FieldInfo fieldInfo in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (fieldInfo.GetCustomAttribute<StaticArgumentAttribute>() != null)
                {
                    Add(new FieldArgument(instance,fieldInfo));
                }
            }

            foreach (PropertyInfo propertyInfo in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (propertyInfo.GetCustomAttribute<StaticArgumentAttribute>() != null)
                {
                    Add(new PropertyArgument(instance, propertyInfo));
                }
            }
            
            return this;
        }
        
        public ArgumentContainer AddStaticOptions<T>()
        {
            return AddStaticOptions(typeof(T));
        }

        public void ChangeStatic(string typeName, string fieldname, string value)
        {
            // Type.GetType must be able to resolve the name. The text is then converted to the
            // field's type with Convert.ChangeType, which throws for types it cannot convert to.
            FieldInfo staticFieldInfo = Type.GetType(typeName).GetField(fieldname, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            staticFieldInfo.SetValue(null, Convert.ChangeType(value, staticFieldInfo.FieldType));
        }
        
    }
}
