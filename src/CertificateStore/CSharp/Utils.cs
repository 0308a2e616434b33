/*
 * Creates a new object of a requested type and fills it by reflection from any source object,
 * copying values between properties that share a name. Each public property of the target is
 * looked up on the source, ignoring case. A value is copied only when the source can be read, the
 * target can be written, and both types match once any Nullable wrapper is removed. Errors during
 * copying are swallowed, so the caller gets back a partly or fully filled object. A null source
 * gives an object holding its defaults.
 */
using System;
using System.Reflection;

namespace CertificateStore.CSharp
{
    internal class Utils
    {
        public static TDATA Map<TDATA>(object oldObject) where TDATA : new()
        {
            TDATA newObject = new TDATA();
            try
            {
                if (oldObject == null)
                {
                    return newObject;
                }

                Type targetType = typeof(TDATA);
                Type sourceType = oldObject.GetType();

                PropertyInfo[] targetProperties = targetType.GetProperties();
                if (targetProperties.Length > 0)
                {
                    foreach (PropertyInfo targetProperty in targetProperties)
                    {
                        // The lookup also includes non-public source properties, so a private
                        // property whose name matches a public target property is copied too.
                        PropertyInfo sourceProperty = sourceType.GetProperty(targetProperty.Name,
                            BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public |
                            BindingFlags.NonPublic | BindingFlags.ExactBinding);
                        if (sourceProperty != null)
                        {
                            if (sourceProperty.CanRead && targetProperty.CanWrite)
                            {
                                Type sourcePropertyType = sourceProperty.PropertyType;
                                Type targetPropertyType = targetProperty.PropertyType;

                                // Stripping Nullable<T> on both sides lets an int? source fill an
                                // int target and the other way round.
                                if (sourcePropertyType.IsGenericType &&
                                    sourcePropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                                {
                                    sourcePropertyType = sourcePropertyType.GetGenericArguments()[0];
                                }

                                if (targetPropertyType.IsGenericType &&
                                    targetPropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                                {
                                    targetPropertyType = targetPropertyType.GetGenericArguments()[0];
                                }

                                // No conversion is attempted, so a string target is not filled
                                // from an X500DistinguishedName or int source of the same name.
                                if (targetPropertyType == sourcePropertyType)
                                {
                                    object sourceValue = sourceProperty.GetValue(oldObject);
                                    targetProperty.SetValue(newObject, sourceValue);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // If any step throws, for example an ambiguous case-insensitive name match from
            // GetProperty, the loop stops there. Properties set before the failure keep their
            // values and the rest keep their defaults.
            return newObject;
        }
    }
}
