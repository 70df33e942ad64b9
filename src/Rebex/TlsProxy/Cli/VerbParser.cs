/*
 * Turns a command line into a validated verb-options instance. The parser binds the arguments to
 * one of the given verb types. A missing instance or a help flag shows a help page. Binding or
 * validation failures are logged with usage text. Every failure path returns null.
 */
using Rebex.CmdParse;

using Serilog;

using System;
using System.Linq;

namespace Rebex.TlsProxy.Cli
{
    static class VerbParser
    {
        /// <summary>
        /// Check if args contains --run-as-service
        /// </summary>
        public static bool RunAsService(string[] args)
        {
            // Exact element match on the raw arguments, so a form such as --run-as-service=true is
            // not detected.
            return args.Contains("--" + VerbOptionsBase.Option_RunAsService);
        }

        /// <summary>
        /// Parses command line options and returns instance of concrete verb type.
        /// </summary>
        public static TVerb? Parse<TVerb>(Type[] verbTypes, string[] options)
            where TVerb : VerbOptionsBase
        {
            var parseResult = Parser.Parse(verbTypes, options);
            var instanceRaw = parseResult.Instance;
            var typedInstance = (VerbOptionsBase?)instanceRaw;

            if (typedInstance is null)
            {
                VerbOptionsBase.DisplayDefaultHelp();
                return null;
            }

            // Help is checked before the parse outcome, so a set help flag wins over any binding
            // or validation errors.
            if (typedInstance.Help)
            {
                typedInstance.DisplayHelp();
                return null;
            }

            TVerb? parsedOptions = null;
            {
                ParseResult? parseResult2 = parseResult;
                Parsed? parseResult3 = parseResult2 as Parsed;
                if (parseResult3 != null)
                {
                    // successfully parsed
                    var validationErrors = typedInstance.Validate();
                    // Validate also runs InitializeValues when no errors are found, so a returned
                    // instance is already initialized.
                    if (validationErrors.Count == 0)
                    {
                        // Throws InvalidCastException if the bound verb type does not derive from
                        // TVerb.
                        parsedOptions = (TVerb)typedInstance;
                    }
                    else
                    {
                        foreach (var error in validationErrors)
                        {
                            Log.Error(error.ToString()!);
                        }

                        Log.Information("Usage: {message:l}", Rebex.CmdParse.HelpText.Usage(typedInstance.GetType(), "tlsproxy"));
                    }
                }
                else
                {
                    {
                        NotParsed? parseResult4 = parseResult2 as NotParsed;
                        if (parseResult4 != null)
                        {
                            var errors = parseResult4.BindingResult.Errors;
                            foreach (var error in errors)
                            {
                                Log.Error(error.ToString());
                            }
                            Log.Information("Usage: {message:l}", Rebex.CmdParse.HelpText.Usage(typedInstance.GetType(), "tlsproxy"));
                        }
                        else
                        {
                            // Reached only if the parser returns a result that is neither Parsed
                            // nor NotParsed.
                            throw new NotSupportedException();
                        }
                    }
                }
            }

            if (parsedOptions == null)
            {
                // For example, if GetCommand gives "tlsproxy svc install", the hint names
                // "tlsproxy svc install --help" and "tlsproxy svc install -?".
                Log.Information("Execute '{message:l}' or '{msg:l}' for help.", GetCommand(typedInstance.GetType()) + " --help", GetCommand(typedInstance.GetType()) + " -?");
            }

            return parsedOptions;
        }

        public static string GetCommand(Type cli)
        {
            // Trimming keeps surrounding whitespace out of the text that callers append " --help"
            // to.
            var command = Rebex.CmdParse.HelpText.VerbCommand(cli, "tlsproxy").Trim();
            return command;
        }
    }
}
