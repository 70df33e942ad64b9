using System;
using FluentValidation;
using FluentValidation.Validators;
using JetBrains.Annotations;
using Rebex.CmdParse;
using Rebex.TlsProxy.Cli;

namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    /// <summary>
    /// CLI validation of <see cref="IssueLicenseCliOptions"/> base class for <see cref="IssueTrialCliOptions"/> and <see cref="IssueFreeCliOptions"/> used in hidden <see cref="CliCommand"/> __issue.
    ///
    /// <code>tlsproxy __issue --key=private.key.pem --output=license.dat --version=2.0 ...</code>
    /// </summary>
    public class IssueLicenseCliOptions : VerbOptionsBase
    {
        /// <summary>
        /// Hidden verb group, so no man page is offered.
        /// </summary>
        public override string? ManPageFileName => null;

        /// <summary>
        /// Master key used for issuing license.
        /// </summary>
        [OptionAttribute("key", Required = true)]
        public string MasterKeyFile { get; set; } = null!;

        /// <summary>
        /// Output file name.
        /// </summary>
        [OptionAttribute("output", Required = true)]
        public string Output { get; set; } = null!;

        /// <summary>
        /// Product version.
        /// </summary>
        [OptionAttribute("version", Required = true)]
        public Version Version { get; set; } = null!;
    }

    /// <summary>
    /// __issue free
    ///
    /// <code>tlsproxy __issue free --key=private.key.pem --output=license.dat --version=2.0</code>
    /// </summary>
    [VerbAttribute("free", Index = 1)]
    [VerbAttribute("__issue", Index = 0)]
    public class IssueFreeCliOptions : IssueLicenseCliOptions
    {
    }


    /// <summary>
    /// __issue trial
    ///
    /// <code>tlsproxy __issue trial --key=private.key.pem --output=license.dat --version=2.0 --validUntil=2022-08-10</code>
    /// </summary>
    [VerbAttribute("trial", Index = 1)]
    [VerbAttribute("__issue", Index = 0)]
    public class IssueTrialCliOptions : IssueLicenseCliOptions
    {
        /// <summary>
        /// Required only for trial licenses; free licenses carry no expiry option.
        /// </summary>
        [OptionAttribute("validUntil", Required = true)]
        public DateTime ValidUntil { get; set; }
    }
}
