/*
 * Converts between .NET objects and JSON values by looking up a JSONMapping for each type.
 * Serialize and Deserialize try, in order, event handlers, registered mappings (falling back to
 * the shared DefaultMapper), enum handling, and finally a mapping built from the type's shape,
 * which is then cached in that mapper. The static constructor seeds DefaultMapper with number,
 * string, char and bool conversions and several library mappings. JSONObjectMapping reflects over
 * fields and properties and calls back into the mapper for each member value, while the RPC
 * mappings translate call and result envelopes.
 */
using System;
using System.Reflection;
using bralatra.json.attributes;
using System.Collections.Generic;
using bralatra.type.rpc;

namespace bralatra.json.mapping
{
    /// <summary>
    /// Holds one mapper's registered and cached mappings plus its custom hooks; lookups that miss
    /// here fall through to DefaultMapper, so a new instance reaches the built-in conversions
    /// through that fallback.
    /// </summary>
    public class JSONMapper
    {
        /// <summary>
        /// Shared fallback for every other mapper's lookups, and the mapper used by
        /// JSONObjectMapping.Apply(JSONObject, object) and the RPC mappings. Assigning a new
        /// instance here discards the registrations made in the static constructor.
        /// </summary>
        public static JSONMapper DefaultMapper { get; set; } = new JSONMapper();

        /// <summary>
        /// Runs once before JSONMapper is first used and after DefaultMapper's initializer, so the
        /// instance it fills already exists.
        /// </summary>
        static JSONMapper()
        {
            // All numeric mappings go through the decimal held by JSONNumber; the decimal.ToXxx
            // conversions drop the fraction toward zero and throw OverflowException when out of
            // range, e.g. 2.9 read as Int32 gives 2 and 300 read as Byte throws.
            DefaultMapper.Add(new JSONMapping(typeof(Byte),
                (mapper, obj) => new JSONNumber((Byte)obj),
                (mapper, json) => decimal.ToByte(((JSONNumber)json).Decimal)));

            DefaultMapper.Add(new JSONMapping(typeof(SByte),
                (mapper, obj) => new JSONNumber((SByte)obj),
                (mapper, json) => decimal.ToSByte(((JSONNumber)json).Decimal)));

            DefaultMapper.Add(new JSONMapping(typeof(Int16),
                (mapper, obj) => new JSONNumber((Int16)obj),
                (mapper, json) => decimal.ToInt16(((JSONNumber)json).Decimal)));

            DefaultMapper.Add(new JSONMapping(typeof(Int32),
                (mapper, obj) => new JSONNumber((Int32)obj),
                (mapper, json) => decimal.ToInt32(((JSONNumber)json).Decimal)));

            DefaultMapper.Add(new JSONMapping(typeof(Int64),
                (mapper, obj) => new JSONNumber((Int64)obj),
                (mapper, json) => decimal.ToInt64(((JSONNumber)json).Decimal)));

            DefaultMapper.Add(new JSONMapping(typeof(UInt16),
                (mapper, obj) => new JSONNumber((UInt16)obj),
                (mapper, json) => decimal.ToUInt16(((JSONNumber)json).Decimal)));

            DefaultMapper.Add(new JSONMapping(typeof(UInt32),
                (mapper, obj) => new JSONNumber((UInt32)obj),
                (mapper, json) => decimal.ToUInt32(((JSONNumber)json).Decimal)));

            DefaultMapper.Add(new JSONMapping(typeof(UInt64),
                (mapper, obj) => new JSONNumber((UInt64)obj),
                (mapper, json) => decimal.ToUInt64(((JSONNumber)json).Decimal)));

            // Float is read back through double and then narrowed, so any precision beyond single
            // precision is lost.
            DefaultMapper.Add(new JSONMapping(typeof(float),
                (mapper, obj) => new JSONNumber((float)obj),
                (mapper, json) => (float)decimal.ToDouble(((JSONNumber)json).Decimal)));

            DefaultMapper.Add(new JSONMapping(typeof(Double),
                (mapper, obj) => new JSONNumber((Double)obj),
                (mapper, json) => decimal.ToDouble(((JSONNumber)json).Decimal)));

            DefaultMapper.Add(new JSONMapping(typeof(Decimal),
                (mapper, obj) => new JSONNumber((Decimal)obj),
                (mapper, json) => ((JSONNumber)json).Decimal));

            DefaultMapper.Add(new JSONMapping(typeof(String),
                (mapper, obj) => new JSONString((String)obj),
                (mapper, json) => ((JSONString)json).Value));

            // A char is written as a one-character string; reading takes only the first character,
            // so "ab" gives 'a' and an empty string throws IndexOutOfRangeException.
            DefaultMapper.Add(new JSONMapping(typeof(Char),
                (mapper, obj) => new JSONString(new string(new char[] { (char)obj })),
                (mapper, json) => ((JSONString)json).Value[0]));

            // Booleans use the shared JSONTrue/JSONFalse instances; reading accepts only those two
            // value types, so a number or the string "true" throws NotSupportedException.
            DefaultMapper.Add(new JSONMapping(typeof(Boolean),
                (mapper, obj) => ((bool)obj) ? (JSONValue)JSONTrue.Instance : (JSONValue)JSONFalse.Instance,
                (mapper, json) =>
                {
                    if ((json.ValueType != JSONValueType.TRUE) && (json.ValueType != JSONValueType.FALSE))
                    {
                        throw new NotSupportedException();
                    }
                    else
                    {
                        return json.ValueType == JSONValueType.TRUE;
                    }
                }));


            // Each registration is keyed by its TargetType, so a later Add for the same type
            // replaces it.
            DefaultMapper.Add(new JSONByteArrayMapping() );
            DefaultMapper.Add(new JSONDateTimeMapping());
            DefaultMapper.Add(new JSONDateTimeOffsetMapping());
            DefaultMapper.Add(new JSONGuidMapping());
            DefaultMapper.Add(new JSONTimeSpanMapping());
            DefaultMapper.Add(new JSONIPv6Mapping());
            DefaultMapper.Add(new JSONRPCCallMapping());
            DefaultMapper.Add(new JSONRPCResultMapping());
        }

