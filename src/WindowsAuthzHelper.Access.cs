using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

internal static partial class WindowsAuthzHelper
{
	/// <summary>
	/// MAXIMUM_ALLOWED: asks the access check for every right the account has.
	/// </summary>
	private const int MaximumAllowed = 0x02000000;

	[DllImport(AuthzDll, SetLastError = true)]
	private static extern bool AuthzFreeContext(IntPtr hAuthzClientContext);

	/// <summary>
	/// Rights the account has on the folder, as granted by the folder's security descriptor.
	/// </summary>
	public static ShareOptions CheckAccessToFolder(SecurityIdentifier userSID, string folder)
	{
		return GetEffectiveRights(userSID, folder);
	}

	/// <summary>
	/// Asks Windows which rights the security descriptor of <paramref name="path"/> grants the
	/// account.
	/// </summary>
	private static ShareOptions GetEffectiveRights(SecurityIdentifier userSID, string path)
	{
		ThrowIfError(GetNamedSecurityInfo(
			path,
			SeObjectKind.File,
			SecurityInformation.Owner | SecurityInformation.Group | SecurityInformation.Dacl,
			out _,
			out _,
			out _,
			out _,
			out IntPtr pSD));

		byte[] sidBytes = new byte[userSID.BinaryLength];
		userSID.GetBinaryForm(sidBytes, 0);
		IntPtr pSid = Marshal.AllocHGlobal(sidBytes.Length);
		IntPtr hContext = IntPtr.Zero;
		IntPtr pGranted = Marshal.AllocHGlobal(sizeof(int));
		IntPtr pError = Marshal.AllocHGlobal(sizeof(int));
		try
		{
			Marshal.Copy(sidBytes, 0, pSid, sidBytes.Length);

			if (!AuthzInitializeContextFromSid(0, pSid, hRM, IntPtr.Zero, default(Luid), IntPtr.Zero, out hContext))
				throw CreateWin32Exception();

			var request = new AuthzAccessRequest { DesiredAccess = MaximumAllowed };
			var reply = new AuthzAccessReply { ResultCount = 1, GrantedAccess = pGranted, Error = pError };

			if (!AuthzAccessCheck(0, hContext, ref request, IntPtr.Zero, pSD, null, 0, ref reply, out _))
				throw CreateWin32Exception();

			return (ShareOptions)(uint)Marshal.ReadInt32(pGranted);
		}
		finally
		{
			if (hContext != IntPtr.Zero)
				AuthzFreeContext(hContext);
			Marshal.FreeHGlobal(pError);
			Marshal.FreeHGlobal(pGranted);
			Marshal.FreeHGlobal(pSid);
			LocalFree(pSD);
		}
	}
}
