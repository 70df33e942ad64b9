/*
 * Declares the advapi32 Local Security Authority calls for opening a policy handle, listing and
 * adding an account's rights, and turning NTSTATUS results into Win32 error codes. Buffers
 * returned by LsaEnumerateAccountRights go back through LsaFreeMemory, and policy handles are
 * released with LsaClose.
 */
using System;
using System.Runtime.InteropServices;

namespace Rebex.TlsProxy.Util.Acl.Native
{
	/// <summary>
	/// LSA_OBJECT_ATTRIBUTES; passed zeroed to LsaOpenPolicy, which ignores its contents.
	/// </summary>
	internal struct LSA_OBJECT_ATTRIBUTES
	{
		/// <summary>
		/// Field order must match the native structure, because it is passed by reference and C#
		/// structs use sequential layout by default.
		/// </summary>
		public int Length;
		public IntPtr RootDirectory;
		public IntPtr ObjectName;
		public uint Attributes;
		public IntPtr SecurityDescriptor;
		public IntPtr SecurityQualityOfService;
	}

	/// <summary>
	/// Local Security Authority functions of advapi32 for reading and granting account rights.
	/// </summary>
	internal static class LsaFunctions
	{
		/// <summary>
		/// The uint result is an NTSTATUS, which needs LsaNtStatusToWinError to become a Win32
		/// error code.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
		public static extern uint LsaOpenPolicy(IntPtr SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, int DesiredAccess, out IntPtr PolicyHandle);

		[DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
		public static extern uint LsaAddAccountRights(IntPtr PolicyHandle, byte[] AccountSid, LSA_UNICODE_STRING[] UserRights, uint CountOfRights);

		[DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
		public static extern uint LsaEnumerateAccountRights(IntPtr PolicyHandle, byte[] AccountSid, out IntPtr UserRights, out uint CountOfRights);

		[DllImport("advapi32.dll")]
		public static extern uint LsaFreeMemory(IntPtr Buffer);

		[DllImport("advapi32.dll")]
		public static extern uint LsaClose(IntPtr ObjectHandle);

		[DllImport("advapi32.dll")]
		public static extern uint LsaNtStatusToWinError(uint Status);
	}
}
