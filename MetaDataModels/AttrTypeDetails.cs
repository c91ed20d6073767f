/*
 * Mutable holder for a type's classification flags and element type; no logic here sets or checks
 * them.
 */
using System;

namespace ObvaRen.GraphQL.MetaDataModels;

public class AttrTypeDetails
{
    public bool NotSupportedType { get; set; } = default;
    public bool IsComplexObject { get; set; } = default;
    public bool IsCollection { get; set; } = default;
    public Type ElementType { get; set; } = default;
    public string ElementTypeName { get; set; } = default;
}
