using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

/// <summary>
/// Reads, saves and removes logins in the Windows credential store, keyed by a target name
/// </summary>
public static class CredentialManager
{
	/// <summary>
	/// CalbedexAPI is the add-in's name for the generic entry that UserLogin saves, so both read the same store entry
	/// </summary>
	public enum CredentialType
	{
		Generic = 1,
		CalbedexAPI = Generic
	}

	/// <summary>
	/// A stored login: UserName holds the environment and Password the auth string
	/// </summary>
	public class Credential : NetworkCredential
	{
		public Credential(string userName, string password, string domain) : base(userName, password, domain)
		{
		}
	}

	/// <summary>
	/// Returns the stored credential, or null when there is none
	/// </summary>
	public static Credential GetCredentials(string target, CredentialType type)
	{
		IntPtr ptr;
		if (!NativeCode.CredRead(target, (NativeCode.CredentialType)type, 0, out ptr))
		{
			int error = Marshal.GetLastWin32Error();
			if (error == NativeCode.ErrorNotFound)
				return null;
			throw new Win32Exception(error);
		}
		using (var handle = new CriticalCredentialHandle(ptr))
		{
			NetworkCredential cred = handle.GetCredential().ToNetworkCredential();
			return new Credential(cred.UserName, cred.Password, cred.Domain);
		}
	}

	public static void SaveCredentials(string target, NetworkCredential credential)
	{
		var cred = new global::Credential(credential) { TargetName = target };
		NativeCode.NativeCredential ncred = cred.GetNativeCredential();
		try
		{
			if (!NativeCode.CredWrite(ref ncred, 0))
				throw new Win32Exception(Marshal.GetLastWin32Error());
		}
		finally
		{
			Marshal.FreeCoTaskMem(ncred.UserName);
			Marshal.FreeCoTaskMem(ncred.TargetName);
			Marshal.FreeCoTaskMem(ncred.CredentialBlob);
		}
	}

	public static void RemoveCredentials(string target)
	{
		if (!NativeCode.CredDelete(target, NativeCode.CredentialType.Generic, 0))
			throw new Win32Exception(Marshal.GetLastWin32Error());
	}
}
