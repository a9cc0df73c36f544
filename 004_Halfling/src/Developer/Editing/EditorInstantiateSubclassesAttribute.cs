using System;

namespace Halfling.Developer.Editing;

/// <summary>
/// On a base type: editors that add an element of this type let the user pick which of its
/// instantiable subclasses to create.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public class EditorInstantiateSubclassesAttribute : Attribute
{
}
