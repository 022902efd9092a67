/*
 * Hosts a WPF WebView that loads a given URL and exchanges commands with the page's script. The
 * view becomes Ready only after two signals: the first navigation succeeds, and the page sends a
 * "NavigationInit" notification. Ready sets Mre, which unblocks NavigateToComponent and
 * SendCustomCommand. Outgoing commands run through eval as "window.<method>.<command>(<json>)".
 * Incoming ScriptNotify JSON is dispatched on its "command" field, either to a built-in handler or
 * out through CommandReceived. Failures switch the state to Error, which also sets Mre, and report
 * through the shared BoxCommentShared instance.
 */
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using Microsoft.Toolkit.Wpf.UI.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;

namespace RevitPlugin.BoxComment
{
    public class BoxCommentWebView
    {
        private readonly string _Url;

        private bool _DomContentLoaded;

        private bool _InitCompleted;

        private bool _NavigationSetupCompleted;

        private readonly BoxCommentShared _BoxCommentShared;

        private WebView _WebView;

        internal WebView View
        {
            get { return _WebView; }
        }

        internal WebViewState State;

        /// <summary>
        /// Starts signalled, but the constructor resets it. It is set again on Ready or on Error,
        /// so waiting callers block only until initialization settles one way or the other.
        /// </summary>
        internal ManualResetEvent Mre = new ManualResetEvent(true);

        internal event EventHandler<WebViewState> StateChangeEvent;

        internal event EventHandler<CommandHandle> CommandReceived;

        /// <summary>
        /// Stays null until WebView_OnLoaded reads the hosting process.
        /// </summary>
        internal uint? ProcessID;

        internal bool Displaying;

        public BoxCommentWebView(string url, WebViewControlProcess process, BoxCommentShared boxCommentShared)
        {
            _BoxCommentShared = boxCommentShared;

            // Reset first so that any command sent before initialization resolves waits on the
            // event.
            Mre.Reset();

            _Url = url;

            InitializeComponent();

            CreateWebView(process);

            InitializeWebView();

            HookUpOnWebView();
        }

        private void InitializeComponent()
        {
            _InitCompleted = false;

            _NavigationSetupCompleted = false;

            State = WebViewState.Initializing;

            StateChangeEvent?.Invoke(this, State);
        }

        private void CreateWebView(WebViewControlProcess process)
        {
            _WebView = new WebView(process);
        }

        private void InitializeWebView()
        {
            _WebView.BeginInit();

            _WebView.IsIndexedDBEnabled = false;

            _WebView.IsJavaScriptEnabled = true;

            _WebView.IsScriptNotifyAllowed = true;

            // These scripts mark the page as plugin-hosted; WebView_OnDOMContentLoaded later
            // checks window.plugin to confirm the mark survived.
            _WebView.AddInitializeScript("eval(window['plugin'] = true)");

            _WebView.AddInitializeScript("window['pluginVersion'] = \"4.5.1\"");

            _WebView.EndInit();
        }

        private void HookUpOnWebView()
        {
            _WebView.Loaded += WebView_OnLoaded;

            _WebView.ScriptNotify += WebView_OnScriptNotify;

            _WebView.DOMContentLoaded += WebView_OnDOMContentLoaded;

            _WebView.NavigationStarting += WebView_OnNavigationStarting;
        }

        /// <summary>
        /// Once the view is Ready, a DOM load whose page evaluates window.plugin as falsy (script
        /// result "false") moves the view to Error.
        /// </summary>
        private async void WebView_OnDOMContentLoaded(object sender, WebViewControlDOMContentLoadedEventArgs args)
        {
            _DomContentLoaded = true;

            if (State == WebViewState.Ready)
            {
                var result = await _WebView.InvokeScriptAsync("eval", "window.plugin ? 'true' : 'false';");

                if (result == "false")
                {
                    this.SetError();
                }
            }
        }

