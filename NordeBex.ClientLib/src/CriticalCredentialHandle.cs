using System;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

/// <summary>
/// A Windows credential handle
/// </summary>
sealed class CriticalCredentialHandle : CriticalHandleZeroOrMinusOneIsInvalid
{
	internal CriticalCredentialHandle(IntPtr preexistingHandle)
	{
		SetHandle(preexistingHandle);
	}
	/// <summary>
	/// Returns the credential
	/// </summary>
	internal Credential GetCredential()
	{
		if (!IsInvalid)
		{
			NativeCode.NativeCredential ncred = (NativeCode.NativeCredential)Marshal.PtrToStructure(handle, typeof(NativeCode.NativeCredential));
			return new Credential(ncred);
		}
		else
		{
			throw new InvalidOperationException("Invalid CriticalHandle!");
		}
	}

	/// <summary>
	/// Automatically called when the object is disposed
	/// </summary>
	protected override bool ReleaseHandle()
	{
		if (!IsInvalid)
		{
			NativeCode.CredFree(handle);
			SetHandleAsInvalid();
			return true;
		}
		return false;
	}
}
