using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;



/// <summary>
/// Functions for managing whether the current identity is running as Administrator.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform( "windows" )]
internal static class ElevationHelper
{
	public static bool IsAdministrator {
		get {
			// Owner is the SID owning objects the process creates; under an elevated token this is
			// the Administrators group.
			SecurityIdentifier a = WindowsIdentity.GetCurrent().Owner;
			if ( a == null ) throw new InvalidOperationException();
			return a.IsWellKnown( WellKnownSidType.BuiltinAdministratorsSid );
		}
	}


	/// <summary>
	/// Runs the current EXE as Administrator, passing the current cmdline.
	/// Closes the current process.
	/// </summary>
	public static void RelaunchElevated( string extraArguments = "--wait-for-keypress" )
	{
		if ( !IsAdministrator )
		{
			// Inside an active elevation scope no relaunch happens, which keeps an already
			// relaunched process from relaunching again.
			if ( !ResourceScope.IsActive( ProcessingStep.Elevation ) )
			{
				string a = Process.GetCurrentProcess().MainModule.FileName;
				IEnumerable<string> b = Environment.GetCommandLineArgs();
				// When hosted by dotnet.exe the first argument is the assembly path and must be
				// kept; otherwise it is the executable itself and is dropped.
				if ( !a.EndsWith( "dotnet.exe" ) ) b = b.Skip( 1 );
				// Each argument is wrapped in quotes so values with spaces survive; embedded
				// quotes are not escaped.
				string c = string.Join( " ", b.Select( arg => "\"" + arg + "\"" ) );
				if ( !string.IsNullOrWhiteSpace( extraArguments ) ) c += " " + extraArguments;

				var d = new ProcessStartInfo(
					a,
					c
				);
				// "runas" with shell execute triggers the UAC prompt; declining it makes
				// Process.Start throw before exiting.
				d.Verb = "runas";
				d.UseShellExecute = true;
				Process.Start( d );

				// we cannot return to the elevated code
				Environment.Exit( 0 );
			}
		}
	}
}
