/*
 * Declares the advapi32 credential calls and the CREDENTIALW layout that CredentialManager drives:
 * CredRead returns a pointer to a native credential, CredWrite takes a filled NativeCredential,
 * and CredDelete removes an entry by target and type. Each call reports failure as false, with the
 * cause read afterwards through Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The Windows credential store (advapi32) and user name parsing (credui)
/// </summary>
static class NativeCode
{
	/// <summary>
	/// CredentialManager compares the last Win32 error with this to return null rather than throw
	/// when no entry exists.
	/// </summary>
	internal const int ErrorNotFound = 1168;

	internal enum CredentialType : uint
	{
		Generic = 1
	}

	internal enum Persistance : uint
	{
		Session = 1,
		LocalMachine = 2,
		Enterprise = 3
	}

	internal enum CredentialUIReturnCodes
	{
		NoError = 0,
		InvalidAccountName = 1315
	}

	/// <summary>
	/// The CREDENTIALW structure
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct NativeCredential
	{
		/// <summary>
		/// Field order and types must match the native structure, since sequential layout places
		/// each field where the native code reads it.
		/// </summary>
		public uint Flags;
		public CredentialType Type;
		public IntPtr TargetName;
		public IntPtr Comment;
		public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
		public uint CredentialBlobSize;
		public IntPtr CredentialBlob;
		public uint Persist;
		public uint AttributeCount;
		public IntPtr Attributes;
		public IntPtr TargetAlias;
		public IntPtr UserName;
	}

	/// <summary>
	/// SetLastError keeps this call's error for GetLastWin32Error; the W entry point pairs with
	/// CharSet.Unicode, so strings pass as UTF-16.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern bool CredRead(string target, CredentialType type, int reservedFlag, out IntPtr credentialPtr);

	[DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern bool CredWrite([In] ref NativeCredential userCredential, [In] uint flags);

	[DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern bool CredDelete(string target, CredentialType type, int flags);

	/// <summary>
	/// Releases the memory the system allocated for a credential that CredRead returned.
	/// </summary>
	[DllImport("advapi32.dll", SetLastError = true)]
	internal static extern void CredFree([In] IntPtr cred);

	[DllImport("credui.dll", EntryPoint = "CredUIParseUserNameW", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern CredentialUIReturnCodes CredUIParseUserName(string userName, StringBuilder user, int userMaxChars, StringBuilder domain, int domainMaxChars);
}
