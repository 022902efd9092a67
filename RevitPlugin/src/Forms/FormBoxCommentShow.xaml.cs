/*
 * Shows one comment in the web view shared through BoxCommentShared, and places that view in this
 * window's grid while the window is open. Once the view reports Ready, the window navigates it to
 * the show component with the project and comment IDs. Until then the window listens for state
 * changes, and an error state is reported through HandleError and closes the window. Commands from
 * the page reload it on "Init" and record on "RefreshOnClose" that a refresh is wanted. Closing
 * detaches both handlers, takes the view out of the grid, disposes it and raises Closed with that
 * refresh flag.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Microsoft.Toolkit.Wpf.UI.Controls;
using Newtonsoft.Json.Linq;
using RevitPlugin.BoxComment;
using WebViewState = RevitPlugin.BoxComment.BoxCommentWebView.WebViewState;

namespace RevitPlugin.Forms
{
    public partial class FormBoxCommentShow
    {
        private int _CommentID;
        /// <summary>
        /// Set by the page's RefreshOnClose command and passed on to Closed subscribers as
        /// ReloadRequired.
        /// </summary>
        private bool _ReloadOnClose;

        private readonly BoxCommentShared _BoxCommentShared;
        private BoxCommentWebView _WebView;
        /// <summary>
        /// Component name used for navigation, for custom commands and in error messages.
        /// </summary>
        private readonly string _Method;

        public FormBoxCommentShow(int commentID, BoxCommentShared boxCommentShared)
        {
            this._CommentID = commentID;
            this._BoxCommentShared = boxCommentShared;

            this._Method = BoxCommentShared.WebShow_Method;
            this._WebView = this._BoxCommentShared.BoxCommentWebGeneric;

            this.InitializeComponent();

            this.Grid.Children.Add(this._WebView.View);
            this._WebView.Displaying = true;

            this._WebView.CommandReceived += this.WebView_OnCommandReceived;
            // Runs after the view is in the grid and CommandReceived is hooked, so the command
            // handler is in place before any navigation starts.
            this.Refresh();
        }

        private void Refresh()
        {
            switch (this._WebView.State)
            {
                case WebViewState.Undefined:
                case WebViewState.Error:
                    String errorMessage = "An error occured in refresh for " + this._Method;
                    this._BoxCommentShared.HandleError(errorMessage);
                    this.Close();
                    break;

                case WebViewState.Ready:
                    // Navigates at once, then subscribes so that a later state change, such as a
                    // drop to Error, still closes the window.
                    WebView_OnStateChangeEvent(this, WebViewState.Ready);
                    this._WebView.StateChangeEvent += this.WebView_OnStateChangeEvent;
                    break;

                case WebViewState.Initializing:
                    // Navigation waits until the view raises Ready.
                    this._WebView.StateChangeEvent += this.WebView_OnStateChangeEvent;
                    break;
            }
        }

        private void WebView_OnStateChangeEvent(Object sender, WebViewState state)
        {
            switch (state)
            {
                case WebViewState.Undefined:
                // Once the handler is subscribed, a move back to Initializing counts as an error
                // and closes the window.
                case WebViewState.Initializing:
                case WebViewState.Error:
                    String errorMessage =
                        "An error occured in ready for '" + this._Method + "', webViewState: " +
                        Enum.GetName(typeof(WebViewState), state);
                    this._BoxCommentShared.HandleError(errorMessage);
                    this.Close();
                    break;

                case WebViewState.Ready:
                    var javaScriptObject = new JObject
                    {
                        ["ProjectID"] = BoxCommentShared.ProjectID.Value,
                        ["CommentID"] = this._CommentID
                    };

                    this._WebView.NavigateToComponent(this._Method, javaScriptObject);
                    break;
            }
        }

        private void WebView_OnCommandReceived(Object sender, CommandHandle e)
        {
            switch (e.Command)
            {
                case "Init":

                    this.Handle_Init();
                    break;

                case "RefreshOnClose":

                    this.Handle_RefreshOnClose();
                    break;

                default:
                    // An unknown command is reported but leaves the window open.
                    String errorMessage = "Unknown command: " + e.Command + " in method: " + this._Method;
                    this._BoxCommentShared.HandleError(errorMessage);
                    break;
            }
        }

        private void Handle_Init()
        {
            this.Send_ReloadPage();
        }

        private void Handle_RefreshOnClose()
        {
            this._ReloadOnClose = true;
        }

        private void Send_ReloadPage()
        {
            var command = "reloadPage";
            this._WebView.SendCustomCommand(this._Method, command);
        }

        public void DataWindow_OnClosing(Object sender, CancelEventArgs e)
        {
            // Unsubscribing first stops the shared view from calling into this window after it has
            // closed.
            this._WebView.StateChangeEvent -= this.WebView_OnStateChangeEvent;
            this._WebView.CommandReceived -= this.WebView_OnCommandReceived;

            this.Grid.Children.Remove(this._WebView.View);
            this._WebView.Displaying = false;
            this._WebView.Dispose();

            var closedArgs = new BoxCommentClosedArgs() {ReloadRequired = this._ReloadOnClose};
            this.OnClosed(closedArgs);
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
