namespace Rebex
{
    /// <summary>
    /// Severity of a log entry; a higher value is more severe, so a writer drops entries below its own level.
    /// Custom levels between the named ones (status 33, warning 35, fatal 50) are cast from numbers.
    /// </summary>
    public enum LogLevel
    {
        Verbose = 10,
        Debug = 20,
        Info = 30,
        Error = 40,
        Off = 100,
    }
}
