/*
 * Reads masked passwords from the console and splits a command-line string into arguments.
 * ReadConfirmedPassword calls ReadPassword twice with right-aligned prompts and returns the text
 * only when both entries match. SplitCommandLine passes the string to the shell32 parser and
 * copies each returned native string pointer into a managed string before freeing the native
 * block.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

internal sealed class CommandLineTools
{
	[DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", SetLastError = true)]
	private static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

	public static string ReadPassword()
	{
		StringBuilder data = new();
		while (true)
		{
			ConsoleKeyInfo key;
			try
			{
				// Passing true stops the key from being echoed, so only the asterisks written
				// below appear on screen.
				key = Console.ReadKey(true);
			}
			catch (InvalidOperationException ioex)
			{
				Console.WriteLine();
				throw ExceptionExtensions.LogAndTrack(new InvalidOperationException("Unable to read from console - try using winpty.", ioex));
			}

			switch (key.Key)
			{
				case ConsoleKey.Backspace when data.Length > 0:
					// Backspace, space, backspace erases the last asterisk on screen, matching the
					// character removed from data.
					Console.Write("\b \b");
					data.Length--;
					continue;
				case ConsoleKey.Backspace:
					// Nothing on data while backspacing. Ignore the command.
					continue;
				case ConsoleKey.Enter:
					Console.WriteLine();
					return data.ToString();
				// Every key other than Backspace and Enter is stored as its KeyChar and shown as a
				// single asterisk.
				default:
					Console.Write('*');
					data.Append(key.KeyChar);
					continue;
			}
		}
	}

	public static string? ReadConfirmedPassword(string firstPromptMessage = "Enter password: ", string retypePromptMessage = "Retype password: ", string errorMessage = "Passwords do not match!")
	{
		var maxMessageLength = Math.Max(firstPromptMessage.Length, retypePromptMessage.Length);
		Console.Write(firstPromptMessage.PadLeft(maxMessageLength));
		var password1 = ReadPassword();
		Console.Write(retypePromptMessage.PadLeft(maxMessageLength));
		var password2 = ReadPassword();
		var success = password1 == password2;
		if (success)
		{
			return password1;
		}

		// On a mismatch the error is printed and null is returned instead of throwing.
		Console.WriteLine(errorMessage);
		return null;
	}

	public static string[] SplitCommandLine(string commandLine)
	{
		var ptrToStringArray = CommandLineToArgvW(commandLine, out var argc);

		if (ptrToStringArray == IntPtr.Zero)
		{
			throw new Win32Exception();
		}

		try
		{
			var stringArray = new string[argc];

			for (var i = 0; i < stringArray.Length; i++)
			{
				// Each slot in the native array holds a pointer IntPtr.Size bytes wide, so
				// argument i sits at offset i * IntPtr.Size.
				var ptrToString = Marshal.ReadIntPtr(ptrToStringArray, i * IntPtr.Size);
				stringArray[i] = Marshal.PtrToStringUni(ptrToString) ?? "";
			}

			return stringArray;
		}
		finally
		{
			// The finally block frees the native array even if copying throws.
			Marshal.FreeHGlobal(ptrToStringArray);
		}
	}
}
