/*
 * Declares the Win32 imports and the COPYDATASTRUCT layout needed to find a window of class
 * Pageant and send it a message.
 */
using System;
using System.Runtime.InteropServices;

// ReSharper disable IdentifierTypo
// ReSharper disable InconsistentNaming
#pragma warning disable CA1028

internal static class PageantNative
{
	public const string PageantClassName = "Pageant";

	[DllImport("user32.dll", EntryPoint = "FindWindowW", ExactSpelling = true, CharSet = CharSet.Unicode)]
	public static extern IntPtr FindWindowW(
		[MarshalAs(UnmanagedType.LPWStr)] string? className,
		[MarshalAs(UnmanagedType.LPWStr)] string windowName);

	/// <summary>
	/// Computed once from the marshalled layout, so it matches the native size in both 32-bit and
	/// 64-bit processes.
	/// </summary>
	public static readonly int StructSize = Marshal.SizeOf(typeof(CopyDataStruct));

	/// <summary>
	/// Sequential layout in the Win32 COPYDATASTRUCT field order: a pointer-sized value, a byte
	/// count, then a pointer to the data.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CopyDataStruct
	{
		public UIntPtr DwData;
		public int CbData;
		public IntPtr LpData;
	}

	[DllImport("user32.dll", EntryPoint = "SendMessageW", ExactSpelling = true)]
	public static extern IntPtr SendMessageW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

	[DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId", ExactSpelling = true)]
	public static extern uint GetCurrentThreadId();
}
