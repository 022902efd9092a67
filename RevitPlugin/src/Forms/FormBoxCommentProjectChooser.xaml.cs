/*
 * Hosts the shared Box comment web view so its page can pick a project, and reports through the
 * Closed event whether the pick differs from the project the window was opened with. The
 * constructor places the view from BoxCommentShared.BoxCommentWebGeneric in the grid, listens for
 * page commands and calls Refresh, which navigates once the view is Ready or closes on Undefined
 * or Error. Navigation and the reloadPage reply to Init carry no data. A ProjectSelected command
 * stores the new project ID and its settings on BoxCommentShared before closing, CloseWindow
 * closes with no change, and DataWindow_OnClosing releases the view and raises Closed with
 * ProjectChanged.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Newtonsoft.Json.Linq;
using RevitPlugin.Box;
using RevitPlugin.BoxComment;

namespace RevitPlugin.Forms
{
    /// <summary>
    ///     Interaction logic for FormBoxCommentProjectChooser.xaml
    /// </summary>
    public partial class FormBoxCommentProjectChooser : Window
    {
        private readonly BoxCommentShared _BoxCommentShared;
        private readonly string _Method;
        /// <summary>
        /// Becomes ProjectChanged in the BoxCommentClosedArgs; it stays false unless a different
        /// project is selected.
        /// </summary>
        private bool _ProjectChanged;
        /// <summary>
        /// The project in use when the window opened, possibly null; compared with the selection in
        /// Handle_ProjectSelected.
        /// </summary>
        private int? _ProjectID;
        private BoxCommentWebView _WebView;

        public FormBoxCommentProjectChooser(BoxCommentShared boxCommentShared, int? projectID)
        {
            _ProjectID = projectID;
            _BoxCommentShared = boxCommentShared;
            _Method = BoxCommentShared.WebProject_Method;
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
            // then listens; Initializing only listens until the view reports Ready; any other
            // state does nothing.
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
                    // The component is opened with an empty message; no project is sent to it.
                    JObject message = new JObject();
                    _WebView.NavigateToComponent(_Method, message);
                    return;
            }
        }

        private void WebView_OnCommandReceived(object sender, CommandHandle e)
        {
            dynamic arguments = e.Arguments;
            switch (e.Command)
            {
                case "Init":
                    Handle_Init();
                    break;
                case "CloseWindow":
                    Handle_CloseWindow();
                    break;
                // Only this command carries data: the ID of the project the page selected.
                case "ProjectSelected":
                    int projectID = (int) arguments["projectID"].Value;
                    Handle_ProjectSelected(projectID);
                    break;
                default:
                    // An unknown command is reported but leaves the window open.
                    var errorMessage = $"Unknown command: {e.Command} in method: {_Method}";
                    _BoxCommentShared.HandleError(errorMessage, true);
                    break;
            }
        }

        private void Handle_Init()
        {
            Send_ReloadPage();
        }

        private void Handle_CloseWindow()
        {
            // Closing from the page reports no change to the caller.
            _ProjectChanged = false;
            Close();
        }

        private void Handle_ProjectSelected(int projectID)
        {
            // The static ProjectID and the shared settings are updated even when the same project
            // is chosen again; only _ProjectChanged tells the caller whether it differs.
            BoxCommentShared.ProjectID = projectID;
            BoxCommentProjectSetting settings = _BoxCommentShared.GetBoxService().GetBoxCommentProject(projectID);
            _BoxCommentShared.Settings = settings;
            // An int compared with an int?: opened with null and selecting 7 gives true; opened
            // with 7 and selecting 7 gives false.
            _ProjectChanged = projectID != _ProjectID;
            Close();
        }

        private void Send_ReloadPage()
        {
            var command = "reloadPage";
            // The reloadPage command is sent with no payload.
            _WebView.SendCustomCommand(_Method, command, null);
        }

        /// <summary>
        /// Detaches this window from the shared web view, removes the view from the grid and
        /// disposes it, then raises Closed carrying whether the project changed.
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
                ProjectChanged = _ProjectChanged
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
