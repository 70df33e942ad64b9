using System;
using System.Linq;
using System.Text;

namespace Rebex.CmdParse
{
    /// <summary>
    /// Short help built from the attributes of an options class.
    /// </summary>
    public static class HelpText
    {
        /// <summary>
        /// Gets the command that runs the verb, e.g. "tlsproxy tunnel add".
        /// </summary>
        public static string VerbCommand(Type verbType, string programName)
        {
            var path = VerbMetadata.GetVerbPath(verbType);
            return path.Length == 0 ? programName : programName + " " + string.Join(" ", path);
        }

        /// <summary>
        /// Gets the one-line usage of the verb: the command, its values, its required options and
        /// "[options]" when it has optional ones, e.g. "tlsproxy certgen &lt;filename&gt; [options]".
        /// </summary>
        public static string Usage(Type verbType, string programName)
        {
            var sb = new StringBuilder(VerbCommand(verbType, programName));

            foreach (var value in VerbMetadata.GetValues(verbType))
            {
                sb.Append(value.Value.Required ? " <" + value.Value.Name + ">" : " [<" + value.Value.Name + ">]");
            }

            var options = VerbMetadata.GetOptions(verbType);
            foreach (var option in options.Where(o => o.Value.Required))
            {
                sb.Append(' ').Append(VerbMetadata.FormatNames(option.Value));
                if (!VerbMetadata.IsFlag(option.Key))
                    sb.Append(" <value>");
            }

            if (options.Any(o => !o.Value.Required))
                sb.Append(" [options]");

            return sb.ToString();
        }
    }
}
