using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Indicates that a struct is read-only, that is, methods on the struct cannot cause modifications to it.
    /// </summary>
    internal sealed class IsReadOnlyAttribute : Attribute
    {
    }
}
