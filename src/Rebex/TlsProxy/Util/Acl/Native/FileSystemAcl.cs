/*
 * Grants and lists LSA account rights for a security identifier through the Windows LSA policy
 * API. Each public method opens a policy handle, passes the SID in its binary form, and closes the
 * handle in a finally block. Any nonzero NTSTATUS is turned into a Win32Exception carrying the
 * matching Win32 error code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

using Rebex.TlsProxy.Util.Acl.Native;

[SupportedOSPlatform("windows")]
internal static class LsaRightsGranter
{
	public const string ServiceLogonRight = "SeServiceLogonRight";

	public static void GrantPrivileges(SecurityIdentifier sid, params string[] rights)
	{
		IntPtr handle = OpenPolicy();
		try {
			// Each right name becomes one counted string, and the count passed is the number of
			// names given.
			LSA_UNICODE_STRING[] privileges = Array.ConvertAll(rights, str => new LSA_UNICODE_STRING(str));
			NtStatusToException(LsaFunctions.LsaAddAccountRights(handle, GetBinaryForm(sid), privileges, (uint)rights.Length));
		} finally {
			// This close runs in finally, so if it fails it throws and replaces any exception
			// already raised by the add call.
			NtStatusToException(LsaFunctions.LsaClose(handle));
		}
	}

	/// <summary>
	/// Rights the account holds; an account that holds none gives an empty array.
	/// </summary>
	public static string[] GetRights(SecurityIdentifier sid)
	{
		IntPtr handle = OpenPolicy();
		try {
			uint result = LsaFunctions.LsaEnumerateAccountRights(handle, GetBinaryForm(sid), out IntPtr rights, out uint count);
			// STATUS_OBJECT_NAME_NOT_FOUND: the account holds no rights at all.
			if (result == 0xC0000034)
				return new string[0];
			NtStatusToException(result);
			try {
				var names = new string[count];
				int size = Marshal.SizeOf<LSA_UNICODE_STRING>();
				for (int i = 0; i < count; i++) {
					var s = Marshal.PtrToStructure<LSA_UNICODE_STRING>(rights + i * size);
					// Length counts bytes of UTF-16 text, so it is halved to get characters;
					// "SeServiceLogonRight" has Length 38, giving 19 characters.
					names[i] = s.Buffer.Substring(0, s.Length / 2);
				}
				return names;
			} finally {
				// The LSA-allocated array is freed only after every name has been copied into a
				// managed string.
				LsaFunctions.LsaFreeMemory(rights);
			}
		} finally {
			NtStatusToException(LsaFunctions.LsaClose(handle));
		}
	}

	private static void NtStatusToException(uint result)
	{
		if (result != 0) {
			uint e = LsaFunctions.LsaNtStatusToWinError(result);
			throw new Win32Exception((int)e);
		}
	}

	private static byte[] GetBinaryForm(SecurityIdentifier s)
	{
		// The buffer is sized to exactly the SID's binary length, so the whole SID fits with no
		// padding.
		byte[] buffer = new byte[s.BinaryLength];
		s.GetBinaryForm(buffer, 0);
		return buffer;
	}

	private static IntPtr OpenPolicy()
	{
		LSA_OBJECT_ATTRIBUTES attributes = default;
		int access = 0x1FFF;
		NtStatusToException(LsaFunctions.LsaOpenPolicy(IntPtr.Zero, ref attributes, access, out IntPtr handle));
		return handle;
	}
}

namespace Rebex.TlsProxy.Util.Acl.Native
{
	internal struct LSA_UNICODE_STRING
	{
		public ushort Length;
		public ushort MaximumLength;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string Buffer;

		public LSA_UNICODE_STRING(string s)
		{
			// Both lengths are byte counts at two bytes per character, so a string over 32767
			// characters would overflow the ushort cast.
			Length = (ushort)(s.Length * 2);
			MaximumLength = (ushort)(s.Length * 2);
			Buffer = s;
		}
	}
}