        /// <summary>
        /// Used only when TryBuildMapping creates a JSONObjectMapping; changing them does not
        /// affect mappings already cached in this mapper.
        /// </summary>
        public JSONObjectMappingFlags DefaultMappingFlags { get; set; } = JSONObjectMappingFlags.FIELDS | JSONObjectMappingFlags.PROPERTIES;
        public BindingFlags DefaultBindingFlags { get; set; } = BindingFlags.Public | BindingFlags.Instance;

        /// <summary>
        /// Hooks consulted before any registered mapping; a handler returns true to claim the
        /// value, and the first one that does wins.
        /// </summary>
        public event RequestCustomSerialization OnRequestCustomSerialization;
        public event RequestCustomUnserialization OnRequestCustomUnserialization;
        public event RequestCustomMapping OnRequestCustomMapping;

        /// <summary>
        /// Calls the handlers one at a time in subscription order and stops at the first that
        /// returns true, so later handlers never run for that value. With no subscribers the
        /// null-conditional yields an empty array, and the result is false with json set to null.
        /// </summary>
        public bool RequestCustomSerialization(object o, out JSONValue json)
        {
            foreach (RequestCustomSerialization req in OnRequestCustomSerialization?.GetInvocationList() ?? new RequestCustomSerialization[0])
            {
                if (req(o, out json))
                {
                    return true;
                }
            }
            json = null;
            return false;
        }

        /// <summary>
        /// Same first-true-wins walk as RequestCustomSerialization for the reverse direction; the
        /// target type lets a handler decide per type.
        /// </summary>
        public bool RequestCustomUnserialization(JSONValue json, Type targetType, out object o)
        {
            foreach (RequestCustomUnserialization req in OnRequestCustomUnserialization?.GetInvocationList() ?? new RequestCustomUnserialization[0])
            {
                if (req(json, targetType, out o))
                {
                    return true;
                }
            }
            o = null;
            return false;
        }

