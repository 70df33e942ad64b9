internal static class KindExtensions {

   /// <summary>
   /// True only for the three listed kinds; all other kinds are non-standard.
   /// </summary>
   public static bool IsStandard(this AgentKind kind) {
      if (kind == AgentKind.ruk || kind == AgentKind.rur || kind == AgentKind.rus) {
         return true;
      }
      return false;
   }
}
