using System;

/// <summary>
/// Marks a type or member that holds secret material (keys, secrets, passwords); the marker itself changes nothing at run time.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
internal sealed class SensitiveDataAttribute : Attribute
{
}
