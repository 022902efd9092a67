/*
 * Client-side wrappers for a remote user, invitation, realm and login service, plus the plain data
 * classes their replies are typed as. Each public method of BackendServiceClient gets a builder
 * from NewCommand under its own method name, stamped with the current _version. It then appends
 * its parameters as named arguments in parameter order and returns whatever the inherited
 * SendCommand<T> yields for that builder. The reply classes all carry a Message and a Result of
 * RemoteResponseExecutionResultEnum. Many also wrap a payload such as a ViewUser, a user list, a
 * realm configuration or login options. Between calls the client holds only _version and the
 * service URL given to the base constructor.
 */
using System;
using CalbedexShared.RPC;

#pragma warning disable 1591

namespace NordeBex.ClientLib.UserService
{
	/// <summary>
	/// The methods do no checks of their own, so null or empty strings, empty lists and zero IDs
	/// are passed to the builder exactly as given. Each returns the SendCommand result directly,
	/// typed as its reply class.
	/// </summary>
	public class BackendServiceClient : BaseClient
	{
		/// <summary>
		/// Read by NewCommand on every call rather than once at construction. A subclass that
		/// assigns it, in its constructor or later, changes the version of every command built
		/// after that assignment.
		/// </summary>
		protected int _version = 1;

		/// <summary>
		/// Hands the service URL unchanged to BaseClient; nothing else is set up here, so _version
		/// keeps its initial value of 1.
		/// </summary>
		public BackendServiceClient(string serviceurl) : base(serviceurl)
		{
		}

		/// <summary>
		/// The only place commands are created, which keeps the version stamp uniform across all
		/// methods. For example, NewCommand("GetSalt") with _version at 1 yields a builder named
		/// GetSalt carrying version 1.
		/// </summary>
		protected BaseClient.CommandBuilder NewCommand(string name)
		{
			return new BaseClient.CommandBuilder(name, _version);
		}

