using System;

namespace Halfling.SourceGenerators;

/// <summary>
/// Marks a vector type for swizzle properties: one property for every ordered choice of
/// <see cref="SourceComponents"/> with as many places as <see cref="TargetComponents"/>, returning a
/// target type (so X, Y into a 3-component target gives XXX, XXY ... YYY). The
/// properties are written out in the type's source; the attribute records how they were made.
/// </summary>
[AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class GenerateSwizzlesAttribute : Attribute {
    /// <summary>
    /// The target named in source form, e.g. "TVector3&lt;T&gt;".
    /// </summary>
    public GenerateSwizzlesAttribute(string[] sourceComponents, string targetTypeName, string[] targetComponents) {
        SourceComponents = sourceComponents;
        TargetTypeName = targetTypeName;
        TargetComponents = targetComponents;
    }

    /// <summary>
    /// The target given as a type, e.g. a tuple type.
    /// </summary>
    public GenerateSwizzlesAttribute(string[] sourceComponents, Type targetType, string[] targetComponents)
        : this(sourceComponents, targetType.ToString(), targetComponents) {
        TargetType = targetType;
    }

    public string[] SourceComponents { get; }

    public string TargetTypeName { get; }

    /// <summary>
    /// The target type when it was given as a type; null when it was given by name.
    /// </summary>
    public Type? TargetType { get; }

    public string[] TargetComponents { get; }
}
