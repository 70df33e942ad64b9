using System;

#nullable enable

internal static class QueryDefaults {

   /// <summary>
   ///  Defines the string to identify an OpenSSH extension used to query a list of supported extensions by a remote agent.
   /// </summary>
   public const string QueryKeyword = "query";

   /// <summary>
   /// Lazily supplies query text from a value defined elsewhere.
   /// </summary>
   public static Lazy<string> LazyQueryText = PageantConnection.PageantNative.PipeName;
}
#nullable restore
