/*
 * Turns a Credential into a NetworkCredential, using CredUIParseUserName to split the stored user
 * name into user and domain. A null credential returns null. An empty user name yields an empty
 * user and domain. The password is the blob unchanged.
 */
using System.Net;
using System.Text;

/// <summary>
/// Extension methods for the Credential class
/// </summary>
static class CredentialExtensions
{
	/// <summary>
	/// Converts a Credential to a NetworkCredential
	/// </summary>
	/// <param name="cred"></param>
	/// <returns></returns>
	internal static NetworkCredential ToNetworkCredential(this Credential cred)
	{
		if (cred == null) return null;
		string username = string.Empty;
		string domain = string.Empty;
		string password = cred.CredentialBlob;
		if (!string.IsNullOrEmpty(cred.UserName))
		{
			// Each buffer is the full name plus two characters, so either part fits with room for
			// a terminator.
			StringBuilder userName = new StringBuilder(cred.UserName.Length + 2);
			StringBuilder domainName = new StringBuilder(cred.UserName.Length + 2);
			NativeCode.CredentialUIReturnCodes parseResult = NativeCode.CredUIParseUserName(cred.UserName, userName, userName.Capacity, domainName, domainName.Capacity);
			// The error is read right after the call, before other interop can overwrite it.
			int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
			// A name the parser rejects is kept whole as the user name, with an empty domain.
			if (parseResult == NativeCode.CredentialUIReturnCodes.InvalidAccountName)
			{
				userName.Append(cred.UserName);
			}
			else if (parseResult != NativeCode.CredentialUIReturnCodes.NoError)
			{
				throw new System.ComponentModel.Win32Exception(error, string.Format("CredUIParseUserName throw an error (Error code: {0})", error));
			}
			username = userName.ToString();
			domain = domainName.ToString();
		}

		return new NetworkCredential(username, password, domain);
	}
}
