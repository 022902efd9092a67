using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using NordeBex.ClientLib;
using NordeBex.ClientLib.UserService;
using RevitPlugin.Box;
using RevitPlugin.BuildingExplorer;
using RevitPlugin.ExternalEvents;
using RevitPlugin.Forms;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace RevitPlugin.BoxComment
{
    /// <summary>
    /// Static entry point for the comments pane. All state is static, so one pane and one set of
    /// web views exist per Revit session.
    /// </summary>
    public class BoxComments
    {
        private static ImageSource _CommentIcon = null;
        public static ImageSource CommentIcon
        {
            get
            {
                // Loads the embedded icon once on first access and reuses it after that.
                if (null == _CommentIcon)
                {
                    _CommentIcon = Common.GetEmbeddedImage(System.Reflection.Assembly.GetExecutingAssembly(), "Icons.chat_16x16.png");
                }
                return _CommentIcon;
            }
        }

        private static ImageSource _CommentLargeIcon = null;
        public static ImageSource CommentLargeIcon
        {
            get
            {
                // Loads the embedded large icon once on first access and reuses it after that.
                if (null == _CommentLargeIcon)
                {
                    _CommentLargeIcon = Common.GetEmbeddedImage(System.Reflection.Assembly.GetExecutingAssembly(), "Icons.chat_32x32.png");
                }
                return _CommentLargeIcon;
            }
        }
        /// <summary>
        /// This GUID identifies the pane to Revit. Registration and every GetDockablePane lookup
        /// depend on it staying fixed.
        /// </summary>
        public static readonly DockablePaneId DockId = new DockablePaneId(new Guid("{3e6487c2-4aad-4fb0-837c-fdd4c598ced3}"));
        public static BoxCommentShared BoxCommentShared;
        private static FormBoxComments _Form;
        private static string environment;
        private static BoxCommentExternals revitFunctions;
        private static UIApplication _Application;

        /// <summary>
        /// Created indirectly to RevitPluginMain and intitae all BoxComments
        /// </summary>
        /// <param name="application">Current application</param>
        public static void OpenBoxComments(UIApplication application)
        {
            // Runs before anything else so processes recorded by sessions that have ended are
            // killed before new web views are created.
            BoxCommentShared.TerminateAllWildWebViewProcesses();
            _Application = application;
            //Check if trhe form is instanced, otherwise it creatte a new instance
            if (!_Application.GetDockablePane(DockId).IsShown())
            {
                //If it is the first time load the environment, if not the environment will previusly be set
                var info = UserLogin.LoginUser(new EndPoints().UserServiceEndpoint, BuildingExplorerExport.EnvToUserServiceEndpoint(), Process.GetCurrentProcess().MainWindowHandle);
                // A null result means the login did not complete, so nothing is shown and no
                // handlers are attached.
                if (info == null)
                {
                    return;
                }
                environment = info.Environment;
                var endPoints = new EndPoints(environment);

                // Each handler is removed before it is attached, so a second open of a hidden pane
                // does not add it again.
                UserLogin.UserLoggedOutEvent -= OnUserLoggedOutEvent;
                UserLogin.UserLoggedOutEvent += OnUserLoggedOutEvent;
                revitFunctions = new BoxCommentExternals();
                // The Auth setter writes a static field, so this replaces the token for every
                // BoxCommentShared instance, including the one the form holds.
                BoxCommentShared = new BoxCommentShared(environment, revitFunctions) { Auth = info.Auth };
                application.ApplicationClosing -= Revit_OnApplicationClosing;
                application.ApplicationClosing += Revit_OnApplicationClosing;
                //If there is no project opened need to find one
                if (!BoxCommentShared.ProjectID.HasValue)
                {
                    ResponseLoginAuthentication user = new BackendServiceClient(endPoints.UserServiceEndpoint).GetUserFromAuth(info.Auth);
                    var boxService = new BoxService(info.Auth, 0, endPoints.BoxServiceEndpoint);
                    //If there is no provius saves, user need to choose a project to begin
                    var settings = boxService.GetBoxCommentInitialProjects(user.User.Guid);
                    // Null means no project was saved for this user. The chooser then decides, and
                    // its Closed handler shows the pane.
                    if (settings == null)
                    {
                        var projectChooser = new FormBoxCommentProjectChooser(BoxCommentShared, null);
                        projectChooser.Closed += ProjectChooser_OnClosed;
                        ModalWindowHelper.Instance.ShowDialogCentered(projectChooser);
                        return;
                    }
                    else
                    {
                        BoxCommentShared.Settings = settings;
                        ShowBoxComments();
                        return;
                    }
                }
                //That case occurres when you use a new revit and your comments or you have just logged into another environment and the project ID was not saved
                ShowBoxComments();
                return;
            }

            //Just update the form
            _Form?.Reload(application);
        }
        private static void OnUserLoggedOutEvent(object sender, bool e)
        {
            // The handler removes itself first, so a second logout event does not run shutdown
            // twice.
            UserLogin.UserLoggedOutEvent -= OnUserLoggedOutEvent;
            OnShutDown();
        }

        private static void ShowBoxComments()
        {
            // _Form is null when the pane was registered before this class set it; the pane is
            // still shown.
            _Form?.OnShow(_Application);
            ShowDockableWindow();
        }

        private static void ProjectChooser_OnClosed(object sender, EventArgs e)
        {
            (sender as Window).Closed -= ProjectChooser_OnClosed;
            // Assumes the chooser always closes with BoxCommentClosedArgs. Any other EventArgs
            // makes this cast null.
            if ((e as BoxCommentClosedArgs).ProjectChanged)
            {
                ShowBoxComments();
            }
            else
            {
                return;
            }
        }

        private static void Revit_OnApplicationClosing(object sender, EventArgs e)
        {
            OnShutDown();
        }

        public static void OnShutDown()
        {
            // The order matters: the form shuts down first, then the web views and their processes
            // close, then the pane is hidden and disposed.
            _Form?.OnShutdown();
            BoxCommentShared?.CloseWebViews();
            CloseDockableWindow();
        }

        /// <summary>
        /// Called at startup. Registration is skipped if the pane id already exists, so _Form is
        /// assigned only on the first registration.
        /// </summary>
        public static void OnApplicationInitialized()
        {
            //Check if pane is created otherwise create it
            if (!DockablePane.PaneExists(DockId))
            {
                // environment and revitFunctions are still null at this point. OpenBoxComments
                // later builds a second instance with real values, and because its fields are
                // static, the form's instance sees those values as well.
                BoxCommentShared = new BoxCommentShared(environment, revitFunctions);
                //It needs to always have a hosted UI
                var boxCommentForm = new FormBoxComments(BoxCommentShared);
                _Form = boxCommentForm;
                Application.RegisterDockablePane(DockId, "Calbedex", boxCommentForm);
                Application.DockableFrameVisibilityChanged += OnDockableFrameVisibilityChanged;
                return;
            }
        }

        /// <summary>
        /// Be carefull because it always hide the pannel and in addition during handle it unsubscribes thid event
        /// </summary>
        public static void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            try
            {
                // Exceptions are swallowed, so if Hide throws, the handler stays subscribed and
                // runs again on the next view activation.
                Application.GetDockablePane(DockId).Hide();
                Application.ViewActivated -= OnViewActivated;
            }
            catch { }
            return;
        }

        public static void OnDockableFrameVisibilityChanged(object sender, DockableFrameVisibilityChangedEventArgs e)
        {
            // _Application is set only in OpenBoxComments. Visibility changes before the first
            // open are ignored.
            if(e.PaneId == DockId && _Application != null)
            {
                DockablePane dockablePane = _Application.GetDockablePane(DockId);
                _Form?.SetDisplay(dockablePane.IsShown());
            }
        }

        private static void ShowDockableWindow()
        {
            var dockablePane = _Application.GetDockablePane(DockId);
            dockablePane.Show();
        }
        internal static void HideDockableWindow()
        {
            var dockablePane = _Application.GetDockablePane(DockId);
            dockablePane.Hide();
        }

        private static void CloseDockableWindow()
        {
            try
            {
                // GetDockablePane throws ArgumentException when the pane is not registered. Only
                // that exception type is ignored here.
                DockablePane dockablePane = _Application?.GetDockablePane(DockId); dockablePane?.Hide(); dockablePane?.Dispose();
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException e)
            { }
        }
        public static UIControlledApplication Application = null;
    }
}