        /// <summary>
        /// Runs once because it unsubscribes itself. It hooks NavigationCompleted only at this
        /// point, so that handler sees the first navigation started here, and it registers the
        /// process ID with the shared instance before navigating.
        /// </summary>
        private void WebView_OnLoaded(object sender, RoutedEventArgs e)
        {
            _WebView.Loaded -= WebView_OnLoaded;

            _WebView.NavigationCompleted += WebView_OnNavigationCompleted;

            ProcessID = _WebView.Process.ProcessId;

            _BoxCommentShared.AddProcessID(ProcessID.Value);

            _WebView.BringIntoView();

            var uri = new Uri(_Url);

            _WebView.Navigate(uri);
        }

        /// <summary>
        /// After any page has already loaded its DOM, each new navigation writes the plugin flags
        /// again by script.
        /// </summary>
        private async void WebView_OnNavigationStarting(object sender, WebViewControlNavigationStartingEventArgs args)
        {
            if (_DomContentLoaded)
            {
                await _WebView.InvokeScriptAsync("eval", "window.plugin = true;");

                await _WebView.InvokeScriptAsync("eval", "window.pluginVersion = \"4.5.1\";");
            }
        }


        /// <summary>
        /// Unsubscribes itself, so only the initial navigation decides between readiness and error.
        /// </summary>
        private void WebView_OnNavigationCompleted(object sender, WebViewControlNavigationCompletedEventArgs e)
        {
            _WebView.NavigationCompleted -= WebView_OnNavigationCompleted;

            if (e.IsSuccess)
            {
                _InitCompleted = true;

                SendReadyIfNeeded();
            }
            else
            {
                _InitCompleted = false;

                SetError();

                var error = "Initial navigation failed with error: " + e.WebErrorStatus.ToString();

                _BoxCommentShared.HandleError(error, Displaying, "");
            }
        }

        /// <summary>
        /// Needs both flags, and arrival order does not matter. For example, if NavigationInit
        /// comes first, _NavigationSetupCompleted is true while _InitCompleted is false, so nothing
        /// happens; the later successful navigation then flips the state to Ready.
        /// </summary>
        private void SendReadyIfNeeded()
        {
            if (_InitCompleted && _NavigationSetupCompleted)
            {
                State = WebViewState.Ready;

                Mre.Set();

                StateChangeEvent?.Invoke(this, State);
            }
        }

        /// <summary>
        /// Setting Mre here releases any caller blocked in WaitOne, so a failed view never leaves
        /// callers waiting for the full timeout.
        /// </summary>
        public void SetError()
        {
            _BoxCommentShared.HandleError("The webview state has changed to error", false, "", null, false);

            State = WebViewState.Error;

            Mre.Set();

            StateChangeEvent?.Invoke(this, State);
        }

        //Navigate To Component

        public void NavigateToComponent(string component, JObject args)
        {
            NavigateToComponent(component, args, true);
        }

        /// <summary>
        /// Waits up to WebViewTimeout, then sends {"Component": component, "args": args} as the
        /// page's navigate command. On timeout, showUserError decides whether the error is shown to
        /// the user.
        /// </summary>
        private void NavigateToComponent(string component, JObject args, bool showUserError)
        {
            var jObject = new JObject
            {
                { "Component", component },
                { "args", args },
            };

            if (Mre.WaitOne(BoxCommentShared.WebViewTimeout))
            {
                SendCommand(BoxCommentShared.WebNavigate_Method, "navigate", jObject, showUserError);
            }
            else
            {
                SetError();

                var error = "Timeout: Couldnt navigate with args: " + JsonConvert.SerializeObject(jObject);

                _BoxCommentShared.HandleError(error, Displaying && showUserError, "");
            }
        }

        //Send Custom Command From External Classes

        public void SendCustomCommand(string method, string command, JObject arguments = null)
        {
            // Same timeout rule as NavigateToComponent; on timeout the view is set to Error and
            // the arguments are serialized only for the error text.
            if (Mre.WaitOne(BoxCommentShared.WebViewTimeout))
            {
                SendCommand(method, command, arguments);
            }
            else
            {
                SetError();

                var args = "";
                if (arguments != null)
                {
                    args = JsonConvert.SerializeObject(arguments);
                }

                var error = "Timeout: Couldnt send the command: " + command + " To the method: " + method + " with args: " + args;

                _BoxCommentShared.HandleError(error, Displaying, "");
            }
        }

