using System;

namespace Rebex.CmdParse
{
    /// <summary>
    /// Binds a property to a named option: "--long-name value", "--long-name=value", "-s value" or
    /// "-svalue". Boolean options are flags: present means true ("--flag=false" is accepted too).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class OptionAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OptionAttribute"/> class with a long name only.
        /// </summary>
        public OptionAttribute(string longName)
        {
            LongName = longName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OptionAttribute"/> class with a short and a long name.
        /// </summary>
        public OptionAttribute(char shortName, string longName)
            : this(longName)
        {
            ShortName = shortName;
        }

        /// <summary>
        /// Gets the one-character name used after a single dash, if any.
        /// </summary>
        public char? ShortName { get; }

        /// <summary>
        /// Gets the name used after a double dash.
        /// </summary>
        public string LongName { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the option must be given.
        /// </summary>
        public bool Required { get; set; }
    }
}
