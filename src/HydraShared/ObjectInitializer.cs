using System;
using System.Reflection;
using System.Collections;
using System.Linq;

namespace HydraShared
{
    public static class ObjectInitializer
    {
        public static void InitializeIfNull<T>(T obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            // Properties come from the static type T rather than the runtime type, so members only
            // declared on a derived class are not visited. A nested object created below is visited
            // with its own type as T.
            foreach (var prop in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite))
            {
                var value = prop.GetValue(obj);
                var type = prop.PropertyType;

                // Only null values are replaced; existing values and value-type properties stay
                // untouched.
                if (value == null)
                {
                    // 字符串类型设置为空字符串
                    if (type == typeof(string))
                    {
                        prop.SetValue(obj, "");
                    }
                    // 集合类型设置为空集合
                    else if (typeof(IEnumerable).IsAssignableFrom(type) && type.IsGenericType)
                    {
                        // The rebuilt type equals the property type, so it must be concrete with a
                        // public parameterless constructor; an interface or abstract collection
                        // type makes CreateInstance throw.
                        var listType = type.GetGenericTypeDefinition().MakeGenericType(type.GenericTypeArguments);
                        prop.SetValue(obj, Activator.CreateInstance(listType));
                    }
                    // 类类型，新建对象
                    // An array starts empty; a class without a parameterless constructor stays null.
                    else if (type.IsClass && type != typeof(string) && (type.IsArray || type.GetConstructor(Type.EmptyTypes) != null))
                    {
                        var instance = type.IsArray ? Array.CreateInstance(type.GetElementType()!, 0) : Activator.CreateInstance(type);
                        typeof(ObjectInitializer).GetMethod(nameof(InitializeIfNull)).MakeGenericMethod(type).Invoke(null, new[] { instance });
                        prop.SetValue(obj, instance);
                    }
                }
            }
        }
    }
}
