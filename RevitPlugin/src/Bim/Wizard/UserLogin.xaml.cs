/*
 * Runs the sign-in step of the wizard. The control fills email and password from stored settings;
 * Commit copies the entered values into the ViewModel and queues ValidateCredentials on the thread
 * pool. On success the token is encrypted into settings and CommitComplete is raised on the thread
 * that created the ViewModel. On failure, Message and the reset or resend prompts are set for the
 * bound labels. LoginEnabled doubles as the page's NextEnabled, so it is false while a sign-in is
 * in flight.
 */
using NordeBex;
using RevitPlugin.BuildingExplorer;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Threading;

namespace RevitPlugin.Bim.Wizard
{
    // Login using username and credentials.
    /// <summary>
    /// Interaction logic for UserLogin.xaml
    /// </summary>
    public partial class UserLogin : System.Windows.Controls.UserControl, IPage
    {
        /// <summary>
        /// Bound state for the login page. Options must be set before a sign-in succeeds, because
        /// the result is written to it.
        /// </summary>
        public class ViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            public PublishingOptions Options;

            private bool _loginEnabled;
            /// <summary>
            /// Skips unchanged values, so ReadyChanged fires only on real transitions. The event is
            /// posted through _asyncOperation because ValidateCredentials sets this property from a
            /// pool thread.
            /// </summary>
            public bool LoginEnabled
            {
                get
                {
                    return _loginEnabled;
                }
                set
                {
                    if (_loginEnabled == value)
                    {
                        return;
                    }
                    _loginEnabled = value;
                    OnPropertyChanged("LoginEnabled");

                   _asyncOperation.Post(delegate
                   {
                       if (ReadyChanged != null) ReadyChanged();
                   }, null);
                }
            }

            private string _email;
            /// <summary>
            /// Like the other setters here, returns early on an equal value, so no change event is
            /// raised.
            /// </summary>
            public string Email
            {
                get { return _email; }
                set
                {
                    if (_email == value)
                    {
                        return;
                    }
                    _email = value;
                    OnPropertyChanged("Email");
                }
            }
            private string _password;
            public string Password
            {
                get { return _password; }
                set
                {
                    if (_password == value)
                    {
                        return;
                    }
                    _password = value;
                    OnPropertyChanged("Password");
                }
            }
            private string _message;
            public string Message
            {
                get
                {
                    return _message;
                }
                set
                {
                    if(_message == value)
                    {
                        return;
                    }
                    _message = value;
                    OnPropertyChanged("Message");
                }
            }

            private string _passwordMessage;
            public string ResetPasswordMessage
            {
                get
                {
                    return _passwordMessage;
                }
                set
                {
                    if (_passwordMessage == value)
                    {
                        return;
                    }
                    _passwordMessage = value;
                    OnPropertyChanged("ResetPasswordMessage");
                }
            }

            private string _validationMessage;
            public string ResendValidationMessage
            {
                get
                {
                    return _validationMessage;
                }
                set
                {
                    if (_validationMessage == value)
                    {
                        return;
                    }
                    _validationMessage = value;
                    OnPropertyChanged("ResendValidationMessage");
                }
            }

            /// <summary>
            /// Clears both follow-up prompts but not Message; each outcome below sets Message
            /// itself.
            /// </summary>
            public void ResetMessages()
            {
                ResendValidationMessage = "";
                ResetPasswordMessage = "";
            }

