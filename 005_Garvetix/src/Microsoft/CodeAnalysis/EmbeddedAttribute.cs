#nullable enable
using System;

namespace Microsoft.CodeAnalysis;

/// <summary>
/// Used to embed/copy the auto-generated <c>#nullable</c> attributes into each project.
/// </summary>
sealed class EmbeddedAttribute : Attribute
{
}
