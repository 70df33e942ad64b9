using Rebex.CmdParse;
using Rebex.CmdParse.Errors;

using Serilog;
using Serilog.Events;

using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Rebex.TlsProxy.Cli
{
    /// <summary>
    /// Verb CLI options.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("GeneratedRegex", "SYSLIB1045:Convert to \'GeneratedRegexAttribute\'.", Justification = "CmdParse requires it to be instance.")]
    public abstract class VerbOptionsBase
    {
        /// <summary>
        /// Name of --run-as-service option.
        /// </summary>
        public const string Option_RunAsService = "run-as-service";

        /// <summary>
        /// Name of --wait-for-keypress option.
        /// </summary>
        public const string Option_WaitForKeyPressUponExit = "wait-for-keypress";

        /// <summary>
        /// A generic string for all boolean options.
        /// </summary>
        public const string AllowedBool = "true|false";

        /// <summary>
        /// A generic string for allowed numbers.
        /// </summary>
        public const string AllowedNumber = "[0-9]+";

        /// <summary>
        /// Gets filename of the man page for help.
        /// </summary>
        public abstract string ManPageFileName { get; }

        /// <summary>
        /// Gets or sets value of --run-as-service option.
        /// </summary>
        [Option(Option_RunAsService)]
        public bool RunAsService { get; set; }

        /// <summary>
        /// Gets or sets value of --wait-for-keypress option.
        /// </summary>
        [Option(Option_WaitForKeyPressUponExit)]
        public bool WaitForKeyPressUponExit { get; set; }

        /// <summary>
        /// Gets or sets value of --verbose option.
        /// </summary>
        [Option("verbose")]
        public bool Verbose { get; set; }

        /// <summary>
        /// Gets or sets value of --debug option.
        /// </summary>
        [Option("debug")]
        public bool Debug { get; set; }

        /// <summary>
        /// Gets or sets value of --help option.
        /// </summary>
        [Option('?', "help")]
        public bool Help { get; set; }

        /// <summary>
        /// Gets selected <see cref="LogEventLevel"/> value based on current CLI options.
        /// </summary>
        public LogEventLevel LogLevel => Verbose ? LogEventLevel.Verbose
            : Debug ? LogEventLevel.Debug
            : LogEventLevel.Information;

        /// <summary>
        /// Performs additional initialization logic after all options has been initialized and validated.
        /// </summary>
        protected virtual void InitializeValues()
        {
        }

        /// <summary>
        /// Calls all derived (and private) validation logic for this instance.
        /// </summary>
        public IList<IError> Validate()
        {
            // Errors from every property are collected before returning, so the user sees all
            // invalid options at once instead of only the first.
            var errors = new List<IError>();

            // Only public instance properties are returned here, so pattern rules on non-public
            // properties are never checked.
            var properties = GetType().GetProperties();
            foreach (var item in properties)
            {
                Validate(item.Name, errors);
            }

            // InitializeValues runs only on fully valid input, so derived values are never
            // computed from rejected option values.
            if (errors.Count == 0)
                InitializeValues();

            return errors;
        }

        private void Validate(string optionName, IList<IError> errors)
        {
            var property = GetType().GetProperty(optionName);
            // A property that is null (an option not given) is skipped, so pattern rules apply
            // only to values that were actually supplied.
            var propertyValue = property.GetValue(this);

            if (propertyValue == null)
                return;

            var regexAttributes = property.GetCustomAttributes(typeof(RegexPatternAttribute), true);
            if (regexAttributes.Length == 0)
            {
                // Regex attribute not found
                return;
            }

            foreach (var regexAttr_ in regexAttributes)
            {
                var regexAttr = (RegexPatternAttribute)regexAttr_;
                var isValid = regexAttr.IsValid(propertyValue);
                if (isValid)
                    continue;
                // Index 0 assumes every property carrying a pattern rule also carries an
                // OptionAttribute; without one this indexing throws.
                var optionAttribute = property.GetCustomAttributes(typeof(OptionAttribute), true)[0] as OptionAttribute;

                // Message precedence: an explicit ErrorMessage, then Label, then the list of
                // supported values, then a generic format message.
                if (regexAttr.ErrorMessage != null)
                    errors.Add(new ValidationError(regexAttr.ErrorMessage));
                else if (regexAttr.Label != null)
                    errors.Add(new ValidationError($"Value of option --{optionAttribute!.LongName} is invalid ({regexAttr.Label})."));
                else if (regexAttr.ErrorMessageResourceName != null)
                    errors.Add(new ValidationError($"Value of option --{optionAttribute!.LongName} is invalid (supported values: {regexAttr.ErrorMessageResourceName})."));
                else
                    errors.Add(new ValidationError("Value of option --" + optionAttribute!.LongName + " has invalid format."));
            }
        }

        /// <summary>
        /// Displays help about the CLI command verb.
        /// </summary>
        public void DisplayHelp()
        {
            // With ManPageFileName "TlsProxy-tunnel-x" this returns "TlsProxy/tunnel-x", so the
            // page is read from docs/TlsProxy/tunnel-x.md.
            var command = GetPathIfPrefixed("TlsProxy");

            var pageName = command ?? ManPageFileName ?? AppConstants.LogDirectory;

            DisplayHelp(pageName);
        }

        /// <summary>
        /// Displays default help.
        /// </summary>
        public static void DisplayDefaultHelp()
        {
            DisplayHelp(AppConstants.LogDirectory);
        }

        /// <summary>
        /// Displays help of specific page.
        /// </summary>
        protected static void DisplayHelp(string pageName)
        {
            // Help pages are markdown files under "docs", resolved through AppPaths; a missing
            // file makes File.ReadAllText throw.
            var path = AppPaths.ResolvePath(Path.Combine("docs", pageName + ".md"));

            var mdContent = File.ReadAllText(path);

            Rebex.MarkMan.MarkdownRenderer.Render(mdContent, null);
        }

        /// <summary>
        /// Gets the help page path when the man page file name starts with the given prefix.
        /// </summary>
        private string? GetPathIfPrefixed(string prefix)
        {
            var fileName = ManPageFileName;
            // The trailing "-" is required, so a name that is just "TlsProxy" or starts with
            // "TlsProxyX" keeps its flat name.
            if (fileName != null && fileName.StartsWith(prefix + "-"))
                return Path.Combine(prefix, fileName.Substring(prefix.Length + 1));
            return null;
        }
    }

    internal class ValidationError : IError
    {
        public string Message { get; private set; }

        public ValidationError(string message)
        {
            Message = message;
        }

        public override string ToString()
        {
            return Message;
        }
    }
}
