/*
 * Answers Windows security questions for the service: whether an account holds the service logon
 * right, what its account name is, and which of read, write and delete file access it has. The
 * static constructor sets up an authz resource manager without auditing before any member runs and
 * throws if that fails. Logon-right checks and grants go through LsaRightsGranter. File checks put
 * the requested rights and an effective-rights mask into an AccessRequestState and test read,
 * write and delete in turn. GetServiceFileRights first looks up the registered service's account.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

using DasMulli.Win32.ServiceUtils;

using Rebex.TlsProxy.Util;

[SupportedOSPlatform("windows")]
internal static partial class WindowsAuthzHelper
{
	private const string AuthzDll = "authz.dll";

	private static readonly IntPtr hRM;

	[DllImport("advapi32.dll", CharSet = CharSet.Auto)]
	private static extern int GetNamedSecurityInfo(
		string pObjectName,
		SeObjectKind lseObjectType,
		SecurityInformation slSecInfo,
		out IntPtr ppsidOwner,
		out IntPtr ppsidGroup,
		out IntPtr ppDacl,
		out IntPtr ppSacl,
		out IntPtr ppSecurityDescriptor);

	[DllImport(AuthzDll, SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
	private static extern bool AuthzAccessCheck(
		int Flags,
		IntPtr hAuthzClientContext,
		ref AuthzAccessRequest pRequest,
		IntPtr hAuditEvent,
		IntPtr pSD,
		byte[] OptionalSecurityDescriptorArray,
		[In] Int32 OptionalSecurityDescriptorCount,
		ref AuthzAccessReply pReply,
		out IntPtr phAccessCheckResults);

	[DllImport(AuthzDll, SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern bool AuthzInitializeContextFromSid(
		[In] int Flags,
		[In] IntPtr UserSid,
		[In] IntPtr AuthzResourceManager,
		[In, Optional] IntPtr pExpirationTime,
		[In] Luid Identifier,
		[In, Optional] IntPtr DynamicGroupArgs,
		[Out] out IntPtr phAuthzClientContext);

	[DllImport(AuthzDll, SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern bool AuthzInitializeResourceManager(
		[In] int flags,
		[In, Optional] IntPtr pfnDynamicAccessCheck,
		[In, Optional] IntPtr pfnComputeDynamicGroups,
		[In, Optional] IntPtr pfnFreeDynamicGroups,
		[In, Optional] string name,
		[Out] out IntPtr rm);

	[DllImport(AuthzDll, SetLastError = true)]
	private static extern bool AuthzFreeResourceManager(IntPtr rm);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern IntPtr LocalFree(IntPtr hMem);

	static WindowsAuthzHelper()
	{
		// A failure here throws from the static constructor, so the first use of any member
		// surfaces it as a TypeInitializationException.
		if (!AuthzInitializeResourceManager(
				1, // AUTHZ_RM_FLAG_NO_AUDIT
				IntPtr.Zero,
				IntPtr.Zero,
				IntPtr.Zero,
				null,
				out hRM))
			throw CreateWin32Exception();
	}

	public static bool HasLogonRight(SecurityIdentifier userSID)
	{
		// LINQ Contains on strings compares ordinally and is case-sensitive; an account with no
		// rights yields an empty array and therefore false.
		return LsaRightsGranter.GetRights(userSID).Contains(LsaRightsGranter.ServiceLogonRight);
	}

	public static string SidToAccountName(SecurityIdentifier sid)
	{
		// Translate throws when the SID cannot be mapped to an account name.
		var ntAccount = (NTAccount)sid.Translate(typeof(NTAccount));
		return ntAccount.Value;
	}

	public static FileAccessRights GetFileAccessRights(string path, SecurityIdentifier userSID, FileAccessRights desiredAccess)
	{
		AccessRequestState request = default;
		request.Rights = desiredAccess;

		FileAccessRights actualAccess = 0;

		// The mask holds the user's effective rights on the path and is the only input the three
		// checks below compare against.
		request.Mask = GetEffectiveRights(userSID, path);

		actualAccess |= GetRights(FileAccessRights.Read, ShareOptions.ReadData, ref request);
		// HasFlag with WriteData | AppendData is true only when the mask contains both flags, not
		// just one of them.
		actualAccess |= GetRights(FileAccessRights.Write, ShareOptions.WriteData | ShareOptions.AppendData, ref request);
		actualAccess |= GetRights(FileAccessRights.Delete, ShareOptions.Delete, ref request);

		return actualAccess;
	}

	public static FileAccessRights? GetServiceFileRights(string path, FileAccessRights desiredAccess)
	{
		var definition = ServiceRegistration.GetServiceDefinition(false);
		// A missing definition short-circuits to a null SID, and a null SID gives a null result
		// instead of zero rights, so callers can tell "no service" apart from "no access".
		var sid = definition != null ? ServiceRegistration.GetAccountSecurityIdentifier(definition) : null;
		var access = sid != null ? GetFileAccessRights(path, sid, desiredAccess) : default(FileAccessRights?);
		return access;
	}

	public static void GrantServiceLogonRight(SecurityIdentifier userSID)
	{
		LsaRightsGranter.GrantPrivileges(userSID, LsaRightsGranter.ServiceLogonRight);
	}

	private static void ThrowIfError(int errorCode)
	{
		// Zero is the Win32 success code; any other value becomes a Win32Exception.
		if (errorCode == 0)
			return;

		throw new Win32Exception(errorCode);
	}

	internal static Exception CreateWin32Exception(int? errorCode = null)
	{
		// The last error is read only when the caller passes no code, so this must run directly
		// after the failing call, whose import sets SetLastError.
		if (errorCode == null)
			errorCode = Marshal.GetLastWin32Error();

		throw new Win32Exception(errorCode.Value);
	}

	private static FileAccessRights GetRights(FileAccessRights right, ShareOptions options, ref AccessRequestState state)
	{
		bool requested = state.Rights.HasFlag(right);
		if (!requested || state.Mask.HasFlag(options))
			return 0;

		return right;
	}

	enum AccessMode
	{
		NotUsed = 0,
		Grant = 1,
		Set = 2,
		Revoke = 4,
	}

	struct AuthzAccessReply
	{
		public int ResultCount;
		public IntPtr GrantedAccess;
		public IntPtr SaclEvaluationResults;
		public IntPtr Error;
	}

	struct AuthzAccessRequest
	{
		public int DesiredAccess;
		public byte[] PrincipalSelfSid;
		public ObjectTypeEntry[] ObjectTypeList;
		public int ObjectTypeListLength;
		public IntPtr OptionalArguments;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
	struct Luid
	{
		public uint LowPart;
		public int HighPart;
	}

	struct ObjectTypeEntry
	{
		private AccessMode mode;
		private int level;
		private IntPtr objectType;
	}

	/// <summary>
	/// Members are bit values meant to be ORed together into a single request.
	/// </summary>
	[Flags]
	enum SecurityInformation : uint
	{
		Owner = 0x00000001,
		Group = 0x00000002,
		Dacl = 0x00000004,
		Sacl = 0x00000008,
		GenericAll = 0x10000000,
		GenericExecute = 0x20000000,
		GenericWrite = 0x40000000,
		GenericRead = 0x80000000,
	}

	enum SeObjectKind
	{
		Unknown = 0,
		File = 1,
	}

	/// <summary>
	/// Auto layout is allowed because this struct stays in managed code and is never marshalled to
	/// native calls.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	struct AccessRequestState
	{
		public FileAccessRights Rights;
		public ShareOptions Mask;
	}
}
