using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

using Rebex.CmdParse.Errors;

namespace Rebex.CmdParse
{
    /// <summary>
    /// Binds a command line to one of the given options classes by the attributes they carry.
    /// </summary>
    /// <remarks>
    /// The leading words name the verb ("tunnel add"); the longest verb path that matches wins, and
    /// the class without any verb is the default. The remaining words are options ("--name value",
    /// "--name=value", "-n value", "-nvalue", flags without a value) and positional values; after
    /// "--" every word is a value.
    /// </remarks>
    public static class Parser
    {
        /// <summary>
        /// Parses the command line into an instance of the matching options class.
        /// </summary>
        /// <param name="verbTypes">Options classes, each with a public parameterless constructor.</param>
        /// <param name="args">Words of the command line (without the program name).</param>
        public static ParseResult Parse(Type[] verbTypes, string[] args)
        {
            var verbs = verbTypes.Select(t => new KeyValuePair<Type, string[]>(t, VerbMetadata.GetVerbPath(t))).ToList();
            var defaultType = verbs.Where(v => v.Value.Length == 0).Select(v => v.Key).FirstOrDefault();

            // leading words that are not options
            int words = 0;
            while (words < args.Length && !IsOptionLike(args[words]))
                words++;

            // the longest verb path matching the leading words; the default class matches zero words
            Type? chosen = null;
            int depth = 0;
            int typedDepth = 0;
            foreach (var verb in verbs)
            {
                int matched = MatchedWords(verb.Value, args, words);
                typedDepth = Math.Max(typedDepth, matched);
                if (matched == verb.Value.Length && (chosen == null || matched > depth))
                {
                    chosen = verb.Key;
                    depth = matched;
                }
            }

            IError? verbError = null;
            if (typedDepth > depth)
            {
                // the words name a group of verbs ("tunnel") but none of its members
                var subVerbs = verbs
                    .Where(v => v.Value.Length > typedDepth && MatchedWords(v.Value, args, words) == typedDepth)
                    .Select(v => v.Value[typedDepth])
                    .Distinct();
                verbError = new MissingSubVerbError(string.Join(" ", args.Take(typedDepth)), string.Join(", ", subVerbs));
            }
            else if (chosen == null || (depth == 0 && words > 0 && VerbMetadata.GetValues(chosen).Count == 0))
            {
                verbError = new UnknownVerbError(words > 0 ? args[0] : "");
            }

            if (verbError != null)
            {
                // the default class still takes options such as --help, so help can be shown
                if (defaultType == null)
                    return new NotParsed(null, new BindingResult(new[] { verbError }));

                var defaultInstance = Activator.CreateInstance(defaultType)!;
                Bind(defaultInstance, args, typedDepth, new List<IError>());
                return new NotParsed(defaultInstance, new BindingResult(new[] { verbError }));
            }

            var instance = Activator.CreateInstance(chosen!)!;
            var errors = new List<IError>();
            Bind(instance, args, depth, errors);

            if (errors.Count > 0)
                return new NotParsed(instance, new BindingResult(errors));

            return new Parsed(instance);
        }

        /// <summary>
        /// Counts the leading words that equal the verb path.
        /// </summary>
        private static int MatchedWords(string[] path, string[] args, int words)
        {
            int i = 0;
            while (i < path.Length && i < words && string.Equals(path[i], args[i], StringComparison.OrdinalIgnoreCase))
                i++;
            return i;
        }

        /// <summary>
        /// A word starting with a dash is an option, except "-" alone and negative numbers.
        /// </summary>
        private static bool IsOptionLike(string word)
        {
            return word.Length > 1 && word[0] == '-' && !char.IsDigit(word[1]);
        }

