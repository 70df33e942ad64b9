// ReSharper disable once CheckNamespace
internal static class AlertExtensions2
{
    public const string NoneText = "None.";
    /// <summary>
    /// A null optional throws ArgumentNullException; an empty one yields NoneText, otherwise the
    /// alert's own description is returned.
    /// </summary>
    public static string DescribeAlert(this Optional<Alert> optAlert) => optAlert != null ? optAlert.Match<string>(alert => alert.GetDescription(), () => AlertExtensions2.NoneText) : throw new System.ArgumentNullException(nameof (optAlert));
}
