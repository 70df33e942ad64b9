/*
 * Parameterless attribute that is applied to itself and to IdAttribute.
 */
using System;

[Marker]
sealed class MarkerAttribute : Attribute
{
    public MarkerAttribute() { }
}
