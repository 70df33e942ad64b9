/*
 * Attribute carrying one byte value, allowed once per class, struct, method, interface or
 * delegate, and not inherited.
 */
using System;

[Marker]
[AttributeUsage(
AttributeTargets.Class | AttributeTargets.Struct
| AttributeTargets.Method | AttributeTargets.Interface
| AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
sealed class IdAttribute : Attribute
{
    public readonly byte Id;
    public IdAttribute(byte value) { Id = value; }
}
