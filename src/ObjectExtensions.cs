/// <summary>
/// Returns the value's ToString text, or the literal "&lt;Null&gt;" for null.
/// </summary>
internal static class ObjectExtensions
{
    public static string ToDisplayString(this object value)
    {
        if (value != null)
        {
            return value.ToString();
        }
        return "<Null>";
    }
}
