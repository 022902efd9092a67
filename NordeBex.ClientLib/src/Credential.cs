/*
 * Holds a Windows credential record as managed fields and converts it to and from the native
 * struct. One constructor reads strings out of a native record through its pointers. Another
 * builds a session-persisted generic credential from a NetworkCredential. GetNativeCredential
 * returns a struct whose user name, target and blob point to new CoTaskMem copies of the managed
 * strings.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Net;

/// <summary>
/// The C# style credential
/// </summary>
class Credential
{
	public uint Flags;
	public NativeCode.CredentialType Type;
	public string TargetName;
	public string Comment;
	public DateTime LastWritten;
	public uint CredentialBlobSize;
	public string CredentialBlob;
	public NativeCode.Persistance Persist;
	public uint AttributeCount;
	public IntPtr Attributes;
	public string TargetAlias;
	public string UserName;

	/// <summary>
	/// For converting a WinApi Credential to a C# Credential type
	/// </summary>
	internal Credential(NativeCode.NativeCredential ncred)
	{
		CredentialBlobSize = ncred.CredentialBlobSize;
		if (ncred.CredentialBlobSize > 0)
		{
			// The blob is not null-terminated, and its size is in bytes. UTF-16 uses two bytes per
			// character, so a 10-byte blob is read as 5 characters.
			CredentialBlob = System.Runtime.InteropServices.Marshal.PtrToStringUni(ncred.CredentialBlob, (int)ncred.CredentialBlobSize / 2);
		}
		UserName = System.Runtime.InteropServices.Marshal.PtrToStringUni(ncred.UserName);
		TargetName = System.Runtime.InteropServices.Marshal.PtrToStringUni(ncred.TargetName);
		TargetAlias = System.Runtime.InteropServices.Marshal.PtrToStringUni(ncred.TargetAlias);
		Type = ncred.Type;
		Flags = ncred.Flags;
		Persist = (NativeCode.Persistance)ncred.Persist;

		// If the stored time is out of range, LastWritten stays at DateTime.MinValue.
		try
		{
			// FILETIME splits a 64-bit tick count into two 32-bit halves. The low half is cast to
			// uint so that a negative int does not sign-extend over the high bits.
			long lastWritten = ((long)ncred.LastWritten.dwHighDateTime << 32) | (uint)ncred.LastWritten.dwLowDateTime;
			LastWritten = DateTime.FromFileTime(lastWritten);
		}
		catch (ArgumentOutOfRangeException)
		{
		}
	}

	/// <summary>
	/// Create a manual credential
	/// </summary>
	/// <param name="credential"></param>
	public Credential(NetworkCredential credential)
	{
		CredentialBlob = credential.Password;
		// When a domain is present it is prefixed, so domain "CORP" and user "ann" become
		// "CORP\ann".
		UserName = string.IsNullOrWhiteSpace(credential.Domain) ? credential.UserName : credential.Domain + "\\" + credential.UserName;
		// The size counts UTF-16 bytes, so the password "abc" gives 6.
		CredentialBlobSize = (uint)System.Text.Encoding.Unicode.GetBytes(credential.Password).Length;
		AttributeCount = 0;
		Attributes = IntPtr.Zero;
		Comment = null;
		TargetAlias = null;
		Type = NativeCode.CredentialType.Generic;
		Persist = NativeCode.Persistance.Session;
	}

	/// <summary>
	/// Creates the native credential from this C# credential type
	/// </summary>
	internal NativeCode.NativeCredential GetNativeCredential()
	{
		NativeCode.NativeCredential ncred = new NativeCode.NativeCredential();
		ncred.AttributeCount = 0;
		ncred.Attributes = IntPtr.Zero;
		ncred.Comment = IntPtr.Zero;
		ncred.TargetAlias = IntPtr.Zero;
		ncred.Type = Type;
		ncred.Persist = (uint)Persist;
		ncred.UserName = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(UserName);
		ncred.TargetName = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(TargetName);
		ncred.CredentialBlob = System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(CredentialBlob);
		ncred.CredentialBlobSize = CredentialBlobSize;
		
		// MinValue means the time was never set, so the native timestamp is left zeroed.
		if (LastWritten != DateTime.MinValue)
		{
			long lw = LastWritten.ToFileTimeUtc();
			ncred.LastWritten.dwLowDateTime = (int)(lw & 0xFFFFFFFF);
			ncred.LastWritten.dwHighDateTime = (int)((lw >> 32) & 0xFFFFFFFF);
		}
		return ncred;
	}
}
