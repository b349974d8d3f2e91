/*
 * Extension methods that search the interfaces a type implements for one built from a given
 * generic definition, testing for it or returning the first match. The generic overloads take the
 * definition from a constructed type argument, so HasGenericInterface<IEnumerable<int>>() matches
 * any IEnumerable<>.
 */
using System;
using System.Linq;

namespace bralatra.type
{
    public static class TypeExtensions
    {
        public static bool HasGenericInterface<T>( this Type type )
        {
            // T must be generic; GetGenericTypeDefinition throws InvalidOperationException
            // otherwise.
            return HasGenericInterface( type, typeof(T).GetGenericTypeDefinition() );
        }

        public static bool HasGenericInterface( this Type type, Type genericInterfaceType )
        {
            return type.GetInterfaces().Any(
                x => x.IsGenericType &&
                     x.GetGenericTypeDefinition() == genericInterfaceType );
        }

        public static Type GetGenericInterface<T>( this Type type )
        {
            return type.GetGenericInterface( typeof(T).GetGenericTypeDefinition() );
        }

        public static Type GetGenericInterface( this Type type, Type genericInterfaceType )
        {
            // First throws InvalidOperationException when no implemented interface matches.
            return type.GetInterfaces().First(
                x => x.IsGenericType &&
                     x.GetGenericTypeDefinition() == genericInterfaceType );
        }
    }
}
