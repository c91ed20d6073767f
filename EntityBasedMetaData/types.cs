/*
 * Classifies CLR property types for metadata building. ScalerTypes recognises a fixed set of
 * simple type names, and NotSupportedTypes rejects enums and any type whose full name contains
 * certain words. AttributeDetailsProvider combines both into an AttrTypeDetails that gives the
 * element type and marks collections, complex objects and unsupported types. Arrays and
 * System.Collection types are reduced to their element type, and Nullable<T> is unwrapped by
 * recursion.
 */
using ObvaRen.GraphQL.MetaDataModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvaRen.GraphQL.EntityBasedMetaData
{
    public static class ScalerTypes
    {
        private static readonly string[] Types = new[]
        {
            "String",
            "Int32",
            "Int64",
            "Single",
            "Double",
            "Decimal",
            "Boolean",
            "Guid",
            "DateTime",
            "DateTimeOffset",
            "TimeSpan"
        };


        public static bool IsScaler(string typeName)
        {
            // The match is exact and case-sensitive on Type.Name, so "Int32" matches but "int"
            // does not.
            return Types.Any(p => p == typeName);
        }

        public static bool IsScaler(Type type)
        {
            return IsScaler(type.Name);
        }
    }
    public static class NotSupportedTypes
    {
        private static readonly string[] types = new[]
        {
            "Dictionary",
            "KeyValuePair",
            "TimeZone",
            "Object",
            "dynamic",
            "Dynamic"
        };

        public static bool IsNotSupported(Type type)
        {
            if (type.IsEnum)
            {
                return true;
            }

            // This is a substring match on FullName. "System.Object" matches "Object", and a
            // closed generic such as List<Dictionary<string,int>> also matches, because its full
            // name lists its type arguments.
            return types.Any(p => type.FullName.Contains(p));
        }
    }

    public static class AttributeDetailsProvider
    {
        public static AttrTypeDetails Get(Type propertyType)
        {
            var attrTypeDetails = new AttrTypeDetails();

            // The element type of an array is checked as it stands, without nullable unwrapping.
            // For int?[] the element name is "Nullable`1", which is then counted as a complex
            // object.
            if (propertyType.IsArray)
            {
                attrTypeDetails.IsCollection = true;
                attrTypeDetails.ElementTypeName = propertyType.GetElementType().Name;
                attrTypeDetails.ElementType = propertyType.GetElementType();
                attrTypeDetails.IsComplexObject = !ScalerTypes.IsScaler(attrTypeDetails.ElementTypeName);
                attrTypeDetails.NotSupportedType = NotSupportedTypes.IsNotSupported(attrTypeDetails.ElementType);
            }
            else if (NotSupportedTypes.IsNotSupported(propertyType))
            {
                // This check runs before the collection branch, so a Dictionary lands here as an
                // unsupported type that is not a collection.
                attrTypeDetails.ElementTypeName = propertyType.Name;
                attrTypeDetails.ElementType = propertyType;
                attrTypeDetails.NotSupportedType = true;
            }
            else if (propertyType.FullName.Contains("System.Collection"))
            {
                attrTypeDetails.IsCollection = true;

                // A non-generic collection holds objects, which are not supported.
                var typeArg = propertyType.GetGenericArguments().FirstOrDefault() ?? typeof(object);

                // For generic collections, only the first type argument is described.
                attrTypeDetails.ElementTypeName = typeArg.Name;
                attrTypeDetails.ElementType = typeArg;
                attrTypeDetails.IsComplexObject = !ScalerTypes.IsScaler(attrTypeDetails.ElementTypeName);
                attrTypeDetails.NotSupportedType = NotSupportedTypes.IsNotSupported(attrTypeDetails.ElementType);
            }
            else if (propertyType.FullName.Contains("Nulla"))
            {
                var nullableType = Nullable.GetUnderlyingType(propertyType);

                // If the name contains "Nulla" but the type is not Nullable<T>, the default
                // details are returned: every flag is false and there is no element type.
                if (nullableType != null)
                {
                    // Recurses on T, so int? is described exactly like Int32: a scalar that is not
                    // a collection, with the name "Int32".
                    attrTypeDetails = Get(propertyType.GetGenericArguments().First());
                }
            }
            else
            {
                attrTypeDetails.IsCollection = false;

                attrTypeDetails.ElementTypeName = propertyType.Name;
                attrTypeDetails.ElementType = propertyType;
                // Any name outside the scaler list, such as Byte or Char, counts as a complex
                // object, and recursive building will reflect over its properties.
                attrTypeDetails.IsComplexObject = !ScalerTypes.IsScaler(attrTypeDetails.ElementTypeName);
            }
            
            return attrTypeDetails;
        }
    }
}