        /// <summary>
        /// Binds the words from the given position to the options and values of the instance.
        /// </summary>
        private static void Bind(object instance, string[] args, int start, List<IError> errors)
        {
            var type = instance.GetType();
            var options = VerbMetadata.GetOptions(type);
            var values = VerbMetadata.GetValues(type);
            var seen = new HashSet<PropertyInfo>();
            int valueIndex = 0;
            bool onlyValues = false;

            for (int i = start; i < args.Length; i++)
            {
                var word = args[i];

                if (!onlyValues && word == "--")
                {
                    onlyValues = true;
                    continue;
                }

                if (!onlyValues && IsOptionLike(word))
                {
                    string name;
                    string? inlineValue = null;
                    KeyValuePair<PropertyInfo, OptionAttribute> option;

                    if (word.StartsWith("--", StringComparison.Ordinal))
                    {
                        name = word.Substring(2);
                        int eq = name.IndexOf('=');
                        if (eq >= 0)
                        {
                            inlineValue = name.Substring(eq + 1);
                            name = name.Substring(0, eq);
                        }

                        option = options.FirstOrDefault(o => string.Equals(o.Value.LongName, name, StringComparison.Ordinal));
                        if (option.Key == null)
                            option = options.FirstOrDefault(o => string.Equals(o.Value.LongName, name, StringComparison.OrdinalIgnoreCase));
                        name = "--" + name;
                    }
                    else
                    {
                        char shortName = word[1];
                        var rest = word.Substring(2);
                        if (rest.StartsWith("=", StringComparison.Ordinal))
                            rest = rest.Substring(1);
                        if (rest.Length > 0)
                            inlineValue = rest;

                        option = options.FirstOrDefault(o => o.Value.ShortName == shortName);
                        name = "-" + shortName;
                    }

                    if (option.Key == null)
                    {
                        errors.Add(new UnknownOptionError(name));
                        continue;
                    }

                    var property = option.Key;
                    string? text;
                    if (inlineValue != null)
                        text = inlineValue;
                    else if (VerbMetadata.IsFlag(property))
                        text = "true";
                    else if (i + 1 < args.Length && !IsOptionLike(args[i + 1]))
                        text = args[++i];
                    else
                        text = null;

                    if (!seen.Add(property))
                    {
                        errors.Add(new RepeatedOptionError(name));
                        continue;
                    }

                    if (text == null)
                    {
                        errors.Add(new MissingValueOptionError(name));
                        continue;
                    }

                    SetValue(instance, property, text, "option " + name, errors);
                    continue;
                }

                if (valueIndex < values.Count)
                {
                    var value = values[valueIndex++];
                    SetValue(instance, value.Key, word, "<" + value.Value.Name + ">", errors);
                }
                else
                {
                    errors.Add(new UnexpectedValueError(word));
                }
            }

            foreach (var option in options)
            {
                if (option.Value.Required && !seen.Contains(option.Key))
                    errors.Add(new MissingRequiredOptionError(VerbMetadata.FormatNames(option.Value)));
            }

            for (int j = valueIndex; j < values.Count; j++)
            {
                if (values[j].Value.Required)
                    errors.Add(new MissingRequiredValueError(values[j].Value.Name));
            }
        }

        /// <summary>
        /// Converts the text to the property's type and assigns it; a failure is reported as an error.
        /// </summary>
        private static void SetValue(object instance, PropertyInfo property, string text, string name, List<IError> errors)
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            try
            {
                property.SetValue(instance, Convert(text, type));
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is InvalidCastException || ex is TargetInvocationException)
            {
                errors.Add(new BadFormatConversionError(name, text, Describe(type)));
            }
        }

        private static object Convert(string text, Type type)
        {
            if (type == typeof(string))
                return text;

            if (type == typeof(bool))
                return bool.Parse(text);

            if (type.IsEnum)
            {
                // names only (any case); numbers and undefined values are refused
                if (!Enum.TryParse(type, text, true, out var value) || !Enum.IsDefined(type, value!) || char.IsDigit(text.Trim()[0]))
                    throw new FormatException();
                return value!;
            }

            if (type == typeof(Version))
                return Version.Parse(text);

            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture);

            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Describe(Type type)
        {
            if (type == typeof(bool))
                return "true or false expected";
            if (type.IsEnum)
                return "supported values: " + string.Join("|", Enum.GetNames(type));
            if (type == typeof(Version))
                return "a version such as 2.0 expected";
            if (type == typeof(DateTime))
                return "a date such as 2030-01-31 expected";
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
                || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort))
                return "a whole number expected";
            return "invalid format";
        }
    }
}
