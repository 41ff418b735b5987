/*
 * Converts any object to a requested type by trying, in order, a plain assignment, a public static
 * conversion method found by name on either type, Convert.ChangeType for primitives, enum and
 * DateTime parsing, a second named conversion method, and finally string joining or building a
 * collection element by element. ConvertValue drives this sequence, ConvertCollection and
 * JoinToString call back into it for each element, and CreateEmpty supplies the result for null
 * input and for any conversion that throws. The only state is a fixed table of integer types.
 */
using LORVIBEX;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using App.Text;

namespace App.Caching
{
    internal class ValueConverter
    {
        /// <summary>
        /// Integer targets listed here get a retry through double when a direct ChangeType fails;
        /// char is not listed, so it gets no retry.
        /// </summary>
        private static System.Type[] integerTypes = new[]
        {
            typeof(sbyte),
            typeof(short),
            typeof(int),
            typeof(long),
            typeof(byte),
            typeof(ushort),
            typeof(uint),
            typeof(ulong)
        };

        public static T ConvertTo<T>(object value)
        {
            // CreateEmpty returns null only for a nullable value type, so this cast only fails when
            // the result cannot be cast to T.
            return (T) ConvertValue(value, typeof(T));
        }

        /// <summary>
        /// Null becomes CreateEmpty(targetType), for example an empty string or a zero-length
        /// array. Any exception in the steps below is caught and also replaced by CreateEmpty, so a
        /// failed conversion gives a default such as 0 rather than an error.
        /// </summary>
        public static object ConvertValue(object value, System.Type targetType)
        {
            if (value == null)
                return CreateEmpty(targetType);

            var sourceType = value.GetType();
            object result;
            try
            {
                // check if you can just do a basic cast
                if (targetType.IsAssignableFrom(sourceType))
                {
                    // The same instance comes back when it is already of the target type or a
                    // subtype of it.
                    result = value;
                } // if you can, just return the object
                else if (FindPrimaryConversion(sourceType, targetType, out var primaryMethod))
                {
                    // The primary method must be public and static on the source or target type,
                    // take exactly the source type and return exactly the target type.
                    result = primaryMethod.Invoke(null, new[] {value});
                }
                else
                {
                    // if cast is not possible let's take a advanced approach
                    if (targetType.IsPrimitive)
                    {
                        // if it's a primitive type
                        if (IsIntegerType(targetType))
                        {
                            // let's apply a double, then convert to the right type on the fly ;)
                            try
                            {
                                // For the string "3.7" to int, ChangeType throws a
                                // FormatException, so the text is converted to the double 3.7 and
                                // then to int, which Convert rounds to 4. A value out of range,
                                // such as 300 to byte, fails both ways and ends in the outer
                                // catch, giving 0.
                                result = Convert.ChangeType(value, targetType);
                            }
                            catch
                            {
                                result = Convert.ChangeType(Convert.ChangeType(value, typeof(double)), targetType);
                            }
                        }
                        else
                        {
                            result = Convert.ChangeType(value, targetType);
                        }
                    }
                    else if (targetType.IsEnum)
                    {
                        // Enums are not primitive, so they reach this step. The value's text is
                        // parsed ignoring case, and a number such as 2 becomes the text "2", which
                        // Enum.Parse accepts as an underlying value.
                        result = Enum.Parse(targetType, value.ToString(), true);
                    }
                    else if (targetType == typeof(DateTime))
                    {
                        // let's convert manually using the ToString and the Parse methods 
                        result = System.DateTime.Parse(value.ToString());
                    }
                    else if (FindFallbackConversion(sourceType, targetType, out var fallbackMethod))
                    {
                        // Same matching rules as the primary method, but only tried after the
                        // primitive, enum and DateTime steps.
                        result = fallbackMethod.Invoke(null, new[] {value});
                    }
                    else
                    {
                        // now it becomes tricky!
                        // we have to check several scenarios
                        // first. Is the target object a array/collection?
                        var sourceInterfaces = sourceType.GetInterfaces();
                        // String implements IEnumerable, so a string source counts as enumerable
                        // here; ConvertCollection still treats it as a single item.
                        var sourceIsEnumerable = false;
                        for (var i = 0; i < sourceInterfaces.Length; i++)
                            if (sourceInterfaces[i] == typeof(IEnumerable))
                            {
                                sourceIsEnumerable = true;
                                break;
                            }

                        if (targetType == typeof(string))
                        {
                            // Sources that are not enumerable use ToString, while collections go
                            // through JoinToString, which converts each item and wraps the joined
                            // text.
                            if (!sourceIsEnumerable)
                                result = value.ToString();
                            else
                                result = JoinToString(sourceType, value);
                        }
                        else
                        {
                            var targetInterfaces = targetType.GetInterfaces();
                            var targetIsEnumerable = false;
                            for (var i = 0; i < targetInterfaces.Length; i++)
                                if (targetInterfaces[i] == typeof(IEnumerable))
                                {
                                    targetIsEnumerable = true;
                                    break;
                                }

                            // Enumerable targets such as arrays, lists or enumerable interfaces
                            // are filled element by element; any other target goes to ChangeType,
                            // which throws for types it cannot handle, so the result comes from
                            // CreateEmpty.
                            if (targetIsEnumerable)
                                result = ConvertCollection(targetType, sourceType, value, sourceIsEnumerable);
                            else
                                result = Convert.ChangeType(value, targetType);
                        }
                    }
                }
            }
            catch
            {
                result = CreateEmpty(targetType);
            }

