using System.Security.Authentication;
using System.Security.Cryptography;
using NordeBex.ClientLib.UserService;
using Microsoft.Win32;


namespace NordeBex.ClientLib
{
	/// <summary>
	/// The part of the library that handles the connection to NordeBex services
	/// </summary>
	public class ServiceConnection
	{
		/// <summary>
		/// The address of the current NordeBex service
		/// </summary>
		public static string UserServiceAddress = "https://2016.service.example/id/service.aspx";

		/// <summary>
		/// Create and return the user service client object
		/// </summary>
		internal static BackendServiceClient GetService()
		{
			return new BackendServiceClient(UserServiceAddress);
		}

	}
}
