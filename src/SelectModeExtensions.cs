/*
 * Maps every SelectMode2 value to SelectMode.SelectRead, ignoring the input.
 */
using System.Net.Sockets;

internal static class SelectModeExtensions
{
  public static SelectMode GetSelectMode(this SelectMode2 mode) => SelectMode.SelectRead;
}
