using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Rebex.TlsProxy.Util;
using Serilog;



/// <summary>
/// File/folder name/path manipulation.
/// </summary>
internal static class AppPaths
{
	public const string ConfigFileName = "config.yaml";
	public const string LicenseKeyFileName = "license.key";
	public const string FreeLicenseFileName = "license-free.key";
	public const string TrialLicenseFileName = "license-trial.key";

	[DebuggerBrowsable( DebuggerBrowsableState.Never )]
	private static readonly TlsProxyLauncher license;

	[DebuggerBrowsable( DebuggerBrowsableState.Never )]
	private static readonly string[] licenseFilePaths;



	/// <summary>
	/// Path of the default configuration file.
	/// </summary>
	public static string ConfigFilePath
	{
		get { return Path.Combine( ConfigDirectory, ConfigFileName );	}
	}


	/// <summary>
	/// Shared <see cref="TlsProxyLauncher"/> instance.
	/// </summary>
	public static TlsProxyLauncher License
	{
		get { return license; }
	}


	/// <summary>
	/// Candidates for the license file location.
	/// </summary>
	public static string[] LicenseFilePaths
	{
		get { return licenseFilePaths; }
	}


	/// <summary>
	/// Path of the service executable.
	/// </summary>
	public static string TlsProxyExecutablePath
	{
		get { return ResolvePath( "tlsproxy" + ( OperatingSystem.IsWindows() ? ".exe" : "" ) ); }
	}


	/// <summary>
	/// Path of the 'config' directory.
	/// </summary>
	public static string ConfigDirectory
	{
		get { return ResolvePath( "config" ); }
	}


	/// <summary>
	/// Path of the directory of the executing assembly.
	/// </summary>
	public static string BaseDirectory
	{
		get
		{
			// Computed lazily once; a value assigned through the setter replaces it, and setting
			// null makes the next read recompute it.
			if ( baseDirectory is null ) baseDirectory = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );
			return baseDirectory;
		}
		set { baseDirectory = value; }
	}

	private static string? baseDirectory = null;



	/// <summary>
	/// Gets the absolute path to the specified file.
	/// </summary>
	public static string ResolvePath( string path )
	{
		return ResolvePathAgainst( BaseDirectory, path );
	}


	/// <summary>
	/// Gets the absolute path to the specified file.
	/// </summary>
	public static string ResolveFromCurrentDirectory( string path )
	{
		return ResolvePathAgainst( Directory.GetCurrentDirectory(), path );
	}


	/// <summary>
	/// Gets the absolute path to the specified file.
	/// </summary>
	public static string? ResolvePathAgainst( string directory, string? path )
	{
		if ( path is null ) return null;
		// Rooted paths are returned as given, without normalization.
		if ( Path.IsPathRooted( path ) ) return path;
		string a = Path.Combine( directory, path );

		try
		{
			// GetFullPath also collapses "." and ".." segments, so "config/../x" resolves to
			// BaseDirectory\x.
			return Path.GetFullPath( a );
		}
		catch ( System.Security.SecurityException )
		{
			// Without permission to expand the path, the combined but unnormalized path is
			// returned instead.
			return a;
		}
	}


	/// <summary>
	/// Outputs a warning if the specified folder doesn't exist or the service user lacks access to it.
	/// </summary>
	[System.Runtime.Versioning.SupportedOSPlatform( "windows" )]
	public static void CheckFolderAccess( string folder, FileAccessRights rights )
	{
		if ( !Directory.Exists( folder ) )
		{
			Log.Warning( "Specified folder does not exist (yet). User won't be able to access the folder." );
			return;
		}

		// A null result is treated like no flags, so no warning is written.
		FileAccessRights? a = WindowsAuthzHelper.GetServiceFileRights( folder, rights );

		var b = new List<string>();
		// Each flag present in the result is listed by name in the warning; with none present the
		// method returns silently.
		if ( a.GetValueOrDefault().HasFlag( FileAccessRights.Read   ) ) b.Add( "read"   );
		if ( a.GetValueOrDefault().HasFlag( FileAccessRights.Write  ) ) b.Add( "write"  );
		if ( a.GetValueOrDefault().HasFlag( FileAccessRights.Delete ) ) b.Add( "delete" );
		if ( b.Count <= 0 ) return;
		Log.Warning( "Service user {User:l} does not have " + string.Join( ", ", b ) + " access to the specified folder.", ServiceRegistration.GetAccountName( ServiceRegistration.GetServiceDefinition( false ) ) );
	}


	/// <summary>
	/// Prefixes the path with the specified description, if any.
	/// </summary>
	/// <param name="path">Path to describe.</param>
	/// <param name="description">Optional description.</param>
	public static string FormatDescription( string path, string? description )
	{
		if ( string.IsNullOrWhiteSpace( description ) ) return path;
		return description + " (" + path + ")";
	}


	/// <summary>
	/// Adds quotes to the filename iff the filename contains ';' or '"'.
	/// </summary>
	public static string QuoteIfNeeded( string path )
	{
		if ( path.IndexOfAny( quotedChars ) < 0 ) return path;

		// Backslashes are escaped before quotes; reversing the order would double the backslashes
		// added for the quotes.
		return "\"" + path.Replace( "\\", "\\\\" ).Replace( "\"", "\\\"" ) + "\"";
	}



	private static readonly char[] quotedChars = new char[] { ';', '"' };



	static AppPaths()
	{
		// Reading ConfigDirectory or BaseDirectory here runs after baseDirectory's initializer, so
		// a value set later through the setter does not change these cached paths.
		license = new();

		string a = Path.Combine( ConfigDirectory, LicenseKeyFileName );
		string b = Path.Combine( BaseDirectory, FreeLicenseFileName );
		string c = Path.Combine( BaseDirectory, TrialLicenseFileName );
		// Candidate order is the configured license key, then the trial key, then the free key.
		licenseFilePaths = new string[] { a, c, b };
	}
}
