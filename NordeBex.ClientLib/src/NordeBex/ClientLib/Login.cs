using System;
using System.Security.Authentication;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using NordeBex.ClientLib.UserService;
using Microsoft.Win32;

namespace NordeBex.ClientLib
{
	/// <summary>
	/// NordeBex login handling for desktop applications
	/// </summary>
	public class Login
	{

		/// <summary>
		/// A normal user class
		/// </summary>
		public class User
		{
			/// <summary>
			/// The current authentication string
			/// </summary>
			public string Auth;

			public int ID;
			public string EMail;
			public string Login;
			public DateTime Created;
			public DateTime Changed;
			public string FirstName;
			public string LastName;
			public string Phone;
			public string Company;
			public string Language;
			public bool Newsletter;
			public bool IsActive;

			/// <summary>
			/// Converts an RPC user class type ViewUser to the normal user type User
			/// </summary>
			internal static User From(ViewUser u, string auth)
			{
				return new User()
				{
					Auth = auth,
					ID = u.ID,
					EMail = u.EMail,
					Login = u.Login,
					Created = u.Created,
					Changed = u.Changed,
					FirstName = u.FirstName,
					LastName = u.LastName,
					Company = u.Company,
					Phone = u.Phone,
					Language = u.Language,
					Newsletter = u.Newsletter,
					IsActive = u.IsActive
				};
			}
		}

		public static void RequestResetPassword(string email)
		{
			var srv = ServiceConnection.GetService();
			srv.RequestResetPassword(email);
		}

		public static void RequestResendValidation(string referer, string email)
		{
			var srv = ServiceConnection.GetService();
			srv.ResendValidation(referer, email);
		}



		/// <summary>
		/// Login to NordeBex using the provided password.
		/// Returns the authentication string.
		/// </summary>
		public static string GetAuth(string login, string password)
		{
			return GetAuth(ServiceConnection.GetService(), login, password);
		}
                
		private static User GetUser(BackendServiceClient srv, string auth)
		{
			try
			{
				var userresult = srv.GetUser(auth);
				return User.From(userresult.User, auth);
			}
			catch (Exception e)
			{
				if (e is CalbedexShared.RPC.BaseClient.ServerException)
				{
					switch ((e as CalbedexShared.RPC.BaseClient.ServerException).ResultCode)
					{

					case "UnknownUser": throw new LoginUserException("Unknown user");
					case "WrongPassword": throw new LoginPasswordException("Wrong password");
					case "NotValidated": throw new LoginValidationException("Validation required");
				}
			}
				throw new LoginNetworkException(e.Message, e);
			}

		}


		/// <summary>
		/// Login to NordeBex using the provided credentials.
		/// Returns the user.
		/// </summary>
		/// <param name="login">EMail or ID of the user, eg. "user@example.com" or ":OUTLOOK1HKJK:18"</param>
		/// <param name="password">The user password</param>
		/// <returns>Returns the user or throws one of the login exceptions if the credentials are wrong</returns>
		public static User GetUser(string login, string password)
		{
			var srv = ServiceConnection.GetService();
			return GetUser(srv, GetAuth(srv, login, password));
		}

		/// <summary>
		/// Get the user information for the given authentication string
		/// The authentication string can be a superuser authentication string
		/// </summary>
		public static User GetUser(string auth)
		{
			return GetUser(ServiceConnection.GetService(), auth);
		}

		/// <summary>
		/// Get the email part of the authentication string (chop off eventual userid)
		/// </summary>
		public static string GetEMailPart(string auth)
		{
			if (auth.Contains(':'))
			{
				return auth.Substring(0, auth.IndexOf(':'));
			}
			else
			{
				return auth;
			}

		}

		/// <summary>
		/// Returns the Sha256 hash as a string
		/// </summary>
		public static string Hash(string value, int count = 1)
		{
			var hash = System.Security.Cryptography.SHA256.Create();
			var bytes = Encoding.UTF8.GetBytes(value);
			for (int i = 0; i < count; i++)
			{
				bytes = hash.ComputeHash(bytes);
			}
			return Convert.ToBase64String(bytes);
		}

		/// <summary>
		/// Hash a new password for the given email
		/// </summary>
		public static string GetPasswordHash(string email, string newpass, out string salt)
		{
			email = email.Trim();
			if (email.Contains(':'))
			{
				throw new Exception("No sense for superuser login");
			}

			var srv = ServiceConnection.GetService();

			var emailSalt = srv.GetSalt(email);
			salt = emailSalt.Salt;
			return Hash(newpass + emailSalt.Salt, emailSalt.HashCount);
		}

		/// <summary>
		/// Get the authentication string for the login using the provided password
		/// </summary>
		public static string GetAuth(BackendServiceClient srv, string login, string password)
		{
			login = login.Trim();
			// Check if this is a superuser login
			string email = login;
			string superid = null;
			int idx = login.IndexOf(':');

			if (idx > 0)
			{
				email = login.Substring(0, idx);
				superid = login.Substring(idx + 1);
			}

			var emailSalt = srv.GetSalt(email);
			string auth;

			// Regular login
			if (superid == null)
			{
				auth = email + ":" + Hash(Hash(password + emailSalt.Salt, emailSalt.HashCount) + emailSalt.Salt, 1);
			}
			// Superuser login
			else
			{
				var superuserSalt = srv.GetSalt(superid);

				if (superuserSalt.Result != RemoteResponseExecutionResultEnum.Success)
				{
					throw new LoginNetworkException(superuserSalt.Message);
				}

				auth = email + ":" + superid + ":" + Hash(Hash(password + superuserSalt.Salt, superuserSalt.HashCount) + emailSalt.Salt, 1);
			}

			return auth;
		}



		/// <summary>
		/// Thrown when the service fails or returns an error
		/// </summary>
		public class LoginNetworkException : Exception
		{
			internal LoginNetworkException(string msg, Exception inner=null) : base(msg, inner)
			{
			}
		}

		/// <summary>
		/// Thrown when the user is unknown
		/// </summary>
		public class LoginUserException : Exception
		{
			internal LoginUserException(string msg) : base(msg)
			{
			}
		}
		/// <summary>
		/// Thrown when the password is wrong
		/// </summary>
		public class LoginPasswordException : Exception
		{
			internal LoginPasswordException(string msg) : base(msg)
			{
			}
		}
		/// <summary>
		/// Thrown when the user has not been validated yet
		/// </summary>
		public class LoginValidationException : Exception
		{
			internal LoginValidationException(string msg) : base(msg)
			{
			}
		}
	}
}
