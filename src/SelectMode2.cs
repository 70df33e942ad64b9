/// <summary>
/// Poll mode of an ITransport2; SelectModeExtensions maps it to SelectMode.
/// </summary>
public enum SelectMode2
{
    Default2 = 0,
}
