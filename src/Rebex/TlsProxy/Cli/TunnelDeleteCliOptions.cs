/*
 * Options for deleting a tunnel identified either by name or by numeric index. InitializeValues
 * requires exactly one of the two and converts the index text into Index.
 */
using FluentValidation;
using Rebex.CmdParse;
using System;

namespace Rebex.TlsProxy.Cli
{
    [Verb("delete", Index = 1)]
    public class TunnelDeleteCliOptions : TunnelCliOptionsBase
    {
        [Option('n', "name", Required = false)]
        public string? Name { get; set; }
        [Option('i', "index", Required = false)]
        [RegexPattern(@"^([0-9]+)$", Label = "only numbers are allowed")]
        public string? IndexValue { get; set; }
        public int? Index { get; set; }
        public override string TunnelCliOptionName => "delete";
        /// <summary>
        /// A ValidationException is raised when neither option or both options are given, so Name
        /// and Index are never both set afterwards.
        /// </summary>
        protected override void InitializeValues()
        {
            // mutally required parameters
            if (Name == null)
            {
                if (IndexValue == null)
                {
                    throw new ValidationException("Either --name or --index is required.");
                }
            }
            else if (IndexValue != null)
            {
                throw new ValidationException("Specify either --name or --index.");
            }

            if (!string.IsNullOrEmpty(IndexValue))
            {
                // The regex limits IndexValue to digits, and int.Parse throws OverflowException
                // for a value above 2147483647.
                Index = int.Parse(IndexValue);
            }
        }
    }
}
