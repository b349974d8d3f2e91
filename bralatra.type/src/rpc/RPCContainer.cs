/*
 * Exposes methods of registered objects or types as named modules and dispatches RPCCall requests
 * to them by module and method name. Each RPCModule collects its callable methods by reflection
 * once, at construction. Its Invoke converts the call's loosely typed arguments to the method's
 * parameter types, consults the container's optional access hook and wraps the return value or the
 * exception in an RPCResult. The container keeps modules in a dictionary by name, and a call
 * without a module name goes to the module registered under the empty name.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace bralatra.type.rpc
{
    /// <summary>
    /// Method Attribute which excplicitly mark methods as exported
    /// </summary>
    public class PublishAttribute : Attribute
    {
        public PublishAttribute()
        {
        }
    }

    /// <summary>
    /// Container for static and instance methods which can be invoked via RPCCall
    /// </summary>
    public class RPCContainer
    {
        /// <summary>
        /// RPC module exporting the methods of an instance or a type
        /// </summary>
        public class RPCModule
        {
            public RPCContainer Container { get; }

            public string Name { get; }

            public object ModuleInstance { get; }

            /// <summary>
            /// Keyed by plain method name and filled only in Initialize, so each name maps to one
            /// method.
            /// </summary>
            public Dictionary<string,MethodInfo> methodInfos = new Dictionary<string, MethodInfo>();

            /// <summary>
            /// Exports instance and static methods of the instance's runtime type, invoked on that
            /// instance.
            /// </summary>
            public RPCModule( RPCContainer container, string moduleName, object instance )
            {
                Container = container;
                Name = moduleName;
                ModuleInstance = instance;
                Initialize( ModuleInstance.GetType() );
            }

            /// <summary>
            /// No instance exists, so only static methods are collected.
            /// </summary>
            public RPCModule( RPCContainer container, string moduleName, Type type )
            {
                Container = container;
                Name = moduleName;
                ModuleInstance = null;
                Initialize( type );
            }

            private void Initialize( Type type )
            {
                foreach( MethodInfo method in type.GetMethods( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static ) )
                {
                    if(!method.IsStatic && ModuleInstance == null) continue;
                    // Skips members declared by object itself, such as GetType or MemberwiseClone;
                    // an override of ToString or Equals in the type still qualifies.
                    if( method.DeclaringType == typeof(object) ) continue;
                    // Non-public methods enter only with [Publish]; public ones, property
                    // accessors such as get_Name included, always do.
                    if( method.IsPublic || method.GetCustomAttribute<PublishAttribute>() != null )
                    {
                        // calls name a method only, so of overloads the first one found is exported
                        methodInfos.TryAdd( method.Name, method );
                    }
                }
            }

            public RPCResult Invoke( RPCCall call )
            {
                // A null ModuleName passes; this check sits outside the try, so a mismatch throws
                // to the caller instead of ending up in an RPCResult.
                if( !Name.Equals( call.ModuleName ) && call.ModuleName != null) throw new ArgumentOutOfRangeException( nameof(call.ModuleName), "RPC: Invoke called for wrong module" );
                
                try
                {
                    // An unknown method name throws here and comes back as an RPCResult carrying
                    // the exception.
                    if( !methodInfos.ContainsKey( call.MethodName ) ) throw new KeyNotFoundException( call.MethodName );

                    MethodInfo method = methodInfos[ call.MethodName ];
                    ParameterInfo[] methodParameters = method.GetParameters();

                    // Sized by the method's parameter count: surplus call arguments are ignored,
                    // and too few end in an exception from call.Parameters[i] that the catch
                    // returns.
                    object[] callParameters = new object[ methodParameters.Length ];

                    for( int i=0; i < callParameters.Length;i++ )
                    {
                        Type paramType = methodParameters[i].ParameterType;
                        if( paramType.Equals( typeof(Guid) ))
                        {
                            // Going through ToString accepts a Guid as well as its text form.
                            callParameters[i] = Guid.Parse(call.Parameters[i].ToString());
                        }else if(paramType.IsArray)
                        {
                            Type arrayElementType = paramType.GetElementType();
                            // Each element is converted separately with Convert.ChangeType, so a
                            // long[] {1, 2} can fill an int[] parameter; a non-array argument
                            // fails this cast.
                            Array sources = (Array)call.Parameters[i];
                            Array target = Array.CreateInstance(arrayElementType,sources.Length);
                            for(int j=0;j<sources.Length;j++)
                            {
                                target.SetValue(Convert.ChangeType(sources.GetValue(j),arrayElementType),j);
                            }
                            callParameters[i] = target;
                        }
                        else
                        {
                            // An implicit operator on the parameter type is tried first, e.g. a
                            // string argument for an IPv6 parameter goes through IPv6's string
                            // conversion.
                            callParameters[ i ] = ImplicitCast( methodParameters[ i ].ParameterType, call.Parameters[ i ] );
                            // When no operator applied, Convert.ChangeType is used, except for a
                            // null argument to a Nullable<> parameter, which stays null.
                            if( callParameters[i] == null && (call.Parameters[ i ] != null || Nullable.GetUnderlyingType( paramType ) == null) ) callParameters[i] = Convert.ChangeType( call.Parameters[ i ], methodParameters[ i ].ParameterType );
                        }
                    }

                    object res = null;

                    // When the hook returns false the method is not called and the result carries
                    // null, as a void method's would.
                    if( Container.checkAccessHook == null || Container.checkAccessHook.Invoke(Container,this,method) )
                    {
                        // Exceptions thrown by the method arrive wrapped in
                        // TargetInvocationException and are returned that way by the catch.
                        res = method.Invoke( ModuleInstance, callParameters );
                    }

                    return new RPCResult( call, res );
                }
                catch( Exception ex )
                {
                    return new RPCResult( call, ex );
                }
            }

            /// <summary>
            /// Considers only public static op_Implicit methods declared on targetType that return
            /// targetType and take the value's exact runtime type; a null value never matches, and
            /// null is returned when nothing applies.
            /// </summary>
            public object ImplicitCast(Type targetType,object value)
            {
                foreach(MethodInfo method in targetType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    bool isImplicitCast = method.Name.Equals("op_Implicit");
                    bool isTargetType   = method.ReturnType.Equals( targetType );

                    if( isImplicitCast && isTargetType )
                    {
                        ParameterInfo castParameter = method.GetParameters().FirstOrDefault();
                        
                        if(castParameter != null && castParameter.ParameterType.Equals(value?.GetType()))
                        {
                            return method.Invoke( null, new object[ ] { value } );
                        }
                    }
                }
                return null;
            }
        }
        
        private Dictionary<string, RPCModule> modules = new Dictionary<string, RPCModule>();

        /// <summary>
        /// Optional; when set, it decides per call whether the method may run.
        /// </summary>
        private Func<RPCContainer,RPCModule,MethodInfo,bool> checkAccessHook;

        public RPCContainer()
        {
        }

        public RPCContainer(Func<RPCContainer,RPCModule,MethodInfo,bool> checkAccessHook)
        {
            this.checkAccessHook = checkAccessHook;
        }

        /// <summary>
        /// Add instance to export as RPC module with type name
        /// </summary>
        /// <param name="moduleInstance">The object instance to export</param>
        public void Add( object moduleInstance )
        {
            // Uses the simple runtime type name, so a second instance of the same class needs an
            // explicit name.
            Add( moduleInstance.GetType().Name, moduleInstance);
        }

        /// <summary>
        /// Add instance to export as RPC module
        /// </summary>
        /// <param name="moduleName">RPC module name</param>
        /// <param name="moduleInstance">Instance to export</param>
        /// <exception cref="ArgumentOutOfRangeException">if a module with the same name was already added</exception>
        public void Add( string moduleName, object moduleInstance )
        {
            if(modules.ContainsKey(moduleName)) throw new ArgumentOutOfRangeException(nameof(moduleName),"Module with same name already added");            
            modules.Add(moduleName,new RPCModule(this,moduleName,moduleInstance));
        }
        
        /// <summary>
        /// Remove RPC module by name
        /// </summary>
        /// <param name="moduleName">Name of module to remove</param>
        public void Remove( string moduleName )
        {
            modules.Remove( moduleName );
        }

        /// <summary>
        /// Remove RPC module of instance
        /// </summary>
        /// <param name="moduleInstance">Instance to remove</param>
        public void Remove( object moduleInstance )
        {
            foreach(RPCModule module in modules.Values)
            {
                if(module.ModuleInstance == moduleInstance )
                {
                    // Only the first module holding that instance, compared by reference, is
                    // removed.
                    modules.Remove(module.Name);
                    return;
                }
            }
        }

        /// <summary>
        /// Invoke an RPC Call to the container
        /// </summary>
        /// <param name="call">the method call to dispatch</param>
        /// <exception cref="KeyNotFoundException">if service with name is not imported</exception>
        public RPCResult Invoke( RPCCall call )
        {
            // A null ModuleName goes to the module named "", which must have been added under that
            // name, otherwise the indexer throws KeyNotFoundException.
            if( call.ModuleName != null && !modules.ContainsKey( call.ModuleName )) throw new KeyNotFoundException(call.ModuleName);
            return ( call.ModuleName != null ? modules[ call.ModuleName ] : modules[""] ).Invoke( call );
        }
    }
}
