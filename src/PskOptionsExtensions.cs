/// <summary>
/// True when the NoEarlyData bit of the policy is not set.
/// </summary>
internal static class PskOptionsExtensions
{
    public static bool IsFlagClear (this KeyPolicy self) =>
        (self & KeyPolicy.NoEarlyData) == 0;
}
