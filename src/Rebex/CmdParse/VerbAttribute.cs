using System;

namespace Rebex.CmdParse
{
    /// <summary>
    /// Names one level of the verb path of an options class ("tunnel" at Index 0, "add" at Index 1).
    /// A class may carry several, and it inherits those of its base classes; on the same Index the
    /// attribute of the most derived class wins.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class VerbAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VerbAttribute"/> class.
        /// </summary>
        /// <param name="name">The verb as typed on the command line.</param>
        public VerbAttribute(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Gets the verb as typed on the command line.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets or sets the level of the verb (0 for the first word after the program name).
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Gets or sets a short description of the verb.
        /// </summary>
        public string? HelpText { get; set; }
    }
}
