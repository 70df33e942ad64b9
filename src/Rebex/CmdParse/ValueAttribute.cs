using System;

namespace Rebex.CmdParse
{
    /// <summary>
    /// Binds a property to a positional value (a word after the verb that is not an option).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ValueAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ValueAttribute"/> class.
        /// </summary>
        /// <param name="name">Name of the value shown in usage and error messages.</param>
        /// <param name="index">Zero-based position among the values.</param>
        public ValueAttribute(string name, int index)
        {
            Name = name;
            Index = index;
        }

        /// <summary>
        /// Gets the name of the value.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the zero-based position of the value.
        /// </summary>
        public int Index { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the value must be given.
        /// </summary>
        public bool Required { get; set; }
    }
}
