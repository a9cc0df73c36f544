/*
 * Marker attribute for properties; it carries no data.
 */
using System;

#nullable enable
namespace Garvetix.Input;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
class DynamicCustomInputsAttribute : Attribute { }
