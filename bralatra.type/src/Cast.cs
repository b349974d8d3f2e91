/*
 * Converts a value to a target type at run time, trying these steps in order. A null value comes
 * back as null, and a value that already is the target type comes back unchanged. Next come public
 * static op_Implicit, then op_Explicit, operators found by reflection. After that a string is
 * parsed into an enum, arrays are converted element by element, and anything else goes to
 * Convert.ChangeType. Operators are looked up on the target type first, then on the value's own
 * type.
 */
using System;
using System.Linq;
using System.Reflection;

namespace bralatra.type
{
	public static class Cast
    {
		public static T To<T>(object value)
		{
			return (T)To(value, typeof(T));
		}

		public static object To(object value, Type targetType)
		{
			if(value == null) 
				return null;

			if (targetType.IsInstanceOfType(value))
				return value;

			object casted;

			// Short-circuit order decides which operator wins: implicit before explicit, and the
			// target type's operator before the source type's.
			if (!Implicit(value, targetType, out casted) &&
			    !Implicit(value, value.GetType(), targetType, out casted) &&
			    !Explicit(value, targetType, out casted) &&
			    !Explicit(value, value.GetType(), targetType, out casted))
            {
				if(targetType.IsEnum)
                {
					// Only strings can become enums; Enum.Parse matches names case-sensitively,
					// and any non-string value throws NotSupportedException.
					if(value is string enumString)
						casted = Enum.Parse(targetType, enumString);
					else throw new NotSupportedException();
                }
				else if(targetType.IsArray)
                {
					// Each element goes back through To with the element type. Example: object[]
					// {1, 2} to long[] finds no operator on Int64, so each int reaches
					// Convert.ChangeType and becomes 1L and 2L.
					Array sourceArray = value as Array;
					Array targetArray = Array.CreateInstance(targetType.GetElementType(), sourceArray.Length);
					for (int idx = 0; idx < sourceArray.Length; idx++)
						targetArray.SetValue(To(sourceArray.GetValue(idx), targetType.GetElementType()), idx);
					casted = targetArray;
                }
                else
                    casted = Convert.ChangeType(value, targetType);

			}

			return casted;
		}

		public static bool Implicit(object value, Type type, out object casted)
		{
			return Implicit(value, type, type, out casted);
		}
		
		/// <summary>
		/// type is the class searched for operators. An operator matches only when its return type
		/// equals targetType exactly and its first parameter type equals the value's runtime type
		/// exactly, so an operator declared on a base class or interface parameter does not match.
		/// </summary>
		public static bool Implicit(object value, Type type, Type targetType, out object casted)
		{
			foreach(MethodInfo method in type.GetMethods(BindingFlags.Public|BindingFlags.Static))
			{
				if (method.Name.Equals("op_Implicit") && method.ReturnType.Equals(targetType))
				{
					ParameterInfo parameterInfo = method.GetParameters().FirstOrDefault();
					if (parameterInfo != null && parameterInfo.ParameterType.Equals(value.GetType()))
					{
						casted = method.Invoke(null, new object[] { value });
						return true;
					}
				}
			}
			
			casted = null;
			return false;
		}

		public static bool Explicit(object value, Type type, out object casted)
		{
			return Explicit(value, type, type, out casted);
		}
		
		public static bool Explicit(object value, Type type, Type targetType, out object casted)
		{
			foreach(MethodInfo method in type.GetMethods(BindingFlags.Public|BindingFlags.Static))
			{
				if (method.Name.Equals("op_Explicit") && method.ReturnType.Equals(targetType))
				{
					ParameterInfo parameterInfo = method.GetParameters().FirstOrDefault();
					if (parameterInfo != null && parameterInfo.ParameterType.Equals(value.GetType()))
					{
						casted = method.Invoke(null, new object[] { value });
						return true;
					}
				}
			}
			
			casted = null;
			return false;
		}

	}
}
