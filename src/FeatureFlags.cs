#nullable enable

internal class FeatureFlags {

   /// <summary>
   /// A mutable static switch that is on by default; it controls the uid fallback in the MSYS2
   /// transport.
   /// </summary>
   public static bool IsEnabled = true;

   public FeatureFlags() {
   }
}
#nullable restore
