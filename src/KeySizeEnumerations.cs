/*
 * Extension methods that expand KeySizes ranges into every individual key size they allow, one
 * range or a whole collection at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

#nullable disable
internal static class KeySizeEnumerations
{
  public static IEnumerable<int> EnumerateKeySizes(this KeySizes keySizes)
  {
    // Because the method is an iterator, this null check runs only when enumeration starts, not
    // when the method is called.
    if (keySizes == null)
      throw new ArgumentNullException(nameof (keySizes));
    // For MinSize 128, MaxSize 256 and SkipSize 64 this yields 128, 192, 256; if MinSize exceeds
    // MaxSize nothing is yielded.
    for (int size = keySizes.MinSize; size <= keySizes.MaxSize; size += keySizes.SkipSize)
    {
      yield return size;
      // A SkipSize of zero would never advance the loop, so such a range yields only MinSize once.
      if (keySizes.SkipSize == 0)
        break;
    }
  }

  public static IEnumerable<int> EnumerateAllKeySizes(this IEnumerable<KeySizes> keySizesCollection)
  {
    if (keySizesCollection == null)
      throw new ArgumentNullException(nameof (keySizesCollection));
    // Ranges are flattened in collection order; sizes that appear in several ranges are yielded
    // more than once.
    return keySizesCollection.SelectMany<KeySizes, int>(new Func<KeySizes, IEnumerable<int>>(KeySizeEnumerations.EnumerateKeySizes));
  }
}
