/*
 * Hosts the shared Box comment web view in a window, runs the page component named by
 * BoxCommentShared.WebAdd_Method, and passes the outcome back through the Closed event. The
 * constructor places the view from BoxCommentShared.BoxCommentWebGeneric in the grid, listens for
 * commands from the page and calls Refresh, which navigates once the view is Ready. The page then
 * sends Init, answered with a reloadPage command carrying the Base64url, and later CloseWindow,
 * whose refreshOnClose flag becomes ReloadRequired in the BoxCommentClosedArgs raised by
 * DataWindow_OnClosing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Newtonsoft.Json.Linq;
using RevitPlugin.BoxComment;

namespace RevitPlugin.Forms
{
    /// <summary>
    ///     Interaction logic for FormBoxCommentAdd.xaml
    /// </summary>
    public partial class FormBoxCommentAdd : Window
    {
        private readonly string _Base64url;
        private readonly BoxCommentShared _BoxCommentShared;
        private readonly string _Method;
        private bool _ReloadOnClose;
        private BoxCommentWebView _WebView;

        public FormBoxCommentAdd(string base64url, BoxCommentShared boxCommentShared)
        {
            _Base64url = base64url;
            _BoxCommentShared = boxCommentShared;
            // The component name, used for navigation, for the reloadPage command and in every
            // error message.
            _Method = BoxCommentShared.WebAdd_Method;
            _WebView = _BoxCommentShared.BoxCommentWebGeneric;
            InitializeComponent();
            Grid.Children.Add(_WebView.View);
            _WebView.Displaying = true;
            _WebView.CommandReceived += WebView_OnCommandReceived;
            Refresh();
        }

        private void Refresh()
        {
            // Undefined or Error reports the problem and closes at once; Ready navigates now and
            // then listens; Initializing only listens, so navigation waits for the view to report
            // Ready; any other state does nothing.
            switch (_WebView.State)
            {
                default:
                    return;
                case BoxCommentWebView.WebViewState.Undefined:
                case BoxCommentWebView.WebViewState.Error:
                    var errorMessage = $"An error occured in refresh for {_Method}";
                    _BoxCommentShared.HandleError(errorMessage, true);
                    Close();
                    break;
                case BoxCommentWebView.WebViewState.Ready:
                    // Navigation happens now, before subscribing; from then on a state event of
                    // Undefined, Initializing or Error closes the window with an error.
                    WebView_OnStateChangeEvent(this, BoxCommentWebView.WebViewState.Ready);
                    _WebView.StateChangeEvent += WebView_OnStateChangeEvent;
                    break;
                case BoxCommentWebView.WebViewState.Initializing:
                    _WebView.StateChangeEvent += WebView_OnStateChangeEvent;
                    break;
            }
        }

        private void WebView_OnStateChangeEvent(object sender, BoxCommentWebView.WebViewState state)
        {
            // Once subscribed, Ready navigates to the component, while Undefined, Initializing or
            // Error reports an error and closes the window.
            switch (state)
            {
                default:
                    return;
                case BoxCommentWebView.WebViewState.Undefined:
                case BoxCommentWebView.WebViewState.Initializing:
                case BoxCommentWebView.WebViewState.Error:
                    var errorMessage = $"An error occured in ready for '{_Method}', webViewState: {Enum.GetName(typeof(BoxCommentWebView.WebViewState), state)}";
                    _BoxCommentShared.HandleError(errorMessage, true);
                    Close();
                    return;
                case BoxCommentWebView.WebViewState.Ready:
                    // The page receives the current project from the static
                    // BoxCommentShared.ProjectID, whose Value is read here.
                    var message = new JObject
                    {
                        ["ProjectID"] = BoxCommentShared.ProjectID.Value
                    };
                    _WebView.NavigateToComponent(_Method, message);
                    return;
            }
        }

        private void WebView_OnCommandReceived(object sender, CommandHandle e)
        {
            // Arguments are bound at run time, so the names and types read from them are checked
            // only when the matching command arrives.
            dynamic arguments = e.Arguments;
            switch (e.Command)
            {
                case "Init":
                    Handle_Init();
                    break;
                case "CloseWindow":
                    bool refreshOnClose = (bool) arguments["refreshOnClose"].Value;
                    Handle_CloseWindow(refreshOnClose);
                    break;
                // An unknown command is reported but leaves the window open.
                default:
                    var errorMessage = $"Unknown command: {e.Command} in method: {_Method}";
                    _BoxCommentShared.HandleError(errorMessage, true);
                    break;
            }
        }

        private void Handle_Init()
        {
            Send_ReloadPage();
        }

        private void Handle_CloseWindow(bool refreshOnClose)
        {
            // Stored so DataWindow_OnClosing can pass it on as ReloadRequired.
            _ReloadOnClose = refreshOnClose;
            Close();
        }

        private void Send_ReloadPage()
        {
            var command = "reloadPage";
            var message = new JObject
            {
                ["Base64url"] = _Base64url
            };
            _WebView.SendCustomCommand(_Method, command, message);
        }

        /// <summary>
        /// Detaches this window from the shared web view, removes the view from the grid and
        /// disposes it, then raises Closed carrying the reload flag.
        /// </summary>
        public void DataWindow_OnClosing(object sender, CancelEventArgs e)
        {
            _WebView.StateChangeEvent -= WebView_OnStateChangeEvent;
            _WebView.CommandReceived -= WebView_OnCommandReceived;
            Grid.Children.Remove(_WebView.View);
            _WebView.Displaying = false;
            _WebView.Dispose();
            var closedEvent = new BoxCommentClosedArgs
            {
                ReloadRequired = _ReloadOnClose
            };
            OnClosed(closedEvent);
        }

        /// <summary>
        /// DataWindow_OnClosing raises Closed with the BoxCommentClosedArgs; the window's own raise
        /// with plain arguments that follows is dropped, so subscribers hear of the close once.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (e is BoxCommentClosedArgs) base.OnClosed(e);
        }
    }
}
