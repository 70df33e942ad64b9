namespace Rebex.CmdParse.Errors
{
    /// <summary>
    /// Base of the errors the parser reports.
    /// </summary>
    public abstract class ParseError : IError
    {
        protected ParseError(string message)
        {
            Message = message;
        }

        /// <inheritdoc/>
        public string Message { get; }

        public override string ToString()
        {
            return Message;
        }
    }

    /// <summary>
    /// The first word is not a known verb.
    /// </summary>
    public sealed class UnknownVerbError : ParseError
    {
        public UnknownVerbError(string verb)
            : base($"Unknown command '{verb}'.")
        {
        }
    }

    /// <summary>
    /// The words typed name a group of verbs ("tunnel") but none of its sub-verbs.
    /// </summary>
    public sealed class MissingSubVerbError : ParseError
    {
        public MissingSubVerbError(string command, string subVerbs)
            : base($"Command '{command}' needs one of: {subVerbs}.")
        {
        }
    }

    /// <summary>
    /// An option the verb does not declare.
    /// </summary>
    public sealed class UnknownOptionError : ParseError
    {
        public UnknownOptionError(string token)
            : base($"Unknown option '{token}'.")
        {
        }
    }

    /// <summary>
    /// An option that takes a value was given without one.
    /// </summary>
    public sealed class MissingValueOptionError : ParseError
    {
        public MissingValueOptionError(string option)
            : base($"Option {option} requires a value.")
        {
        }
    }

    /// <summary>
    /// An option was given more than once.
    /// </summary>
    public sealed class RepeatedOptionError : ParseError
    {
        public RepeatedOptionError(string option)
            : base($"Option {option} is specified more than once.")
        {
        }
    }

    /// <summary>
    /// A value could not be converted to the type of its property.
    /// </summary>
    public sealed class BadFormatConversionError : ParseError
    {
        public BadFormatConversionError(string name, string value, string expected)
            : base($"Value '{value}' of {name} is invalid ({expected}).")
        {
        }
    }

    /// <summary>
    /// A required option was not given.
    /// </summary>
    public sealed class MissingRequiredOptionError : ParseError
    {
        public MissingRequiredOptionError(string option)
            : base($"Required option {option} is missing.")
        {
        }
    }

    /// <summary>
    /// A required positional value was not given.
    /// </summary>
    public sealed class MissingRequiredValueError : ParseError
    {
        public MissingRequiredValueError(string name)
            : base($"Required value <{name}> is missing.")
        {
        }
    }

    /// <summary>
    /// A word was left over after all positional values were filled.
    /// </summary>
    public sealed class UnexpectedValueError : ParseError
    {
        public UnexpectedValueError(string value)
            : base($"Unexpected value '{value}'.")
        {
        }
    }
}