            private void OnPropertyChanged(string propertyName)
            {
                if(PropertyChanged != null)
                {
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public event VoidEventHandler CommitComplete;
            public event VoidEventHandler ReadyChanged;

            /// <summary>
            /// Created along with the ViewModel in the control's constructor, so Post runs
            /// delegates on that thread's synchronization context.
            /// </summary>
            private System.ComponentModel.AsyncOperation _asyncOperation = System.ComponentModel.AsyncOperationManager.CreateOperation(null);

            /// <summary>
            /// Runs on a pool thread; the context argument is not read.
            /// </summary>
            public void ValidateCredentials(Object context)
            {
                // Kept so the catch-all handler can put it back.
                var storedAuth = SettingsBIM.Instance.Auth;
                try
                {
                    string decrypt = null;
                    if (SettingsBIM.Instance.Auth != null && SettingsBIM.Instance.Auth != "")
                    {
                        decrypt = new EncryptionUtilities().DecryptString(SettingsBIM.Instance.Auth);
                    }
                    // Cleared before signing in, so a rejected attempt leaves no stored token; a
                    // network failure puts it back below, so a retry signs in with it again. A new
                    // one is saved only on success.
                    SettingsBIM.Instance.Auth = null;

                    NordeBex.ClientLib.ServiceConnection.UserServiceAddress = BuildingExplorerExport.UserServiceEndpoint;
                    NordeBex.ClientLib.Login.User user = null;

                    // When the password field still holds the decrypted stored token and the email
                    // matches the saved user name, that token signs in. Editing either field makes
                    // it a normal email and password sign-in.
                    if (decrypt != null && Password == decrypt && Email == SettingsBIM.Instance.UserName)
                    {
                        user = NordeBex.ClientLib.Login.GetUser(decrypt);
                    }
                    else
                    {
                        user = NordeBex.ClientLib.Login.GetUser(Email, Password);
                    }

                    // Reached only when GetUser returned without throwing.
                    ResetMessages();
                    Message = "";
                    // Options and settings are updated on the posted thread. CommitComplete is
                    // invoked without a null check, relying on the handler the control attaches in
                    // its constructor.
                    _asyncOperation.Post(delegate
                    {
                        Options.Auth = user.Auth;
                        SettingsBIM.Instance.UserName = Email;
                        SettingsBIM.Instance.Auth = new EncryptionUtilities().EncryptToString(user.Auth);
                        CommitComplete();
                        LoginEnabled = true;
                    }, null);
                }
                catch (NordeBex.ClientLib.Login.LoginUserException)
                {
                    ResetMessages();
                    Message = "Unknown user.";
                }
                catch (NordeBex.ClientLib.Login.LoginValidationException)
                {
                    ResetMessages();
                    Message = "Validation required.";
                    ResendValidationMessage = "Resend validation email.";
                }
                catch (NordeBex.ClientLib.Login.LoginPasswordException)
                {
                    ResetMessages();
                    Message = "The password is incorrect. Try again.";
                    ResetPasswordMessage = "Reset password";
                }
                catch (CalbedexShared.RPC.BaseClient.ServerException se)
                {
                    ResetMessages();
                    if (se.ResultCode == "Fail")
                    {
                        Message = se.Message;
                    }
                    else
                    {
                        Message = "Server is busy. Try again later.";
                    }
                }
                catch (System.Exception ex)
                {
                    // Any other error restores the stored token and is reported to the CAD
                    // service. A failure while reporting is swallowed.
                    ResetMessages();
                    Message = "Server is busy. Try again later.";
                    SettingsBIM.Instance.Auth = storedAuth;

                    //Let's log this too.. it's nice to know
                    try
                    {
                        BuildingExplorer.RevitClient logger = new BuildingExplorer.RevitClient(Email, BuildingExplorerExport.CADServiceEndpoint);
                        logger.LogError(ex.ToString());
                    }
                    catch(Exception) { }

                }
                // Runs on every path, including success, where the posted delegate also sets it.
                // Whichever assignment comes second finds the value equal and raises nothing.
                LoginEnabled = true;
            }
        }

        public PublishingOptions Options
        {
            set
            {
                Context.Options = value;
            }
        }

        public string Title
        {
            get
            {
                return "User Login";
            }
        }

        /// <summary>
        /// Next is usable except while a sign-in is in flight.
        /// </summary>
        public bool NextEnabled
        {
            get
            {
                return Context.LoginEnabled;
            }
        }

        public event VoidEventHandler CommitComplete;

        public void Activate()
        {

        }

        public bool SkipPage
        {
            get
            {
                return false;    // Yes, we need this page
            }
        }                    

        /// <summary>
        /// Blocking call on the UI thread. Any failure is shown as busy, with no detail.
        /// </summary>
        private void ResetPassword(object sender, RoutedEventArgs e)
        {
            try
            {
                NordeBex.ClientLib.Login.RequestResetPassword(Context.Email);
                MessageBox.Show("An e-mail has been sent to " + Context.Email);
            }
            catch (Exception)
            {
                MessageBox.Show("Server is busy. Try again later.");
            }
        }

        private void ResendValidation(object sender, RoutedEventArgs e)
        {
            try
            {
                NordeBex.ClientLib.Login.RequestResendValidation("", Context.Email);
                MessageBox.Show("A validation e-mail has been sent to " + Context.Email);
            }
            catch (Exception)
            {
                MessageBox.Show("Server is busy. Try again later.");
            }
        }

        public UserLogin()
        {
            InitializeComponent();
            // In design mode, no settings are read and no ViewModel is created.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                ViewModel model = new ViewModel();

                model.Email = SettingsBIM.Instance.UserName;
                if (SettingsBIM.Instance.Auth != null && SettingsBIM.Instance.Auth != "")
                {
                    // Fills the password field with the decrypted stored token, which
                    // ValidateCredentials recognises.
                    model.Password = new EncryptionUtilities().DecryptString(SettingsBIM.Instance.Auth);
                }

                Context = model;
                Context.ReadyChanged += ContextReadyChanged;
                Context.CommitComplete += ContextCommitComplete;

                // Written straight to the controls because a PasswordBox's password is not bound.
                // Commit reads them back the same way.
                txtUsername.Text = Context.Email;
                txtPassword.Password = Context.Password;
                // Set after the handlers are attached, so this first true raises ReadyChanged
                // through the posted delegate.
                Context.LoginEnabled = true;
            }

            this.Loaded += Login_Loaded;
        }

        /// <summary>
        /// Focuses the username when it is blank, otherwise the password.
        /// </summary>
        void Login_Loaded(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtUsername.Text))
            {
                txtUsername.Focus();
                return;
            }

            txtPassword.Focus();
        }

        public ViewModel Context
        {
            get
            {
                return (ViewModel)DataContext;
            }
            set
            {
                DataContext = value;
            }
        }

        /// <summary>
        /// Returns at once; the result arrives later as CommitComplete or as an updated Message.
        /// </summary>
        public void Commit()
        {
            // We have a username and password now
            Context.Email = txtUsername.Text;
            Context.Password = txtPassword.Password;

            // Disables Next until ValidateCredentials finishes.
            Context.LoginEnabled = false;

            System.Threading.ThreadPool.QueueUserWorkItem(Context.ValidateCredentials);
        }

        void ContextCommitComplete()
        {
            if (CommitComplete != null)
                CommitComplete();
        }

        public event System.EventHandler ReadyChanged;
        /// <summary>
        /// Passes null sender and args, since the ViewModel's event carries none.
        /// </summary>
        void ContextReadyChanged()
        {
            if (ReadyChanged != null)
                ReadyChanged(null, null);
        }
    }
}
