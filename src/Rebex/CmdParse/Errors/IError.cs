namespace Rebex.CmdParse.Errors
{
    /// <summary>
    /// An error found while parsing or validating the command line; ToString gives the message.
    /// </summary>
    public interface IError
    {
        /// <summary>
        /// Gets the message describing the error.
        /// </summary>
        string Message { get; }
    }
}