            return result;
        }

        // creates an empty type for reference types
        private static object CreateEmpty(System.Type type, int length = 0)
        {
            // Arrays get the requested length with default elements; ConvertCollection passes the
            // item count here so it can fill the slots by index.
            if (type.IsArray)
                return Array.CreateInstance(type.GetElementType(), length);

            if (type == typeof(string))
                return string.Empty;

            // An enumerable interface is given an array of its first generic argument, or of
            // object when it is not generic, so IList<int> gives int[] and IEnumerable gives
            // object[]; any other interface is rejected.
            if (type.IsInterface)
            {
                var interfaces = type.GetInterfaces();
                var isEnumerable = type == typeof(IEnumerable);
                for (var i = 0; i < interfaces.Length; i++)
                    if (interfaces[i] == typeof(IEnumerable))
                    {
                        isEnumerable = true;
                        break;
                    }

                System.Type elementType;
                if (isEnumerable)
                {
                    if (type.IsGenericType)
                        elementType = type.GetGenericArguments()[0];
                    else
                        elementType = typeof(object);

                    return Array.CreateInstance(elementType, length);
                }

                throw new ArgumentException(StringTable.GetString230() + type.ToString() + StringTable.GetString231());
            }

            object instance;
            try
            {
                // Value types give their default, such as 0, and classes need a public
                // parameterless constructor; a failure here becomes an ArgumentException.
                instance = Activator.CreateInstance(type);
            }
            catch
            {
                throw new ArgumentException(StringTable.GetString232() + type.ToString());
            }

            if (instance == null && Nullable.GetUnderlyingType(type) == null)
                throw new ArgumentException(StringTable.GetString230() + type.ToString() + StringTable.GetString231());

            return instance;
        }

