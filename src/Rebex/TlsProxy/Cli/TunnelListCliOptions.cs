/*
 * Options for listing tunnels, with an optional table value that the regex limits to 80, 120 or
 * 160 and that InitializeValues parses into Table.
 */
using Rebex.CmdParse;
using System;

namespace Rebex.TlsProxy.Cli
{
    [Verb("list", Index = 1)]
    public class TunnelListCliOptions : TunnelCliOptionsBase
    {
        private const string AllowedNumbers = "80|120|160";
        [Option('t', "table", Required = false)]
        [RegexPattern(@"^(80|120|160)$", ErrorMessageResourceName = AllowedNumbers)]
        public string? TableValue { get; set; }
        public int? Table { get; set; }
        public override string TunnelCliOptionName => "list";
        protected override void InitializeValues()
        {
            // When --table is omitted, Table stays null.
            if (!string.IsNullOrEmpty(TableValue))
            {
                Table = int.Parse(TableValue);
            }
        }
    }
}