        /// <summary>
        /// async void, so callers never await it and script failures are handled here. Example:
        /// method "a", command "b" and arguments {"x":1} evaluate "window.a.b({"x":1})"; null
        /// arguments evaluate "window.a.b()".
        /// </summary>
        private async void SendCommand(string method, string command, JObject arguments = null, bool showUserError = true)
        {
            var args = "";

            if (arguments != null)
            {
                args = JsonConvert.SerializeObject(arguments);
            }

            try
            {
                await _WebView.InvokeScriptAsync("eval", "window." + method + "." + command + "(" + args + ")");
            }
            catch (Exception e)
            {
                this.SetError();

                var error = "Invoke script failed, method: " + method + ", command: " + command + ", args: " + args;

                _BoxCommentShared.HandleError(error, showUserError && Displaying, "", e);
            }
        }

        /// <summary>
        /// Expects a JSON string with a "command" field. The six known commands return after their
        /// handler runs; any other command is forwarded with its "args" value.
        /// </summary>
        private void WebView_OnScriptNotify(object sender, WebViewControlScriptNotifyEventArgs args)
        {
            dynamic jsonObject = JsonConvert.DeserializeObject(args.Value);

            var command = jsonObject["command"];

            switch (command.Value as string)
            {
                case "NavigationInit": Handle_NavigationInit(); return;
                case "Authentication": Handle_Authentication(); return;
                case "InitFailed": Handle_InitFailed(); return;
                case "LoginNavigate": Handle_LoginNavigate(); return;
                case "AuthorizationFailed": Handle_AuthorizationFailed(); return;
                case "InitializationFailed": Handle_InitializationFailed(); return;
            }

            var arguments = jsonObject["args"];
            Handle_CustomCommand(command.Value, arguments);
        }

        private void Handle_NavigationInit()
        {
            _NavigationSetupCompleted = true;

            SendReadyIfNeeded();
        }

        private void Handle_InitFailed()
        {
            SetError();
        }

        /// <summary>
        /// Answers the page's authentication request by calling login with the shared Auth value.
        /// </summary>
        private void Handle_Authentication()
        {
            var args = new JObject
            {
                { "Auth", _BoxCommentShared.Auth},
            };

            SendCommand(BoxCommentShared.WebAuth_Method, "login", args);
        }

        private void Handle_LoginNavigate()
        {
            SetError();
        }

        /// <summary>
        /// Besides the error state, this clears the static ProjectID shared across instances.
        /// </summary>
        private void Handle_InitializationFailed()
        {
            SetError();

            BoxCommentShared.ProjectID = null;
        }

        private void Handle_AuthorizationFailed()
        {
            SetError();

            BoxCommentShared.ProjectID = null;
        }

        private void Handle_CustomCommand(string command, object args)
        {
            var commandHandle = new CommandHandle()
            {
                Command = command,
                Arguments = args
            };

            CommandReceived?.Invoke(this, commandHandle);
        }

        //Closing

        public void Dispose()
        {
            if (State == WebViewState.Ready)
            {
                NavigateToComponent(BoxCommentShared.WebLoader_Method, new JObject(), false);
            }
        }

        /// <summary>
        /// Returns early when no view exists; otherwise it detaches every handler this class
        /// attaches before closing the control.
        /// </summary>
        public void Close()
        {
            if (_WebView == null)
            {
                return;
            }

            _WebView.ScriptNotify -= WebView_OnScriptNotify;
            _WebView.Loaded -= WebView_OnLoaded;
            _WebView.NavigationCompleted -= WebView_OnNavigationCompleted;
            _WebView.NavigationStarting -= WebView_OnNavigationStarting;
            _WebView.DOMContentLoaded -= WebView_OnDOMContentLoaded;

            _WebView.Close();
        }

        /// <summary>
        /// Initializing is set in the constructor, Ready by SendReadyIfNeeded, and Error by
        /// SetError.
        /// </summary>
        internal enum WebViewState
        {
            Undefined,
            Initializing,
            Ready,
            Error,
        }
    }

    /// <summary>
    /// Carries a page command's name and its untyped JSON arguments to CommandReceived subscribers.
    /// </summary>
    public class CommandHandle
    {
        public string Command;

        public dynamic Arguments;

        public CommandHandle()
        {
        }
    }
}
