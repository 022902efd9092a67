/*
 * Shows a modal WPF sign-in dialog that authenticates a user against a user service and stores the
 * resulting auth token in the credential store, keyed by the calling assembly's path. LoginUser
 * first tries a stored token through TryAutoSignIn and opens the window only if that fails. The
 * window takes an e-mail, optionally prefixed by an environment and a slash, and asks the backend
 * which login modes it allows. It then either checks a password or opens an external login page
 * and polls for the token on a pool thread. Both paths end in ViewModel.ValidateCredentials, which
 * posts the ViewModel's login event to the UI thread. The window forwards that event once to the
 * static UserLoggedInEvent, whose handler in LoginUser closes the window and saves the token.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using NordeBex.ClientLib.UserService;
using static CalbedexShared.RPC.BaseClient;

namespace NordeBex.ClientLib
{
    public partial class UserLogin : System.Windows.Window
    {
        #region ViewModel

        /// <summary>
        /// Result of a successful sign-in: the auth token and the environment it belongs to.
        /// Environment is settable because the handler in LoginUser turns an empty environment into
        /// null before saving it.
        /// </summary>
        public class LoginInfo : EventArgs
        {
            public string Auth { get; set; }
            public string Environment { get; set; }
            public LoginInfo(string auth, string environment)
            {
                Auth = auth;
                Environment = environment;
            }
        }

        /// <summary>
        /// Data context of the window. It holds the entered e-mail, the chosen environment, the
        /// polling state and the four message texts the XAML binds to, and runs credential checks
        /// off the UI thread.
        /// </summary>
        public class ViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            public event EventHandler<LoginInfo> UserLoggedInEvent;
            /// <summary>
            /// Created together with the ViewModel, so it captures the synchronization context of
            /// the thread that builds the window. Posting through it runs UserLoggedInEvent on that
            /// UI thread, even when ValidateCredentials runs on a pool thread.
            /// </summary>
            private AsyncOperation _asyncOperation = AsyncOperationManager.CreateOperation(null);

            private string _environment;
            /// <summary>
            /// Number of polling work items currently running. It is changed with Interlocked
            /// because it is raised on the UI thread and lowered on pool threads.
            /// </summary>
            private int _isPollingForAuth;
            /// <summary>
            /// Environment of the most recently started poll. A running poll compares this with its
            /// own environment and stops on its next failure once they differ.
            /// </summary>
            private string _pollingEnvironment;
            private string _email;
            private string _password;
            private string _message;
            private string _passwordMessage;
            private string _validationMessage;
            private string _externalLoginMessage;

            public string Email
            {
                get { return _email; }
                set
                {
                    if (_email == value) return;
                    _email = value;
                    OnPropertyChanged("Email");
                }
            }

            public string Password
            {
                get { return _password; }
                set
                {
                    if (_password == value) return;
                    _password = value;
                    OnPropertyChanged("Password");
                }
            }

            public string Environment
            {
                get { return _environment; }
                set
                {
                    if (_environment == value) return;
                    _environment = value;
                    OnPropertyChanged("Environment");
                }
            }

            public string PollingEnvironment
            {
                get { return _pollingEnvironment; }
                set
                {
                    if (_pollingEnvironment == value) return;
                    _pollingEnvironment = value;
                    OnPropertyChanged("PollingEnvironment");
                }
            }

            public int IsPollingForAuth
            {
                get { return _isPollingForAuth; }
                set
                {
                    if (_isPollingForAuth == value) return;
                    _isPollingForAuth = value;
                    OnPropertyChanged("IsPollingForAuth");
                }
            }

            public string Message
            {
                get { return _message; }
                set
                {
                    if (_message == value) return;
                    _message = value;
                    OnPropertyChanged("Message");
                }
            }

            public string ResetPasswordMessage
            {
                get { return _passwordMessage; }
                set
                {
                    if (_passwordMessage == value) return;
                    _passwordMessage = value;
                    OnPropertyChanged("ResetPasswordMessage");
                }
            }

            public string ResendValidationMessage
            {
                get { return _validationMessage; }
                set
                {
                    if (_validationMessage == value) return;
                    _validationMessage = value;
                    OnPropertyChanged("ResendValidationMessage");
                }
            }

            public string ExternalLoginMessage
            {
                get { return _externalLoginMessage; }
                set
                {
                    if (_externalLoginMessage == value) return;
                    _externalLoginMessage = value;
                    OnPropertyChanged("ExternalLoginMessage");
                }
            }

            /// <summary>
            /// Clears every message, including the two action texts for resending validation and
            /// resetting the password. Each setter raises PropertyChanged only when the text was
            /// not already empty.
            /// </summary>
            public void ResetMessages()
            {
                ResendValidationMessage = "";
                ResetPasswordMessage = "";
                Message = "";
                ExternalLoginMessage = "";
            }

            private void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Opens the external login page in the default handler, then polls the backend on a
            /// pool thread for the auth token tied to guid. forcedExternalLogin selects the main
            /// Message instead of ExternalLoginMessage for errors, for the case where the external
            /// link is not shown.
            /// </summary>
            public void ExternalLogin(string externalLoginURL, string guid, string userServiceEndpoint, string environment, bool forcedExternalLogin)
            {
                // Open the external URL.

                try
                {
                    Process.Start(externalLoginURL);
                }
                catch
                {
                    // If the page cannot be opened, no poll is started.
                    if (forcedExternalLogin)
                        Message = "External link is broken.";
                    else
                        ExternalLoginMessage = "External link is broken.";
                    return;
                }

                // A new poll starts when none is running, or when exactly one runs for another
                // environment. Example: a poll for "A" is running (count 1) and the user switches
                // to "B", so a second poll starts (count 2) and PollingEnvironment becomes "B".
                // The poll for "A" then exits on its next failure. Switching again while both run
                // starts nothing.
                if (IsPollingForAuth == 0 || (IsPollingForAuth <= 1 && !environment.Equals(PollingEnvironment)))
                {
                    PollingEnvironment = environment;
                    // Cleared so the new poll is not stopped by an earlier closing of the window;
                    // OnClosing sets it again.
                    HasWindowBeenClosed = false;
                    // The increment bypasses the property setter, so PropertyChanged is raised by
                    // hand on the next line.
                    Interlocked.Increment(ref _isPollingForAuth);
                    OnPropertyChanged("IsPollingForAuth");
                    ThreadPool.QueueUserWorkItem((state) =>
                    {
                        // At most 10 attempts. Each failed call uses one attempt, and only the
                        // last failure shows a message.
                        int count = 10;
                        bool success = false;

                        var backendServiceClient = new BackendServiceClient(userServiceEndpoint);

                        while (!success && 0 < count)
                        {
                            count -= 1;
                            try
                            {
                                ResponseAuth response = backendServiceClient.AwaitAuthFromTemporarySessionToken(guid);
                                // Set before ValidateCredentials runs, so the loop ends after one
                                // token is received. ValidateCredentials handles its own errors,
                                // which therefore never cause another attempt.
                                success = true;
                                // Type 0 tells ValidateCredentials that the fourth element is an
                                // auth token, not a password.
                                ValidateCredentials(new object[] { null, 0, userServiceEndpoint, response.Auth, environment, forcedExternalLogin });
                            }
                            catch (Exception)
                            {
                                // Stop polling quietly once the window has closed or a poll for
                                // another environment has taken over.
                                if (HasWindowBeenClosed)
                                    break;
                                if (!environment.Equals(PollingEnvironment))
                                    break;
                                if (0 < count)
                                    continue;
                                ResetMessages();
                                if (forcedExternalLogin)
                                    Message = "Didn't register a Microsoft session, try again.";
                                else
                                    ExternalLoginMessage = "Didn't register a Microsoft session, try again.";
                            }
                        }
                        // Interlocked, as the increment runs on the calling thread.
                        Interlocked.Decrement(ref _isPollingForAuth);
                        OnPropertyChanged("IsPollingForAuth");
                    });
                }
            }

            /// <summary>
            /// Takes its arguments as one object array so it can be queued with
            /// ThreadPool.QueueUserWorkItem. The layout is: sender, login type (0 = auth token, 1 =
            /// password), user service endpoint, token or password, environment,
            /// forcedExternalLogin. On success it posts UserLoggedInEvent to the UI thread; on
            /// failure it sets the messages that the view shows.
            /// </summary>
            public void ValidateCredentials(object value)
            {
                object[] array = new object[] { null, false };
                if (value is object[])
                    array = (object[])value;
                int type = (int)array[1];
                string userServiceEndpoint = array[2].ToString();
                string key = array[3].ToString();
                string environment = array[4].ToString();
                bool forcedExternalLogin = (bool)array[5];

                try
                {
                    string auth = null;
                    // Type 0 = with key (External auth)
                    if (type == 0)
                    {
                        var backendServiceClient = new BackendServiceClient(userServiceEndpoint);
                        var user = backendServiceClient.GetUserFromAuth(key);
                        auth = user.Auth;
                    }
                    // Type 1 = with password
                    else if (type == 1)
                    {
                        // The password path goes through the static Login helper, which reads its
                        // endpoint from ServiceConnection, so the address is set just before the
                        // call.
                        ServiceConnection.UserServiceAddress = userServiceEndpoint;
                        auth = Login.GetUser(Email, key).Auth;
                    }
                    // The event is raised through the captured operation so that subscribers,
                    // which close the window, run on the UI thread.
                    _asyncOperation.Post(state =>
                    {
                        UserLoggedInEvent(this, new LoginInfo(auth, environment));
                    }, null);
                }
                catch (Login.LoginUserException)
                {
                    ResetMessages();
                    Message = "Unknown user.";
                }
                catch (Login.LoginValidationException)
                {
                    ResetMessages();
                    Message = "Validation required.";
                    // These action texts are empty after ResetMessages, so the view can offer the
                    // resend or reset action only in this case.
                    ResendValidationMessage = "Resend validation email.";
                }
                catch (Login.LoginPasswordException)
                {
                    ResetMessages();
                    Message = "The password is incorrect. Try again.";
                    ResetPasswordMessage = "Reset password";
                }
                catch (ServerException e)
                {
                    ResetMessages();
                    // Password logins and forced external logins report in the main Message.
                    // Ordinary external logins report next to the external link. A "Fail" result
                    // code carries a message meant for the user; any other code is shown as a busy
                    // server.
                    if ((type == 1) || forcedExternalLogin)
                    {
                        if (e.ResultCode == "Fail")
                            Message = e.Message;
                        else
                            Message = "Server is busy. Try again later.";
                    }
                    else
                    {
                        if (e.ResultCode == "Fail")
                            ExternalLoginMessage = e.Message;
                        else
                            ExternalLoginMessage = "Server is busy. Try again later.";
                    }
                }
                catch (Exception)
                {
                    ResetMessages();
                    if ((type == 1) || forcedExternalLogin)
                        Message = "Server is busy. Try again later.";
                    else
                        ExternalLoginMessage = "Server is busy. Try again later.";
                }
            }
        }

        #endregion ViewModel

        #region UserLogin
        /// <summary>
        /// Declares a parameterless EventHandler inside this class, which hides System.EventHandler
        /// here. That is why the timer handlers below spell out System.EventHandler; the generic
        /// EventHandler&lt;T&gt; is not affected.
        /// </summary>
        public delegate void EventHandler();

        /// <summary>
        /// Location of the assembly that called LoginUser, used as the credential-store key by
        /// SetAuth, GetAuth and Logout.
        /// </summary>
        private static string AssemblyPath;
        public static event EventHandler<LoginInfo> UserLoggedInEvent;
        public static event EventHandler<bool> UserLoggedOutEvent;
        /// <summary>
        /// Static, so the ViewModel's polling threads can read it. It starts true and is cleared
        /// whenever a poll starts.
        /// </summary>
        private static bool HasWindowBeenClosed = true;
        /// <summary>
        /// Redirect URL and temporary session token from the last external-login request. They are
        /// reused while the environment matches the running poll.
        /// </summary>
        private string ExternalLoginURL = "";
        private string GUID = "";
        /// <summary>
        /// Shared by the e-mail and external-link buttons to enable them again 3 seconds after they
        /// were disabled.
        /// </summary>
        private System.Windows.Forms.Timer Timer = new System.Windows.Forms.Timer();
        private Func<string, string> UserServiceEndpointFunction;
        private string DefaultUserServiceEndpoint = "";
        private string UserServiceEndpoint = "";
        /// <summary>
        /// Counts forwarded login events. Only the first one reaches the static UserLoggedInEvent,
        /// so several successful checks, such as two polls or repeated clicks, log in once.
        /// </summary>
        private int NumberOfLoggedInUserEvents;

        /// <summary>
        /// Lets running polls stop at their next failure after the dialog closes.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            HasWindowBeenClosed = true;
        }

        void ResetPassword(object sender, System.Windows.RoutedEventArgs e)
        {
            MessageBox.Show("An e-mail has been sent to " + Context.Email);
            Login.RequestResetPassword(Context.Email);
        }

        void ResendValidation(object sender, System.Windows.RoutedEventArgs e)
        {

            MessageBox.Show("A validation e-mail has been sent to " + Context.Email);
            Login.RequestResendValidation("", Context.Email);
        }

        /// <summary>
        /// Makes the dialog owned by parentWindowHandle, which may belong to a non-WPF window, and
        /// starts on the default endpoint until a user name names an environment.
        /// </summary>
        public UserLogin(string defaultUserServiceEndpoint, Func<string, string> userServiceEndpointFunction, IntPtr parentWindowHandle)
        {
            InitializeComponent();

            var interop = new System.Windows.Interop.WindowInteropHelper(this);
            interop.Owner = parentWindowHandle;

            DefaultUserServiceEndpoint = defaultUserServiceEndpoint;
            UserServiceEndpoint = defaultUserServiceEndpoint;
            UserServiceEndpointFunction = userServiceEndpointFunction;

            // In the designer no ViewModel is created, so Context stays null there.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Context = new ViewModel();

                Context.UserLoggedInEvent += (object sender, LoginInfo e) =>
                {
                    // Users log in multiple times, preventing that
                    if (NumberOfLoggedInUserEvents == 0 && UserLoggedInEvent != null)
                    {
                        ++NumberOfLoggedInUserEvents;
                        UserLoggedInEvent(this, e);
                    }
                };

            }
            //Focus should be on our username text box
            txtUsername.Focus();
        }

        /// <summary>
        /// Blocking entry point. It returns the login result, or null when no login happened before
        /// the dialog closed. The temporary handler closes the dialog when the sender is a window;
        /// on auto sign-in the sender is null. It then saves the token and captures the result for
        /// the return value. The handler is removed again after ShowDialog returns, so later logins
        /// do not write into this call's local variable.
        /// </summary>
        public static LoginInfo LoginUser(string defaultUserServiceEndpoint, Func<string, string> userServiceEndpointFunction, IntPtr parentWindowHandle)
        {
            // Without a parent handle, the dialog is owned by the current process's main window.
            IntPtr windowHandle = parentWindowHandle != IntPtr.Zero ?
                parentWindowHandle : Process.GetCurrentProcess().MainWindowHandle;

            // Recorded before TryAutoSignIn, so the stored credential is read and written under
            // the caller's assembly path.
            AssemblyPath = System.Reflection.Assembly.GetCallingAssembly().Location;

            LoginInfo loginInfo = null;

            EventHandler<LoginInfo> loginEvent = (sender, e) =>
            {
                (sender as System.Windows.Window)?.Close();
                if (String.IsNullOrEmpty(e.Environment))
                    e.Environment = null;
                SetAuth(e.Auth, e.Environment);
                loginInfo = e;
            };
            UserLoggedInEvent += loginEvent;

            if (!TryAutoSignIn(defaultUserServiceEndpoint, userServiceEndpointFunction))
            {
                UserLogin loginWindow = new UserLogin(defaultUserServiceEndpoint, userServiceEndpointFunction, windowHandle);
                loginWindow.ShowDialog();
            }
            UserLoggedInEvent -= loginEvent;

            return loginInfo;
        }

        /// <summary>
        /// The stored credential keeps the environment as its user name and the auth token as its
        /// password, as SetAuth writes them. If the environment maps to no endpoint, for example an
        /// empty one, the token is checked against the default endpoint with an empty environment.
        /// </summary>
        static bool TryAutoSignIn(string defaultUserServiceEndpoint, Func<string, string> userServiceEndpointFunction)
        {
            NetworkCredential auth = GetAuth();
            if (auth != null)
            {
                string environment = auth.UserName;
                string userServiceEndpoint = userServiceEndpointFunction(environment);
                if (string.IsNullOrEmpty(userServiceEndpoint))
                    return AutoSignIn(auth.Password, "", defaultUserServiceEndpoint);
                else
                    return AutoSignIn(auth.Password, environment, userServiceEndpoint);
            }
            return false;
        }

        /// <summary>
        /// The ViewModel lives in the window's DataContext, so XAML bindings and code share one
        /// instance.
        /// </summary>
        public ViewModel Context
        {
            get { return (ViewModel)this.DataContext; }
            set { this.DataContext = value; }
        }

        /// <summary>
        /// The password box's content is copied by hand before the check. The check then runs on a
        /// pool thread as a type 1 (password) login, so the UI stays responsive.
        /// </summary>
        void Login_click(object sender, System.Windows.RoutedEventArgs e)
        {
            Context.Password = txtPassword.Password;

            ThreadPool.QueueUserWorkItem(Context.ValidateCredentials, new object[] { sender, 1, UserServiceEndpoint, Context.Password, Context.Environment, false });
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Moves the window 70 pixels up after its first render.
            this.Top -= 70;
        }

        /// <summary>
        /// Second step after the e-mail is entered. It resolves the environment and endpoint, then
        /// asks the backend which login modes the address allows. External-only accounts skip the
        /// password panel: the external link is clicked in code and the e-mail button is disabled
        /// for 3 seconds. Accounts that allow the password mode see the password panel, plus the
        /// external panel when external login is also allowed.
        /// </summary>
        private void EmailSubmit(object sender, RoutedEventArgs e)
        {
            if (!CanProcessUsername(txtUsername.Text))
                return;

            var backendServiceClient = new BackendServiceClient(UserServiceEndpoint);

            try
            {
                var loginOptions = backendServiceClient.GetLoginOptions(Context.Email);

                ExternalLink.Content = loginOptions.Value.ExternalLoginButtonText;

                if (loginOptions.Value.Modes.Contains(LoginOptionsLoginModeEnum.External))
                {
                    if (!loginOptions.Value.Modes.Contains(LoginOptionsLoginModeEnum.Password))
                    {
                        // Runs the ExternalLogin handler at once. The external panel stays hidden
                        // here, so that handler treats the login as forced and reports errors in
                        // the main Message.
                        ExternalLink.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        emailButton.IsEnabled = false;
                        Timer.Interval = 3000;
                        // The Tick handler removes itself, so handlers do not pile up over submits.
                        System.EventHandler tick = null;
                        // That click also subscribes a handler to the same timer. Both handlers
                        // run on the first tick, so the link and the e-mail button are both
                        // enabled again after 3 seconds.
                        tick = (object sender2, EventArgs e2) => { Timer.Tick -= tick; timer_Tick(sender, e, emailButton); };
                        Timer.Tick += tick;
                        Timer.Start();
                        return;
                    }
                    externalsp.Visibility = Visibility.Visible;
                }

                // password login
                emailButton.Visibility = Visibility.Hidden;
                passwordsp.Visibility = Visibility.Visible;
                txtPassword.Focus();
                Context.Message = "";
            }
            catch (NetworkException ex)
            {
                Context.Message = ex.Message;
            }
            catch (ProtocolException ex)
            {
                Context.Message = ex.Message;
            }
            catch (Exception)
            {
                Context.Message = "Unknown user.";
            }
        }

        private bool CanProcessUsername(string username)
        {
            var args = username.Split(new char[] { '/' }, 2);
            if (args.Length > 1)
            {
                username = args[1];
                if (string.IsNullOrEmpty(UserServiceEndpointFunction(args[0])))
                {
                    Context.Message = "Unknown Environment";
                    return false;
                }
                UserServiceEndpoint = UserServiceEndpointFunction(args[0]);
                Context.Environment = args[0];
            }
            else
            {
                UserServiceEndpoint = DefaultUserServiceEndpoint;
                Context.Environment = "";
            }
            Context.Email = username;
            return true;
        }

        /// <summary>
        /// Any edit of the user name goes back to the e-mail step, hides both login panels and
        /// clears all messages.
        /// </summary>
        private void txtUsername_TextChanged(object sender, EventArgs e)
        {
            emailButton.Visibility = Visibility.Visible;
            passwordsp.Visibility = Visibility.Hidden;
            externalsp.Visibility = Visibility.Hidden;
            Context.ResetMessages();
        }

        /// <summary>
        /// Starts an external login. A new redirect and session token are requested unless a token
        /// exists and the environment matches the running poll. The link stays disabled for 3
        /// seconds whether or not the login starts. forcedExternalLogin is true when the link is
        /// not visible, which happens when EmailSubmit clicks it in code.
        /// </summary>
        private void ExternalLogin(object sender, RoutedEventArgs e)
        {
            ExternalLink.IsEnabled = false;
            Context.ResetMessages();

            try
            {
                // Use saved values if the user is using the same endpoint
                if (GUID == "" || !Context.Environment.Equals(Context.PollingEnvironment))
                {
                    //sign into Microsoft
                    var backendServiceClient = new BackendServiceClient(UserServiceEndpoint);
                    // The Poll response type returns a temporary session token that
                    // ViewModel.ExternalLogin waits on, together with the URL to open.
                    var auth = backendServiceClient.GetExternalLoginRedirect(Context.Email, "", ExternalLoginUtilLoginResponseTypeEnum.Poll);
                    GUID = auth.Value.TemporarySessionToken;
                    ExternalLoginURL = auth.Value.ExternalLoginRedirectUrl;
                }
                else // Assume the username it will run this under is correct. Just use the local GUID and external login url and replace the email
                    ExternalLoginURL = ExternalLoginURL.Substring(0, ExternalLoginURL.IndexOf("login_hint=") + 11) + Context.Email;
                

                if (string.IsNullOrEmpty(GUID) || string.IsNullOrEmpty(ExternalLoginURL))
                {
                    // Kick back an error
                    Context.ExternalLoginMessage = "Invalid response from the server.";
                }
                else
                    // This is always external
                    Context.ExternalLogin(ExternalLoginURL, GUID, UserServiceEndpoint, Context.Environment, !ExternalLink.IsVisible);
            }
            catch (NetworkException)
            {
                // Errors go next to the external link when it is shown, otherwise to the main
                // Message.
                if (ExternalLink.IsVisible)
                    Context.ExternalLoginMessage = "Are you connected to the Internet?";
                else
                    Context.Message = "Are you connected to the Internet?";

            }
            catch (ProtocolException)
            {
                if (ExternalLink.IsVisible)
                    Context.ExternalLoginMessage = "Couldn't connect to the server.";
                else
                    Context.Message = "Couldn't connect to the server.";
            }
            catch (Exception)
            {
                if (ExternalLink.IsVisible)
                    Context.ExternalLoginMessage = "Unknown user.";
                else
                    Context.Message = "Unknown user.";
            }
            Timer.Interval = 3000;
            System.EventHandler externalTick = null;
            externalTick = (object sender2, EventArgs e2) => { Timer.Tick -= externalTick; timer_Tick(sender, e, ExternalLink); };
            Timer.Tick += externalTick;
            Timer.Start();
        }

        /// <summary>
        /// Checks a stored token against the given endpoint and raises the static login event with
        /// a null sender, so no window is closed. Any failure returns false, and LoginUser then
        /// shows the dialog.
        /// </summary>
        static bool AutoSignIn(string storedAuth, string environment, string userServiceEndpoint)
        {
            try
            {
                var backendServiceClient = new BackendServiceClient(userServiceEndpoint);
                string auth = backendServiceClient.GetUserFromAuth(storedAuth).Auth;
                UserLoggedInEvent(null, new LoginInfo(auth, environment));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Enables the given button again and stops the shared timer. The tick handlers remove
        /// themselves before calling this, so handlers do not pile up over repeated clicks.
        /// </summary>
        void timer_Tick(object sender, EventArgs e, System.Windows.Controls.Button btn)
        {
            btn.IsEnabled = true;
            Timer.Stop();
        }

        #endregion UserLogin

        #region Static functions

        /// <summary>
        /// Deletes the stored credential so the next LoginUser call cannot sign in automatically,
        /// then raises UserLoggedOutEvent. Failures in either step are ignored.
        /// </summary>
        public static void Logout()
        {
            try
            {
                // An empty AssemblyPath means LoginUser has not run in this process. The caller's
                // own assembly path is then used as the key.
                if (String.IsNullOrEmpty(AssemblyPath))
                {
                    CredentialManager.RemoveCredentials(System.Reflection.Assembly.GetCallingAssembly().Location);
                }
                else
                {
                    CredentialManager.RemoveCredentials(AssemblyPath);
                }
                UserLoggedOutEvent?.Invoke(null, true);
            }
            catch
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Stores the token as the password and the environment as the user name of a generic
        /// credential. When LoginUser has not run in this process, the calling assembly's path is
        /// the key. Failures are ignored, so a token that is not saved only costs the next
        /// automatic sign-in.
        /// </summary>
        public static void SetAuth(string auth, string environment)
        {
            try
            {
                NetworkCredential theNetworkCredential = new NetworkCredential(environment, auth);
                if (String.IsNullOrEmpty(AssemblyPath))
                {
                    CredentialManager.SaveCredentials(System.Reflection.Assembly.GetCallingAssembly().Location, theNetworkCredential);
                }
                else
                {
                    CredentialManager.SaveCredentials(AssemblyPath, theNetworkCredential);
                }
            }
            catch
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Returns null both when nothing is stored and when reading fails, which makes
        /// TryAutoSignIn fall back to the dialog.
        /// </summary>
        static NetworkCredential GetAuth()
        {
            try
            {
                if (String.IsNullOrEmpty(AssemblyPath))
                {
                    return CredentialManager.GetCredentials(System.Reflection.Assembly.GetCallingAssembly().Location, CredentialManager.CredentialType.Generic);
                }
                return CredentialManager.GetCredentials(AssemblyPath, CredentialManager.CredentialType.Generic);
            }
            catch
            {
                return null;
            }
        }

        #endregion Static functions
    }
}