        /// <summary>
        /// The mapping a handler returns is not stored, so the handlers are asked again on every
        /// lookup of that type.
        /// </summary>
        public bool RequestCustomMapping(Type targetType, out JSONMapping mapping)
        {
            foreach (RequestCustomMapping req in OnRequestCustomMapping?.GetInvocationList() ?? new RequestCustomMapping[0])
            {
                if (req(targetType, out mapping))
                {
                    return true;
                }
            }

            mapping = null;
            return false;
        }

        /// <summary>
        /// Built-in registrations plus mappings built on demand by TryBuildRememberedMapping.
        /// </summary>
        private Dictionary<Type, JSONMapping> mappings = new Dictionary<Type, JSONMapping>();
        /// <summary>
        /// Keyed either by an exact type or by an open generic definition such as List&lt;&gt;.
        /// </summary>
        private Dictionary<Type, MappingFactory> mappingFactories = new Dictionary<Type, MappingFactory>();

        public virtual void Add(JSONMapping mapping)
        {
            mappings[mapping.TargetType] = mapping;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if a factory for this type is already
        /// registered.
        /// </summary>
        public virtual void AddMappingFactory(Type targetType, MappingFactory mappingFactory)
        {
            mappingFactories.Add(targetType, mappingFactory);
        }

        /// <summary>
        /// Builds only on a lookup miss, and the built mapping is cached, so the next call for the
        /// same type hits.
        /// </summary>
        public virtual bool GetOrBuildMapping(Type nativeType, out JSONMapping mapping)
        {
            return
                TryGetMapping(nativeType, out mapping) ||
                TryBuildRememberedMapping(nativeType, out mapping);
        }

        /// <summary>
        /// Caches a freshly built mapping in this mapper only; Dictionary.Add throws if the type is
        /// already present, which is why the callers here run TryGetMapping first.
        /// </summary>
        public virtual bool TryBuildRememberedMapping(Type nativeType, out JSONMapping mapping)
        {
            if (TryBuildMapping(nativeType, out mapping))
            {
                mappings.Add(nativeType, mapping);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Chooses a mapping by the type's shape in a fixed order: primitives are refused, then
        /// arrays, exception subclasses, exact-type factories, generic-definition factories, the
        /// built-in generic collections, and last a reflective object mapping. Arrays and
        /// exceptions match before any factory, so a factory registered for such a type is never
        /// asked.
        /// </summary>
        public virtual bool TryBuildMapping(Type nativeType, out JSONMapping mapping)
        {
            if (nativeType.IsPrimitive)
            {
                mapping = null;
                return false;
            }

            if (nativeType.IsArray)
            {
                mapping = new JSONArrayMapping(nativeType);
                return true;
            }

            if (nativeType.IsSubclassOf(typeof(Exception)))
            {
                mapping = new JSONExceptionMapping(nativeType);
                return true;
            }

            // A factory may return false to decline, and the checks below then continue.
            if (mappingFactories.TryGetValue(nativeType, out MappingFactory factory) && factory(nativeType, out mapping))
            {
                return true;
            }

            if (nativeType.IsGenericType)
            {
                // Example: List<int> gives List<>, which, with no factory for it, becomes
                // JSONEnumerableMapping<int>; Dictionary<string, int> becomes
                // JSONDictionaryMapping<string, int> with both type arguments passed on.
                Type generic = nativeType.GetGenericTypeDefinition();
                if (mappingFactories.TryGetValue(generic, out factory) && factory(nativeType, out mapping))
                {
                    return true;
                }
                // IEnumerable<T> and List<T> map to a JSON array; other implementations fall
                // through to the object mapping.
                if (generic.Equals(typeof(IEnumerable<>)) || generic.Equals(typeof(List<>)))
                {
                    mapping = (JSONMapping)Activator.CreateInstance(typeof(JSONEnumerableMapping<>).MakeGenericType(nativeType.GetGenericArguments()[0]));
                    return true;
                }
                if (generic.Equals(typeof(Dictionary<,>)))
                {
                    mapping = (JSONMapping)Activator.CreateInstance(typeof(JSONDictionaryMapping<,>).MakeGenericType(nativeType.GetGenericArguments()));
                    return true;
                }
            }

            // Any other type, class or struct, is mapped member by member with this mapper's
            // default flags.
            mapping = new JSONObjectMapping(nativeType, DefaultMappingFlags, DefaultBindingFlags);
            return true;
        }

        /// <summary>
        /// Searches this mapper's dictionary, then the custom mapping handlers, then DefaultMapper;
        /// the ReferenceEquals check keeps DefaultMapper from calling itself again.
        /// </summary>
        public virtual bool TryGetMapping(Type nativeType, out JSONMapping mapping)
        {
            if (mappings.TryGetValue(nativeType, out mapping))
                return true;
            if (RequestCustomMapping(nativeType, out mapping))
            {
                return true;
            }
            if (!ReferenceEquals(this,DefaultMapper) && DefaultMapper.TryGetMapping(nativeType, out mapping))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true with json set on success. Order matters: null becomes JSONNull before any
        /// handler sees it, and a registered mapping for an enum type wins over the enum rules
        /// below.
        /// </summary>
        public virtual bool Serialize(object o, out JSONValue json)
        {
            if (o == null)
            {
                json = JSONNull.Instance;
                return true;
            }

            // The mapping is chosen by runtime type, so a value held in an object or base-class
            // member is written with its actual type's members.
            Type oType = o.GetType();

            if (RequestCustomSerialization(o, out json))
            {
                return true;
            }

            if (TryGetMapping(oType, out JSONMapping mapping))
            {
                json = mapping.ToJson(this, o);
                return true;
            }

            if (oType.IsEnum)
            {
                // Flags enums are written as their underlying number, e.g. a [Flags] enum with
                // Read = 1 and Write = 2 holding Read | Write becomes int 3, passed to the
                // JSONNumber constructor whose single parameter is exactly that underlying type.
                // Other enums are written by name, e.g. Color.Red gives "Red".
                if (oType.GetCustomAttribute<FlagsAttribute>() != null)
                {
                    Type numberType = oType.GetEnumUnderlyingType();
                    // Converts the boxed enum into a boxed value of the underlying type so it
                    // matches the constructor's parameter.
                    o = Convert.ChangeType(o, numberType);
                    var constructor = typeof(JSONNumber).GetConstructor(new Type[] { numberType });
                    json = (JSONNumber)constructor.Invoke(new object[] { o });
                }
                else
                {
                    json = new JSONString(Enum.GetName(oType, o) );
                }
                return true;
            }

            // Primitives without a registered mapping, such as IntPtr, are rejected here instead
            // of falling through to an object mapping.
            if (oType.IsPrimitive)
            {
                throw new NotSupportedException($"JSONMapperBase: Unsupported primitive type found: {oType}");
            }

            // Anything else gets a built mapping, cached for the next value of the same runtime
            // type.
            if (TryBuildRememberedMapping(oType, out mapping))
            {
                json = mapping.ToJson(this, o);
                return true;
            }

            return false;
        }

        public virtual bool Deserialize<T>(string jsonSource, out T v)
        {
            return Deserialize<T>(JSONParser.Parse(jsonSource), out v);
        }

        /// <summary>
        /// Casts the untyped result to T, so the mapping used must return an instance assignable to
        /// T.
        /// </summary>
        public virtual bool Deserialize<T>(JSONValue json, out T v)
        {
            if (Deserialize(json, typeof(T), out object o))
            {
                v = (T)o;
                return true;
            }
            else
            {
                v = default(T);
                return false;
            }
        }

        public virtual bool Deserialize(string jsonSource, Type nativeType, out object o)
        {
            return Deserialize(JSONParser.Parse(jsonSource), nativeType, out o);
        }

        /// <summary>
        /// Mirrors Serialize in reverse. A JSON null yields o = null and true for any target type,
        /// before handlers or mappings run.
        /// </summary>
        public virtual bool Deserialize(JSONValue json, Type nativeType, out object o)
        {
            o = null;
            if ( JSONNull.Instance.Equals(json))
            {
                return true;
            }

            if (RequestCustomUnserialization(json, nativeType, out o))
            {
                return true;
            }

            if (TryGetMapping(nativeType, out JSONMapping mapping))
            {
                o = mapping.FromJson(this, json);
                return true;
            }

            if (nativeType.IsEnum)
            {
                // Numbers go through Enum.ToObject with the number's native value; strings go
                // through Enum.Parse, which matches names case-sensitively, accepts a comma list
                // such as "Read, Write" and throws ArgumentException for an unknown name.
                if( json is JSONNumber)
                {
                    o = Enum.ToObject(nativeType, ((JSONNumber)json).ToNative());
                }
                else if( json is JSONString jString )
                {
                    o = Enum.Parse(nativeType, jString.Value);
                }
                else
                {
                    throw new NotSupportedException($"Mapping from {json.GetType().Name} to {nativeType.Name} is not supported");
                }
                return true;
            }

            if (nativeType.IsPrimitive)
            {
                throw new NotSupportedException($"JSONMapperBase: Unsupported primitive type found: {nativeType}");
            }

            // Target types with no mapping get one built from their shape and cached, as in
            // Serialize.
            if (TryBuildRememberedMapping(nativeType, out mapping))
            {
                o = mapping.FromJson(this, json);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The parsed value is cast to JSONObject, so text holding an array or a scalar throws
        /// InvalidCastException; the bool result of the inner Apply is discarded.
        /// </summary>
        public void Apply(string jsonString, object o)
        {
            Apply((JSONObject)JSONParser.Parse(jsonString), o);
        }

        /// <summary>
        /// Updates o in place instead of creating an instance; the mapping found or built for o's
        /// runtime type is used as a JSONObjectMapping, so only members present in json change.
        /// </summary>
        public virtual bool Apply(JSONObject json, object o)
        {
            Type type = o.GetType();
            if (TryGetMapping(type, out JSONMapping mapping) ||
                TryBuildRememberedMapping(type, out mapping))
            {
                (mapping as JSONObjectMapping).Apply(json, o);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Throws NotSupportedException when Serialize reports false; exceptions raised inside
        /// mappings propagate unchanged.
        /// </summary>
        public virtual JSONValue ToJson(object o)
        {
            if (Serialize(o, out JSONValue json))
            {
                return json;
            }

            throw new NotSupportedException();
        }

        public virtual T FromJson<T>(JSONValue json)
        {
            return (T)FromJson(json, typeof(T));
        }

        /// <summary>
        /// Throws NotSupportedException when Deserialize reports false.
        /// </summary>
        public virtual object FromJson(JSONValue json, Type targetType)
        {
            if (Deserialize(json, targetType, out object o))
            {
                return o;
            }

            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A pair of conversion delegates for one TargetType; the public constructor supplies both,
    /// which is how the static constructor registers simple types.
    /// </summary>
    public class JSONMapping
    {
        public Type TargetType { get; }
        public JSONMapping(Type targetType,
            Func<JSONMapper, object, JSONValue> tojson,
            Func<JSONMapper, JSONValue, object> fromjson)
        {
            TargetType = targetType;
            this.fromjson = fromjson;
            this.tojson = tojson;
        }

        /// <summary>
        /// For subclasses: both delegates stay null, so each direction a subclass is used for must
        /// be overridden.
        /// </summary>
        protected JSONMapping(Type targetType)
        {
            TargetType = targetType;
        }

        private Func<JSONMapper, object, JSONValue> tojson;
        private Func<JSONMapper, JSONValue, object> fromjson;

        public virtual object FromJson(JSONMapper mapper, JSONValue json)
        {
            return fromjson(mapper,json);
        }

        public virtual JSONValue ToJson(JSONMapper mapper, object value)
        {
            return tojson(mapper,value);
        }
    }

    /// <summary>
    /// Maps a class or struct member by member through reflection, keyed by member name; the member
    /// tables are built once in the constructor and reused for every value.
    /// </summary>
    public class JSONObjectMapping : JSONMapping
    {
        public JSONObjectMapping(Type type) : this(type, JSONObjectMappingFlags.PROPERTIES | JSONObjectMappingFlags.FIELDS, BindingFlags.Instance | BindingFlags.Public)
        {
        }

        public JSONObjectMapping(Type type, JSONObjectMappingFlags mappingFlags) : this(type, mappingFlags, BindingFlags.Instance | BindingFlags.Public)
        {
        }

        /// <summary>
        /// The three tables share the same keys, each a member name mapped to its setter, getter
        /// and declared type; the declared type drives how each member is read back.
        /// </summary>
        private Dictionary<string, Action<object, object>> setters = new Dictionary<string, Action<object, object>>();
        private Dictionary<string, Func<object, object>> getters = new Dictionary<string, Func<object, object>>();
        private Dictionary<string, Type> types = new Dictionary<string, Type>();

        /// <summary>
        /// Fields are collected before properties, and Dictionary.Add throws ArgumentException if
        /// two collected members share a name. Each lambda captures its own FieldInfo or
        /// PropertyInfo because foreach gives a fresh variable per iteration.
        /// </summary>
        public JSONObjectMapping(Type type, JSONObjectMappingFlags mappingFlags, BindingFlags bindingFlags) : base(type)
        {
            if ((mappingFlags & JSONObjectMappingFlags.FIELDS) == JSONObjectMappingFlags.FIELDS)
            {
                foreach (FieldInfo fieldInfo in type.GetFields(bindingFlags))
                {
                    JSONMappingAttribute jsonMappingAttribute = fieldInfo.GetCustomAttribute<JSONMappingAttribute>();
                    // Members marked Private are left out of both directions.
                    if (jsonMappingAttribute != null && jsonMappingAttribute.Private)
                        continue;
                    setters.Add(fieldInfo.Name, (arg1, arg2) => fieldInfo.SetValue(arg1, arg2));
                    getters.Add(fieldInfo.Name, (arg) => fieldInfo.GetValue(arg));
                    types.Add(fieldInfo.Name, fieldInfo.FieldType);
                }
            }

            
            if ((mappingFlags & JSONObjectMappingFlags.PROPERTIES) == JSONObjectMappingFlags.PROPERTIES)
            {
                foreach (PropertyInfo propertyInfo in type.GetProperties(bindingFlags) )
                {
                    JSONMappingAttribute jsonMappingAttribute = propertyInfo.GetCustomAttribute<JSONMappingAttribute>();
                    // Indexers take parameters and cannot be read as one value, so they are
                    // skipped.
                    if (propertyInfo.GetIndexParameters().Length > 0)
                        continue;
                    if (jsonMappingAttribute != null && jsonMappingAttribute.Private)
                        continue;
                    // Read-only properties are kept for serialization; on deserialization their
                    // setter silently does nothing.
                    setters.Add(propertyInfo.Name, (arg1, arg2) => { if (propertyInfo.CanWrite) propertyInfo.SetValue(arg1, arg2); });
                    getters.Add(propertyInfo.Name, (arg) => propertyInfo.GetValue(arg));
                    types.Add(propertyInfo.Name, propertyInfo.PropertyType);   
                }
            }
        }

        /// <summary>
        /// A JSON object creates a new instance through the parameterless constructor and fills it;
        /// any other JSON value is returned in its native form instead of as an instance of
        /// TargetType.
        /// </summary>
        public override object FromJson(JSONMapper mapper, JSONValue json)
        {
            if (json is JSONObject)
            {
                JSONObject jsonValues = (JSONObject)json;
                object instance = Activator.CreateInstance(TargetType);
                Apply(mapper, jsonValues, instance);
                return instance;
            } else
            {
                return json.ToNative();
            }
        }

        /// <summary>
        /// Each member value goes back through the mapper, so nested objects, null members and
        /// collections follow the same rules as the top level.
        /// </summary>
        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            JSONObject jValue = new JSONObject();
            foreach (string key in getters.Keys)
            {
                jValue[key] = mapper.ToJson(getters[key](value));
            }
            return jValue;
        }

        /// <summary>
        /// Converts member values with DefaultMapper rather than with any other mapper's
        /// registrations.
        /// </summary>
        public void Apply(JSONObject json, object o)
        {
            Apply(JSONMapper.DefaultMapper, json, o);
        }

        public void Apply(JSONMapper mapper, JSONObject json, object o)
        {
            // An object implementing IJSONApply takes over entirely, and the reflected setters are
            // not used.
            if (o is IJSONApply)
            {
                ((IJSONApply)o).Apply(json);
                return;
            }

            // Only keys present in json are written: missing members keep their current values and
            // json keys with no matching member are ignored. Each value is converted to the
            // member's declared type, e.g. {"Count": 3} sets an Int32 Count through the Int32
            // mapping.
            foreach (string key in setters.Keys)
            {
                if (json.ContainsKey(key))
                {
                    setters[key](o, mapper.FromJson(json[key], types[key]));
                }
            }
        }
    }

    /// <summary>
    /// Reads an RPC call envelope and overrides only FromJson; member values are converted with
    /// DefaultMapper, not the mapper passed in.
    /// </summary>
    public class JSONRPCCallMapping : JSONMapping
    {
        public JSONRPCCallMapping() : base(typeof(RPCCall))
        {
        }

        public override object FromJson(JSONMapper mapper, JSONValue jsonValue)
        {
            // Expects a JSON object whose fields are all optional. Example:
            // {"method":"Echo","parameters":[1]} yields a new random Guid as Identifier,
            // MethodName "Echo", no ModuleName assigned, and Parameters from the object[] array
            // mapping.
            JSONObject jCall = jsonValue as JSONObject;
            RPCCall call = new RPCCall();
            if (jCall.ContainsKey("id"))
            {
                // The id keeps its native form and is not forced to a particular type.
                call.Identifier = jCall["id"].ToNative();
            }
            else
            {
                call.Identifier = Guid.NewGuid();
            }
            if (jCall.ContainsKey("module"))
            {
                call.ModuleName = JSONMapper.DefaultMapper.FromJson<string>(jCall["module"]);
            }
            if (jCall.ContainsKey("method"))
            {
                call.MethodName = JSONMapper.DefaultMapper.FromJson<string>(jCall["method"]);
            }
            if (jCall.ContainsKey("parameters"))
            {
                call.Parameters = JSONMapper.DefaultMapper.FromJson<object[]>(jCall["parameters"]);
            }
            else
            {
                call.Parameters = new object[0];
            }
            return call;
        }
    }

    /// <summary>
    /// Writes an RPC result envelope and overrides only ToJson; values are converted with
    /// DefaultMapper.
    /// </summary>
    public class JSONRPCResultMapping : JSONMapping
    {
        public JSONRPCResultMapping() : base(typeof(RPCResult))
        {
        }

        /// <summary>
        /// A non-null ErrorText selects the form {"id", "error": {"message", "exception"}};
        /// otherwise the form is {"id", "result"}, so the two are never both present.
        /// </summary>
        public override JSONValue ToJson(JSONMapper mapper, object value)
        {
            RPCResult result = value as RPCResult;
            JSONObject jResult = new JSONObject();
            jResult["id"] = JSONMapper.DefaultMapper.ToJson( result.Identifier);
            if (result.ErrorText != null)
            {
                jResult["error"] = new JSONObject();
                jResult["error"]["message"] = JSONMapper.DefaultMapper.ToJson(result.ErrorText);
                jResult["error"]["exception"] = JSONMapper.DefaultMapper.ToJson(result.Exception);
            }
            else
            {
                jResult["result"] = JSONMapper.DefaultMapper.ToJson(result.Result);
            }
            return jResult;
        }
    }

    /// <summary>
    /// Returning false declines, letting TryBuildMapping continue with its later checks.
    /// </summary>
    public delegate bool MappingFactory(Type targetType, out JSONMapping mapping);
    /// <summary>
    /// Event handler signatures: returning true claims the value and stops the remaining handlers.
    /// </summary>
    public delegate bool RequestCustomSerialization(object o, out JSONValue json);
    public delegate bool RequestCustomUnserialization(JSONValue json, Type targetType, out object o);
    public delegate bool RequestCustomMapping(Type targetType, out JSONMapping mapping);
    /// <summary>
    /// Lets a type fill itself from a JSON object in place of member-wise Apply.
    /// </summary>
    public interface IJSONApply
    {
        void Apply(JSONObject json);
    }

    /// <summary>
    /// Combined with |; with NONE an object mapping collects no members and serializes to an empty
    /// object.
    /// </summary>
    [Flags]
    public enum JSONObjectMappingFlags : int
    {
        NONE = 0x00,
        FIELDS = 0x01,
        PROPERTIES = 0x02
    }


}