		/// <summary>
		/// Sends email and token but no apptoken; the command name string matches the method name,
		/// as it does in every method of this class.
		/// </summary>
		public RemoteResponse AcceptInvitation(string email, string token)
		{
			BaseClient.CommandBuilder builder = NewCommand("AcceptInvitation");
			// Each AddArgumentSimple call is chained on the previous result, so arguments are
			// added in the written order, here email then token.
			return SendCommand<RemoteResponse>(builder.AddArgumentSimple("email", email).AddArgumentSimple("token", token));
		}
		/// <summary>
		/// Sends thirteen arguments in parameter order. The bool and int values use the generic
		/// AddArgumentSimple with an explicit type argument, while strings use the plain form.
		/// Unlike Create and CreateValidated2, only hash is sent, with no salt.
		/// </summary>
		public ResponseUser AdminUpdate(string apptoken, string guid, string email, string login, bool isActive, int realmID, string hash, string firstname, string lastname, string company, string phone, string language, bool newsletter)
		{
			BaseClient.CommandBuilder builder = NewCommand("AdminUpdate");
			return SendCommand<ResponseUser>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("guid", guid).AddArgumentSimple("email", email).AddArgumentSimple("login", login).AddArgumentSimple<bool>("isActive", isActive).AddArgumentSimple<int>("realmID", realmID).AddArgumentSimple("hash", hash).AddArgumentSimple("firstname", firstname).AddArgumentSimple("lastname", lastname).AddArgumentSimple("company", company).AddArgumentSimple("phone", phone).AddArgumentSimple("language", language).AddArgumentSimple<bool>("newsletter", newsletter));
		}
		/// <summary>
		/// Has the same single argument and reply type as GetAuthFromTemporarySessionToken; only
		/// the command name sent differs.
		/// </summary>
		public ResponseAuth AwaitAuthFromTemporarySessionToken(string tempSessionToken)
		{
			BaseClient.CommandBuilder builder = NewCommand("AwaitAuthFromTemporarySessionToken");
			return SendCommand<ResponseAuth>(builder.AddArgumentSimple("tempSessionToken", tempSessionToken));
		}
		public RemoteResponse ConfirmValidEmail(string apptoken, string email)
		{
			BaseClient.CommandBuilder builder = NewCommand("ConfirmValidEmail");
			return SendCommand<RemoteResponse>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("email", email));
		}
		/// <summary>
		/// Sends both salt and hash, with referer first and invitation last. Unlike the
		/// apptoken-based creators, there are no isActive or realmID arguments here.
		/// </summary>
		public ResponseUser Create(string referer, string email, string salt, string hash, string firstname, string lastname, string company, string phone, string language, bool newsletter, string invitation)
		{
			BaseClient.CommandBuilder builder = NewCommand("Create");
			return SendCommand<ResponseUser>(builder.AddArgumentSimple("referer", referer).AddArgumentSimple("email", email).AddArgumentSimple("salt", salt).AddArgumentSimple("hash", hash).AddArgumentSimple("firstname", firstname).AddArgumentSimple("lastname", lastname).AddArgumentSimple("company", company).AddArgumentSimple("phone", phone).AddArgumentSimple("language", language).AddArgumentSimple<bool>("newsletter", newsletter).AddArgumentSimple("invitation", invitation));
		}
		public RemoteResponse CreateEmptyUser(string apptoken, string email)
		{
			BaseClient.CommandBuilder builder = NewCommand("CreateEmptyUser");
			return SendCommand<RemoteResponse>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("email", email));
		}
		/// <summary>
		/// Carries the same fields as AdminUpdate except guid, plus salt and a trailing
		/// createinvalid flag, fourteen arguments in all.
		/// </summary>
		public ResponseUser CreateValidated2(string apptoken, string email, string login, bool isActive, int realmID, string salt, string hash, string firstname, string lastname, string company, string phone, string language, bool newsletter, bool createinvalid)
		{
			BaseClient.CommandBuilder builder = NewCommand("CreateValidated2");
			return SendCommand<ResponseUser>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("email", email).AddArgumentSimple("login", login).AddArgumentSimple<bool>("isActive", isActive).AddArgumentSimple<int>("realmID", realmID).AddArgumentSimple("salt", salt).AddArgumentSimple("hash", hash).AddArgumentSimple("firstname", firstname).AddArgumentSimple("lastname", lastname).AddArgumentSimple("company", company).AddArgumentSimple("phone", phone).AddArgumentSimple("language", language).AddArgumentSimple<bool>("newsletter", newsletter).AddArgumentSimple<bool>("createinvalid", createinvalid));
		}
		public ResponseUsers GetAllUsers(string apptoken)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetAllUsers");
			return SendCommand<ResponseUsers>(builder.AddArgumentSimple("apptoken", apptoken));
		}
		public ResponseUsers GetAllUsersInRealm(string apptoken, int realmid)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetAllUsersInRealm");
			return SendCommand<ResponseUsers>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple<int>("realmid", realmid));
		}
		public ResponseAuth GetAuthFromOauthToken(string refreshToken, string email)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetAuthFromOauthToken");
			return SendCommand<ResponseAuth>(builder.AddArgumentSimple("refreshToken", refreshToken).AddArgumentSimple("email", email));
		}
		/// <summary>
		/// Takes only a secret and returns a ResponseAuth, the same reply type the
		/// temporary-session-token lookups use.
		/// </summary>
		public ResponseAuth CreateTemporarySessionToken(string secret)
		{
			BaseClient.CommandBuilder builder = NewCommand("CreateTemporarySessionToken");
			return SendCommand<ResponseAuth>(builder.AddArgumentSimple("secret", secret));
		}
		/// <summary>
		/// The realm is sent as an int through the generic AddArgumentSimple, after the token
		/// string.
		/// </summary>
		public ResponseAuth GetAuthFromSSOToken(string SSOToken, int realm)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetAuthFromSSOToken");
			return SendCommand<ResponseAuth>(builder.AddArgumentSimple("SSOToken", SSOToken).AddArgumentSimple<int>("realm", realm));
		}
		public ResponseAuth GetAuthFromTemporarySessionToken(string tempSessionToken)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetAuthFromTemporarySessionToken");
			return SendCommand<ResponseAuth>(builder.AddArgumentSimple("tempSessionToken", tempSessionToken));
		}
		public ResponseCompany GetCompanySuggestions(string email)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetCompanySuggestions");
			return SendCommand<ResponseCompany>(builder.AddArgumentSimple("email", email));
		}
		public ResponseRealmConfig GetDomainRealmConfig(string apptoken, string email)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetDomainRealmConfig");
			return SendCommand<ResponseRealmConfig>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("email", email));
		}
		/// <summary>
		/// The mode enum goes through AddArgument rather than AddArgumentSimple, as do the list
		/// arguments further down. The enum's members start at 1, so
		/// default(ExternalLoginUtilLoginResponseTypeEnum), which is 0, is not a named mode.
		/// </summary>
		public ResponseExternalLoginRedirect GetExternalLoginRedirect(string email, string callbackUrl, ExternalLoginUtilLoginResponseTypeEnum mode)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetExternalLoginRedirect");
			return SendCommand<ResponseExternalLoginRedirect>(builder.AddArgumentSimple("email", email).AddArgumentSimple("callbackUrl", callbackUrl).AddArgument<ExternalLoginUtilLoginResponseTypeEnum>("mode", mode));
		}
		public ResponseLoginOptions GetLoginOptions(string email)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetLoginOptions");
			return SendCommand<ResponseLoginOptions>(builder.AddArgumentSimple("email", email));
		}
		public ResponseExternalLogin GetLoginProvider(string email)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetLoginProvider");
			return SendCommand<ResponseExternalLogin>(builder.AddArgumentSimple("email", email));
		}
		/// <summary>
		/// GetLoginProvider2 and GetLoginProvider3 send the same email plus one extra string each,
		/// callbackUrl or tempSessionToken. All three variants return ResponseExternalLogin.
		/// </summary>
		public ResponseExternalLogin GetLoginProvider2(string email, string callbackUrl)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetLoginProvider2");
			return SendCommand<ResponseExternalLogin>(builder.AddArgumentSimple("email", email).AddArgumentSimple("callbackUrl", callbackUrl));
		}
		public ResponseExternalLogin GetLoginProvider3(string email, string tempSessionToken)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetLoginProvider3");
			return SendCommand<ResponseExternalLogin>(builder.AddArgumentSimple("email", email).AddArgumentSimple("tempSessionToken", tempSessionToken));
		}
		public ResponseInvite GetNewUserInviteURL(string apptoken, string email, string acceptcallbackurl, string redirecturl)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetNewUserInviteURL");
			return SendCommand<ResponseInvite>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("email", email).AddArgumentSimple("acceptcallbackurl", acceptcallbackurl).AddArgumentSimple("redirecturl", redirecturl));
		}
		/// <summary>
		/// Identical to GetNewUserInviteURL except for the added emptyUser flag, appended last
		/// under its own command name.
		/// </summary>
		public ResponseInvite GetNewUserInviteURL2(string apptoken, string email, string acceptcallbackurl, string redirecturl, bool emptyUser)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetNewUserInviteURL2");
			return SendCommand<ResponseInvite>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("email", email).AddArgumentSimple("acceptcallbackurl", acceptcallbackurl).AddArgumentSimple("redirecturl", redirecturl).AddArgumentSimple<bool>("emptyUser", emptyUser));
		}
		/// <summary>
		/// The reply type carries only Message and Result, so those two fields are all a caller can
		/// read from this call.
		/// </summary>
		public RemoteResponse GetNumberOfUsersInRealm(string apptoken, int realmid)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetNumberOfUsersInRealm");
			return SendCommand<RemoteResponse>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple<int>("realmid", realmid));
		}
		/// <summary>
		/// Looks up configuration by numeric realm ID, where GetDomainRealmConfig and
		/// GetUserRealmConfig send an email instead. All three return ResponseRealmConfig.
		/// </summary>
		public ResponseRealmConfig GetRealmConfig(string apptoken, int realmID, string callbackUrl)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetRealmConfig");
			return SendCommand<ResponseRealmConfig>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple<int>("realmID", realmID).AddArgumentSimple("callbackUrl", callbackUrl));
		}
		/// <summary>
		/// Needs no apptoken; the ResponseSalt reply carries the salt together with HashCount and
		/// ProtocolVersion.
		/// </summary>
		public ResponseSalt GetSalt(string email)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetSalt");
			return SendCommand<ResponseSalt>(builder.AddArgumentSimple("email", email));
		}
		public ResponseUser GetUser(string auth)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetUser");
			return SendCommand<ResponseUser>(builder.AddArgumentSimple("auth", auth));
		}
		/// <summary>
		/// The AllowInvalid variants send the same single auth argument as their plain
		/// counterparts; only the command name differs.
		/// </summary>
		public ResponseUser GetUserAllowInvalid(string auth)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetUserAllowInvalid");
			return SendCommand<ResponseUser>(builder.AddArgumentSimple("auth", auth));
		}
		public ResponseLoginAuthentication GetUserFromAuth(string auth)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetUserFromAuth");
			return SendCommand<ResponseLoginAuthentication>(builder.AddArgumentSimple("auth", auth));
		}
		public ResponseLoginAuthentication GetUserFromAuthAllowInvalid(string auth)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetUserFromAuthAllowInvalid");
			return SendCommand<ResponseLoginAuthentication>(builder.AddArgumentSimple("auth", auth));
		}
		public ResponseUser GetUserGuid(string apptoken, string guid)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetUserGuid");
			return SendCommand<ResponseUser>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("guid", guid));
		}
		/// <summary>
		/// The id is sent as uint through AddArgumentSimple&lt;uint&gt;.
		/// </summary>
		public ResponseUser GetUserID(string apptoken, uint id)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetUserID");
			return SendCommand<ResponseUser>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple<uint>("id", id));
		}
		public ResponseUser GetUserLogin(string apptoken, string login)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetUserLogin");
			return SendCommand<ResponseUser>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("login", login));
		}
		public ResponseUser GetUserMail(string apptoken, string email)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetUserMail");
			return SendCommand<ResponseUser>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("email", email));
		}
		public ResponseRealmConfig GetUserRealmConfig(string apptoken, string email)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetUserRealmConfig");
			return SendCommand<ResponseRealmConfig>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("email", email));
		}
		/// <summary>
		/// The list object is handed to AddArgument as is, so an empty or null list reaches the
		/// builder unchanged.
		/// </summary>
		public ResponseUsers GetUsersGuids(string apptoken, System.Collections.Generic.List<string> guids)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetUsersGuids");
			return SendCommand<ResponseUsers>(builder.AddArgumentSimple("apptoken", apptoken).AddArgument<System.Collections.Generic.List<string>>("guids", guids));
		}
		public ResponseUsers GetUsersIDs(string apptoken, System.Collections.Generic.List<int> ids)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetUsersIDs");
			return SendCommand<ResponseUsers>(builder.AddArgumentSimple("apptoken", apptoken).AddArgument<System.Collections.Generic.List<int>>("ids", ids));
		}
		public ResponseUsers GetUsersLogins(string apptoken, System.Collections.Generic.List<string> logins)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetUsersLogins");
			return SendCommand<ResponseUsers>(builder.AddArgumentSimple("apptoken", apptoken).AddArgument<System.Collections.Generic.List<string>>("logins", logins));
		}
		public ResponseUsers GetUsersMails(string apptoken, System.Collections.Generic.List<string> emails)
		{
			BaseClient.CommandBuilder builder = NewCommand("GetUsersMails");
			return SendCommand<ResponseUsers>(builder.AddArgumentSimple("apptoken", apptoken).AddArgument<System.Collections.Generic.List<string>>("emails", emails));
		}
		/// <summary>
		/// Identified by userGuid, and the reply is a ResponseUser, so a caller can read back the
		/// ViewUser record including IsDeleted.
		/// </summary>
		public ResponseUser MarkUserAsDeleted(string apptoken, string userGuid)
		{
			BaseClient.CommandBuilder builder = NewCommand("MarkUserAsDeleted");
			return SendCommand<ResponseUser>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("userGuid", userGuid));
		}
		public RemoteResponse RequestResetPassword(string email)
		{
			BaseClient.CommandBuilder builder = NewCommand("RequestResetPassword");
			return SendCommand<RemoteResponse>(builder.AddArgumentSimple("email", email));
		}
		public RemoteResponse ResendValidation(string referer, string email)
		{
			BaseClient.CommandBuilder builder = NewCommand("ResendValidation");
			return SendCommand<RemoteResponse>(builder.AddArgumentSimple("referer", referer).AddArgumentSimple("email", email));
		}
		public RemoteResponse SendCreateUserInvitation(string apptoken, string email, string source)
		{
			BaseClient.CommandBuilder builder = NewCommand("SendCreateUserInvitation");
			return SendCommand<RemoteResponse>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("email", email).AddArgumentSimple("source", source));
		}
		public RemoteResponse SendNewUserInvitation(string apptoken, string email, string subject, string message, string acceptcallbackurl, string redirecturl)
		{
			BaseClient.CommandBuilder builder = NewCommand("SendNewUserInvitation");
			return SendCommand<RemoteResponse>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("email", email).AddArgumentSimple("subject", subject).AddArgumentSimple("message", message).AddArgumentSimple("acceptcallbackurl", acceptcallbackurl).AddArgumentSimple("redirecturl", redirecturl));
		}
		/// <summary>
		/// One of the calls that take both apptoken and auth.
		/// </summary>
		public RemoteResponse SessionHasRefreshToken(string apptoken, string auth)
		{
			BaseClient.CommandBuilder builder = NewCommand("SessionHasRefreshToken");
			return SendCommand<RemoteResponse>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple("auth", auth));
		}
		public RemoteResponse SetForcedExternalLogin(string apptoken, int realmid, bool enabled)
		{
			BaseClient.CommandBuilder builder = NewCommand("SetForcedExternalLogin");
			return SendCommand<RemoteResponse>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple<int>("realmid", realmid).AddArgumentSimple<bool>("enabled", enabled));
		}
		/// <summary>
		/// The user is addressed by an int userid, and only a hash is sent, with no salt.
		/// </summary>
		public RemoteResponse SetPassword(string apptoken, int userid, string hash)
		{
			BaseClient.CommandBuilder builder = NewCommand("SetPassword");
			return SendCommand<RemoteResponse>(builder.AddArgumentSimple("apptoken", apptoken).AddArgumentSimple<int>("userid", userid).AddArgumentSimple("hash", hash));
		}
		/// <summary>
		/// Shares its argument shape with GetUsersMails, an apptoken plus a list of emails. The
		/// reply is a ResponseUsers whose Users list the caller reads.
		/// </summary>
		public ResponseUsers TryCreateEmptyUsers(string apptoken, System.Collections.Generic.List<string> emails)
		{
			BaseClient.CommandBuilder builder = NewCommand("TryCreateEmptyUsers");
			return SendCommand<ResponseUsers>(builder.AddArgumentSimple("apptoken", apptoken).AddArgument<System.Collections.Generic.List<string>>("emails", emails));
		}
		/// <summary>
		/// Authorises with auth instead of apptoken and sends no salt, login, realm or active flag.
		/// The remaining fields follow the same order as in AdminUpdate.
		/// </summary>
		public ResponseUser Update(string auth, string email, string hash, string firstname, string lastname, string company, string phone, string language, bool newsletter)
		{
			BaseClient.CommandBuilder builder = NewCommand("Update");
			return SendCommand<ResponseUser>(builder.AddArgumentSimple("auth", auth).AddArgumentSimple("email", email).AddArgumentSimple("hash", hash).AddArgumentSimple("firstname", firstname).AddArgumentSimple("lastname", lastname).AddArgumentSimple("company", company).AddArgumentSimple("phone", phone).AddArgumentSimple("language", language).AddArgumentSimple<bool>("newsletter", newsletter));
		}
	}

	/// <summary>
	/// Reply to GetSalt; next to the usual Message and Result it has the values a caller reads
	/// before computing a hash to send.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ResponseSalt
	{
		public int ProtocolVersion;
		public int HashCount;
		public string Salt;
		/// <summary>
		/// A flag carried in the reply next to Salt; it has the same name as
		/// RemoteResponseExecutionResultEnum.NotValidated but is a separate bool.
		/// </summary>
		public bool NotValidated;
		public string Message;
		public RemoteResponseExecutionResultEnum Result;
	}

	/// <summary>
	/// Reply type for every single-user call; User is a reference and stays null if no value is
	/// assigned.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ResponseUser
	{
		public string Message;
		public RemoteResponseExecutionResultEnum Result;
		public ViewUser User;
	}

	/// <summary>
	/// Flat user record shared by ResponseUser, ResponseUsers, ResponseLoginAuthentication and
	/// Metadata.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ViewUser
	{
		/// <summary>
		/// Stored as int here, while GetUserID takes a uint and SetPassword an int.
		/// </summary>
		public int ID;
		public int RealmID;
		public string Guid;
		public string EMail;
		public string Login;
		/// <summary>
		/// As DateTime fields, Created and Changed read as DateTime.MinValue when no value has been
		/// assigned.
		/// </summary>
		public DateTime Created;
		public DateTime Changed;
		public string FirstName;
		public string LastName;
		public string Phone;
		public string Company;
		public string Language;
		public bool Newsletter;
		public string SSORights;
		public bool IsValidated;
		public bool IsActive;
		public bool IsDeleted;
	}

	/// <summary>
	/// Reply to GetUserFromAuth and its AllowInvalid variant; it combines a user, an auth string
	/// and a Metadata object.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ResponseLoginAuthentication
	{
		public ViewUser User;
		public Metadata MetaData;
		public string Auth;
		public string Message;
		public RemoteResponseExecutionResultEnum Result;
	}

	/// <summary>
	/// Holds a second ViewUser alongside the main one in ResponseLoginAuthentication.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class Metadata
	{
		public ViewUser SuperAdminUser;
	}
	
	/// <summary>
	/// Reply for the token-based calls, such as the SSO, OAuth and temporary-session-token calls;
	/// Auth is its only payload.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ResponseAuth
	{
		public string Auth;
		public string Message;
		public RemoteResponseExecutionResultEnum Result;
	}

	/// <summary>
	/// Reply to all three GetLoginProvider variants. It carries ForceExternalLogin, the same flag
	/// name that SetForcedExternalLogin sends and that ResponseRealmConfigRealmConfig holds.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ResponseExternalLogin
	{
		public bool ExternalLoginAllowed;
		public bool ForceExternalLogin;
		public string LoginButtonText;
		public string redirectUrl;
		public string Message;
		public RemoteResponseExecutionResultEnum Result;
	}

	/// <summary>
	/// Reply to GetLoginOptions; the options sit in Value, which stays null if nothing has been
	/// assigned.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ResponseLoginOptions
	{
		public LoginOptions Value;
		public string Message;
		public RemoteResponseExecutionResultEnum Result;
	}

	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class LoginOptions
	{
		/// <summary>
		/// A list of LoginOptionsLoginModeEnum values; it holds as many modes as the list contains,
		/// possibly none.
		/// </summary>
		public System.Collections.Generic.List<LoginOptionsLoginModeEnum> Modes;
		public string ExternalLoginButtonText;
	}

	/// <summary>
	/// Reply to GetExternalLoginRedirect, with its payload in Value.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ResponseExternalLoginRedirect
	{
		public ExternalLoginRedirect Value;
		public string Message;
		public RemoteResponseExecutionResultEnum Result;
	}

	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ExternalLoginRedirect
	{
		public string ExternalLoginRedirectUrl;
		/// <summary>
		/// Shares its name with the tempSessionToken argument taken by
		/// GetAuthFromTemporarySessionToken, AwaitAuthFromTemporarySessionToken and
		/// GetLoginProvider3.
		/// </summary>
		public string TemporarySessionToken;
	}

	/// <summary>
	/// Reply to GetCompanySuggestions; CompanyNames may hold any number of names.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ResponseCompany
	{
		public System.Collections.Generic.List<string> CompanyNames;
		public string Message;
		public RemoteResponseExecutionResultEnum Result;
	}

	/// <summary>
	/// Bare reply used by the calls that return no payload, for example AcceptInvitation,
	/// SetPassword and SendNewUserInvitation. The other reply classes repeat its two fields instead
	/// of deriving from it.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class RemoteResponse
	{
		public string Message;
		public RemoteResponseExecutionResultEnum Result;
	}

	/// <summary>
	/// Reply for the bulk lookups and TryCreateEmptyUsers; Users holds ViewUser records.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ResponseUsers
	{
		public System.Collections.Generic.List<ViewUser> Users;
		public string Message;
		public RemoteResponseExecutionResultEnum Result;
	}

	/// <summary>
	/// Reply to both GetNewUserInviteURL variants; the link is returned in InviteURL.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ResponseInvite
	{
		public string InviteURL;
		public string Message;
		public RemoteResponseExecutionResultEnum Result;
	}

	/// <summary>
	/// Reply to the three realm-config calls; the configuration is held in SSOConfiguration.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ResponseRealmConfig
	{
		public ResponseRealmConfigRealmConfig SSOConfiguration;
		public string Message;
		public RemoteResponseExecutionResultEnum Result;
	}

	/// <summary>
	/// Realm settings carried inside ResponseRealmConfig. ValidatorType is a plain int here, not an
	/// enum.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public class ResponseRealmConfigRealmConfig
	{
		public int RealmID;
		public string RealmDesription;
		public int ValidatorType;
		public string ValidationCertURL;
		public bool LockedUser;
		public bool UpdateUserFromToken;
		public string ExternalLoginUrl;
		public string ExternalLoginButtonText;
		public string ExternalLoginGreeting;
		public string ExternalLoginHelperText;
		public string ExternalLoginHelperLink;
		/// <summary>
		/// ValidatedDomains and LockedDomains are independent string lists; either may be empty or
		/// null in a reply.
		/// </summary>
		public System.Collections.Generic.List<string> ValidatedDomains;
		public System.Collections.Generic.List<string> LockedDomains;
		public bool ForceExternalLogin;
	}

	/// <summary>
	/// Values for the mode argument of GetExternalLoginRedirect; the numbering starts at 1.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public enum ExternalLoginUtilLoginResponseTypeEnum
	{
		Code = 1,
		Poll = 2,
		Token = 3,
	}

	/// <summary>
	/// Element type of LoginOptions.Modes; like the enum above, it starts at 1, so 0 names no mode.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public enum LoginOptionsLoginModeEnum
	{
		Password = 1,
		External = 2,
	}

	/// <summary>
	/// Result code shared by every reply class. Success is 0, the default for an enum field, so a
	/// reply object whose Result was never assigned reads as Success.
	/// </summary>
	[System.Reflection.Obfuscation(Feature="renaming", Exclude=true, ApplyToMembers=true)]
	public enum RemoteResponseExecutionResultEnum
	{
		/// <summary>
		/// Codes run from 0 to 10 without gaps; a number outside that range still fits in the field
		/// but matches no named member.
		/// </summary>
		Success = 0,
		UnknownUser = 1,
		WrongPassword = 2,
		Collision = 3,
		NotValidated = 4,
		TokenFail = 5,
		Fail = 6,
		ServerError = 7,
		AliasCollision = 8,
		IllegalOperation = 9,
		IllegalForRealm = 10,
	}
}

#pragma warning restore 1591
