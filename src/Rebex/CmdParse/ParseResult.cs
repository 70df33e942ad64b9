using System.Collections.Generic;

using Rebex.CmdParse.Errors;

namespace Rebex.CmdParse
{
    /// <summary>
    /// Result of <see cref="Parser.Parse"/>: either <see cref="Parsed"/> or <see cref="NotParsed"/>.
    /// </summary>
    public abstract class ParseResult
    {
        protected ParseResult(object? instance)
        {
            Instance = instance;
        }

        /// <summary>
        /// Gets the options instance of the verb the command line names, filled with what could be
        /// bound; null when no verb could be chosen at all.
        /// </summary>
        public object? Instance { get; }
    }

    /// <summary>
    /// The command line was bound without errors.
    /// </summary>
    public sealed class Parsed : ParseResult
    {
        public Parsed(object instance)
            : base(instance)
        {
        }
    }

    /// <summary>
    /// The command line had errors; <see cref="BindingResult"/> lists them.
    /// </summary>
    public sealed class NotParsed : ParseResult
    {
        public NotParsed(object? instance, BindingResult bindingResult)
            : base(instance)
        {
            BindingResult = bindingResult;
        }

        /// <summary>
        /// Gets the outcome of binding the words to the options.
        /// </summary>
        public BindingResult BindingResult { get; }
    }

    /// <summary>
    /// The errors found while binding the words of the command line.
    /// </summary>
    public sealed class BindingResult
    {
        public BindingResult(IReadOnlyList<IError> errors)
        {
            Errors = errors;
        }

        /// <summary>
        /// Gets the errors, in the order they were found.
        /// </summary>
        public IReadOnlyList<IError> Errors { get; }
    }
}