        /// <summary>
        /// Builds the target from every item of an enumerable source, or from the source as a
        /// single item; a string source is always one item, so "5" to List&lt;int&gt; gives a list
        /// holding 5.
        /// </summary>
        private static object ConvertCollection(System.Type targetType, System.Type sourceType, object value, bool sourceIsEnumerable)
        {
            try
            {
                var fromCollection = sourceIsEnumerable && sourceType != typeof(string);
                System.Type elementType;
                // The element type comes from the array type or from the first generic argument,
                // so a target that is neither array nor generic throws here and ends in
                // ConvertValue's catch.
                if (targetType.IsArray)
                    elementType = targetType.GetElementType();
                else
                    elementType = targetType.GetGenericArguments()[0];
                var count = 1;
                if (fromCollection)
                    count = CountItems(sourceType, value);

                // An empty source gives CreateEmpty for the target, for example a zero-length
                // array.
                if (count > 0)
                {
                    var collection = CreateEmpty(targetType, count);
                    // isArray is read from the created object, not from the target type, because
                    // an interface target such as IEnumerable<int> is created as an array by
                    // CreateEmpty.
                    var isArray = collection.GetType().IsArray;
                    MethodInfo addMethod = null;
                    MethodInfo setMethod = null;
                    if (isArray)
                        setMethod = collection.GetType().GetMethod(StringTable.GetString233(),
                            new[] {typeof(object), typeof(int)});
                    else
                        addMethod = collection.GetType().GetMethod(StringTable.GetString234());

                    var index = 0;
                    var items = fromCollection ? value as IEnumerable : new[] {value};
                    foreach (var item in items)
                    {
                        // Each element is converted recursively, so a bad element becomes its
                        // type's default instead of failing the whole collection: List<string>
                        // {"1", "x"} to int[] gives {1, 0}.
                        var converted = ConvertValue(item, elementType);

                        if (isArray)
                        {
                            // Array slots are filled by index through the method looked up with
                            // (object, int) parameters; other collections use a one-argument
                            // method found by name.
                            setMethod.Invoke(collection, new[] {converted, index});
                            index++;
                        }
                        else
                        {
                            addMethod.Invoke(collection, new[] {converted});
                        }
                    }

                    return collection;
                }

                return CreateEmpty(targetType);
            }
            catch (Exception ex)
            {
                // The exception is logged through the platform logger and thrown again;
                // ConvertValue's catch then turns it into an empty result.
                LORVIBEX.Platform.Instance.logger.Exception(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Uses ICollection.Count when the type implements it, and otherwise enumerates the whole
        /// value once to count it; the interface scan stops early once both interfaces are found.
        /// </summary>
        private static int CountItems(System.Type type, object value)
        {
            var interfaces = type.GetInterfaces();
            var isEnumerable = false;
            var isCollection = false;
            int i;
            for (i = 0; i < interfaces.Length; i++)
            {
                if (interfaces[i] == typeof(IEnumerable))
                    isEnumerable = true;
                if (interfaces[i] == typeof(ICollection))
                    isCollection = true;
                if (isEnumerable && isCollection)
                    break;
            }

            if (isCollection) return (value as ICollection).Count;
            var count = 0;
            foreach (var item in value as IEnumerable) count++;

            return count;
        }

        private static bool IsIntegerType(System.Type type)
        {
            int i;
            for (i = 0; i < integerTypes.Length; i++)
                if (type == integerTypes[i])
                    return true;

            return false;
        }

        /// <summary>
        /// Converts every item with ConvertTo&lt;string&gt;, so a nested collection is itself
        /// joined and wrapped and a null item becomes an empty string, then joins the parts with
        /// the GetString58 string and surrounds the result with the GetString235 and GetString229
        /// strings.
        /// </summary>
        private static string JoinToString(System.Type type, object value)
        {
            try
            {
                var items = value as IEnumerable;
                var parts = new List<string>();
                foreach (var item in items)
                {
                    parts.Add(ConvertTo<string>(item));
                }

                var joined = string.Join(StringTable.GetString58(), parts);
                return StringTable.GetString235() + joined + StringTable.GetString229();
            }
            catch (Exception ex)
            {
                LORVIBEX.Platform.Instance.logger.Exception(ex);
                throw ex;
            }
        }

        private static bool FindPrimaryConversion(System.Type sourceType, System.Type targetType, out MethodInfo method)
        {
            return FindConversionMethod(sourceType, targetType, StringTable.GetString236(), out method);
        }

        /// <summary>
        /// Differs from FindPrimaryConversion only in the method name it searches for; ConvertValue
        /// tries it later in the sequence.
        /// </summary>
        private static bool FindFallbackConversion(System.Type sourceType, System.Type targetType, out MethodInfo method)
        {
            return FindConversionMethod(sourceType, targetType, StringTable.GetString237(), out method);
        }

        /// <summary>
        /// Searches the public static methods of the source type first and then those of the target
        /// type, taking the first whose name matches, whose return type is exactly targetType and
        /// whose first parameter is exactly sourceType; base classes and interfaces of the source
        /// do not match.
        /// </summary>
        private static bool FindConversionMethod(System.Type sourceType, System.Type targetType, string methodName, out MethodInfo method)
        {
            var methods = sourceType.GetMethods(
                BindingFlags.Public | BindingFlags.Static);
            for (var i = 0; i < methods.Length; i++)
            {
                var candidate = methods[i];
                if (candidate.Name == methodName && candidate.ReturnType == targetType && candidate.GetParameters()[0].ParameterType == sourceType)
                {
                    method = candidate;
                    return true;
                }
            }

            methods = targetType.GetMethods(
                BindingFlags.Public | BindingFlags.Static);
            for (var i = 0; i < methods.Length; i++)
            {
                var candidate = methods[i];
                if (candidate.Name == methodName && candidate.ReturnType == targetType && candidate.GetParameters()[0].ParameterType == sourceType)
                {
                    method = candidate;
                    return true;
                }
            }

            method = null;
            return false;
        }
    }
}
