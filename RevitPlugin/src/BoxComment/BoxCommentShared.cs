/*
 * Holds the state shared by the comment feature and builds the service clients, the error reports
 * and the two embedded web views on top of it. Auth, RevitFunctions, the project fields and the
 * endpoints live in static fields, so every instance sees the values set by whichever instance
 * wrote them last. Each web view is created lazily and rebuilt when it is in error. The PIDs of
 * each web view's host process are tracked in a JSON file in the temp folder, so that hosts left
 * behind by a Revit session that has ended can be killed later.
 */
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitPlugin.Box;
using RevitPlugin.BuildingExplorer;
using RevitPlugin.ExternalEvents;
using System;
using System.Diagnostics;
using System.Windows;

namespace RevitPlugin.BoxComment
{
    public class BoxCommentShared
    {
        /// <summary>
        /// Static, so the instance property below reads and writes one value shared by all
        /// instances.
        /// </summary>
        static BoxCommentExternals _RevitFunctions;
        public BoxCommentExternals RevitFunctions
        {
            get
            {
                return _RevitFunctions;
            }
            set
            {
                _RevitFunctions = value;
            }
        }
        static string _Auth;
        public string Auth
        {
            get
            {
                return _Auth;
            }
            set
            {
                _Auth = value;
            }
        }
        /// <summary>
        /// These stay null until the Settings setter runs, and GetBoxService and HandleError read
        /// them as they are at that moment.
        /// </summary>
        public static int? ProjectID;
        public static string ProjectName;
        public static int? SiteRightsID;
        public static int? SiteID;
        /// <summary>
        /// Write-only, and it copies the four values into the statics; a null value throws a
        /// NullReferenceException.
        /// </summary>
        public BoxCommentProjectSetting Settings
        {
            set
            {
                ProjectID = value.ProjectID;
                SiteRightsID = value.SiteRightID;
                SiteID = value.SiteID;
                ProjectName = value.ProjectName;
            }
        }


        private static string _AngularClient;

        private static string _AngularPath;

        private static string _BIMServiceEndpoint;

        private static string _UserServiceEndpoint;

        private static string _BoxServiceEndpoint;

        //Adds the calls the functions from CAD to Javascript
        private static BoxCommentWebView _BoxCommentWebGeneric;

        private static BoxCommentWebView _BoxCommentWebAll;

        /// <summary>
        /// Milliseconds that the web view getters wait on a view's Mre before treating it as stuck.
        /// </summary>
        internal static int WebViewTimeout = 10000;
        internal static string WebAll_Method = "boxComments";
        internal static string WebShow_Method = "boxCommentShow";
        internal static string WebAdd_Method = "boxCommentAdd";
        internal static string WebProject_Method = "boxCommentProjectChooser";
        internal static string WebLoader_Method = "boxCommentLoader";
        internal static string WebNavigate_Method = "boxCommentNavigate";
        internal static string WebAuth_Method = "embeddedAuthentication";

        /// <summary>
        /// Creates one shared WebViewControlProcess on first read; CloseWebViews sets it back to
        /// null, so the next read creates a new one.
        /// </summary>
        public WebViewControlProcess Process
        {
            get
            {
                if(_CachedProcess == null)
                {
                    _CachedProcess = new WebViewControlProcess();
                }
                return _CachedProcess;
            }
        }
        private static WebViewControlProcess _CachedProcess = null;

        /// <summary>
        /// Its Id is written as the value of each entry in the PID file and compared in the
        /// lookups.
        /// </summary>
        internal static readonly Process RevitProcess = System.Diagnostics.Process.GetCurrentProcess();

        public RevitClient GetCADClient()
        {
            return new RevitClient(Auth, _BIMServiceEndpoint);
        }
        public NordeBex.ClientLib.UserService.BackendServiceClient GetUserService()
        {
            return new NordeBex.ClientLib.UserService.BackendServiceClient(_UserServiceEndpoint);
        }
        /// <summary>
        /// Without a project, the client is built with project ID 0, so error reports still have a
        /// client to go through.
        /// </summary>
        public BoxService GetBoxService()
        {
            //Case when clicking on add comment before the project is even set
            if (!ProjectID.HasValue)
                return new BoxService(Auth, 0, _BoxServiceEndpoint);

            return new BoxService(Auth, ProjectID.Value, _BoxServiceEndpoint);
        }


        /// <summary>
        /// Builds the endpoints from the environment name and overwrites the static endpoint fields
        /// for every instance.
        /// </summary>
        public BoxCommentShared(string environment, BoxCommentExternals revitFunctions)
        {
            EndPoints endPoints = new EndPoints(environment);
            _BIMServiceEndpoint = endPoints.BIMServiceEndpoint;
            _AngularClient = endPoints.FieldAngularClient;
            _UserServiceEndpoint = endPoints.UserServiceEndpoint;
            _BoxServiceEndpoint = endPoints.BoxServiceEndpoint;

            _AngularPath = "external-revit";

            RevitFunctions = revitFunctions;
        }
        /// <summary>
        /// With an Angular client value of "X/", this returns "X/external-revit/boxCommentLoader/";
        /// the client value must carry its own trailing slash.
        /// </summary>
        internal string GetDefaultUrl()
        {
            return _AngularClient + _AngularPath + "/" + WebLoader_Method + "/";
        }

        /// <summary>
        /// Can show a message box, and then always sends a log entry through the box service, using
        /// whatever ProjectID and SiteRightsID are set at the time.
        /// </summary>
        internal void HandleError(string customMessage, bool showUserError = true, string additionalUserMsg = "", Exception e = null, bool isCritical = true)
        {
            string userMsg = "";
            if (showUserError)
            {
                // Uses additionalUserMsg in place of the generic text when one is given; the
                // reload hint is appended in both cases.
                userMsg = (String.IsNullOrEmpty(additionalUserMsg) ? "An error occured." : additionalUserMsg) + "\nPlease reload the Calbedex Add-in and try again.";
                MessageBox.Show(userMsg);
            }

            BoxCADErrorLogEntry error = new BoxCADErrorLogEntry();
            error.ProjectID = ProjectID;
            error.SiteRightsID = SiteRightsID;
            error.CustomMessage = customMessage;
            error.UserMessage = userMsg;
            error.Plugin = "Revit";
            error.PluginVersion = "4.5.1";
            if (e != null)
            {
                error.ExceptionMessage = e.Message;
                error.ExceptionType = e.GetType().ToString();
                error.StackTrace = e.StackTrace;
            }
            else
                error.ExceptionMessage = customMessage;

            // Covers both a missing exception and an exception that was never thrown, whose
            // StackTrace is null, by capturing the current stack with file info.
            if (error.StackTrace == null)
            {
                StackTrace st = new StackTrace(true);
                error.StackTrace = st.ToString();
            }

            error.IsCritical = isCritical;

            // The report goes out on the calling thread, so a slow service delays the caller.
            var boxService = GetBoxService();
            boxService.BoxCADErrorReport(error);
        }

        //Generic web loads the webpage with all comments
        internal BoxCommentWebView BoxCommentWebGeneric
        {
            get
            {
                // The comparison is true when the view or its Mre is null, or when the Mre is
                // signalled within WebViewTimeout; it is false only on a timeout.
                if (_BoxCommentWebGeneric?.Mre?.WaitOne(WebViewTimeout) != false) // If process is null or process is running
                {
                    // A view in the Error state is closed before being replaced, so only one
                    // instance is live per property.
                    if (_BoxCommentWebGeneric == null || _BoxCommentWebGeneric?.State == BoxCommentWebView.WebViewState.Error)
                    {
                        _BoxCommentWebGeneric?.Close();
                        _BoxCommentWebGeneric = new BoxCommentWebView(GetDefaultUrl(), Process, this);
                    }
                    return _BoxCommentWebGeneric;
                }
                // After a timeout, the view is marked with SetError and the property is read
                // again, so the next pass repeats the wait and the null/Error check.
                _BoxCommentWebGeneric.SetError();
                return BoxCommentWebGeneric;
            }
        }

        /// <summary>
        /// Same logic as BoxCommentWebGeneric, but on its own field, so the two panels never share
        /// a view.
        /// </summary>
        internal BoxCommentWebView BoxCommentWebAll
        {
            get
            {
                if (_BoxCommentWebAll?.Mre?.WaitOne(WebViewTimeout) != false) // If process is null or process is running
                {
                    if (_BoxCommentWebAll == null || _BoxCommentWebAll?.State == BoxCommentWebView.WebViewState.Error)
                    {
                        _BoxCommentWebAll?.Close();
                        _BoxCommentWebAll = new BoxCommentWebView(GetDefaultUrl(), Process, this);
                    }
                    return _BoxCommentWebAll;
                }
                _BoxCommentWebAll.SetError();
                return BoxCommentWebAll;
            }
        }

        /// <summary>
        /// Clears the PID-file entries, closes each view in its own process, terminates the shared
        /// host, and then nulls all three fields so the getters rebuild them.
        /// </summary>
        internal void CloseWebViews()
        {
            // Failures are swallowed so that one bad entry or file error does not stop the rest of
            // the shutdown.
            try { TerminateSingleWebViewProcess(_BoxCommentWebGeneric?.ProcessID); } catch { }
            try { TerminateSingleWebViewProcess(_BoxCommentWebAll?.ProcessID); } catch { }

            // It is not enough to just set the web view instance to null, because
            // you cannot terminate an web V2 process from another process (web view has to be closed in its own process).
            _BoxCommentWebGeneric?.Close();
            _BoxCommentWebAll?.Close();

            try
            {
                _CachedProcess?.Terminate();
            }
            catch { }
            _CachedProcess = null;
            _BoxCommentWebAll = null;
            _BoxCommentWebGeneric = null;
        }

        /// <summary>
        /// The file is a JSON object that maps a web view PID (key) to the Revit PID that owns it
        /// (value), e.g. {"1234":5678}.
        /// </summary>
        internal void AddProcessID(uint webViewPID)
        {
            string filePath = System.IO.Path.GetTempPath() + "calbedexCommentsProcess.log";
            JObject data = new JObject();
            if (System.IO.File.Exists(filePath))
            {
                byte[] source = System.IO.File.ReadAllBytes(filePath);
                data = JObject.Parse(System.Text.Encoding.UTF8.GetString(source));
            }
            bool isNewEntry = true;
            // isNewEntry turns false only when some entry matches both the web PID and this
            // Revit's PID.
            foreach (var entry in data)
            {
                isNewEntry = isNewEntry && !(uint.Parse(entry.Key) == webViewPID && int.Parse(entry.Value.ToString()) == RevitProcess.Id);
            }
            if (isNewEntry)
            {
                // Add a new PID
                data[webViewPID.ToString()] = RevitProcess.Id;
            }
            // The whole file is rewritten on each call, and nothing guards against another Revit
            // process writing it at the same time.
            byte[] dest = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            System.IO.File.WriteAllBytes(filePath, dest);
        }

        /// <summary>
        /// Only rewrites the PID file without the matching entry; no process is stopped here. A
        /// null PID returns without touching the file.
        /// </summary>
        internal void TerminateSingleWebViewProcess(uint? webViewPID)
        {
            // First step: find the matching value in the temp file
            if (!webViewPID.HasValue)
                return;

            string filePath = System.IO.Path.GetTempPath() + "calbedexCommentsProcess.log";
            JObject data = new JObject();
            if (System.IO.File.Exists(filePath))
            {
                // Import the data
                byte[] source = System.IO.File.ReadAllBytes(filePath);
                data = JObject.Parse(System.Text.Encoding.UTF8.GetString(source));
            }

            // Second step: update the file by removing the matching entry
            JObject newData = new JObject();
            foreach (var entry in data)
            {
                // An entry is dropped only if both its key and its value match; the same web PID
                // listed under another Revit PID is kept.
                if (!(uint.Parse(entry.Key) == webViewPID.GetValueOrDefault() && int.Parse(entry.Value.ToString()) == RevitProcess.Id))
                {
                    newData[entry.Key] = entry.Value;
                }
            }
            byte[] dest = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(newData));
            System.IO.File.WriteAllBytes(filePath, dest);
        }

        /// <summary>
        /// Called before the pane opens, to clean up web view hosts whose owning Revit process is
        /// gone.
        /// </summary>
        internal static void TerminateAllWildWebViewProcesses()
        {
            string filePath = System.IO.Path.GetTempPath() + "calbedexCommentsProcess.log";

            if (!System.IO.File.Exists(filePath))
            {
                return;
            }

            // Get the file and sort out all New processes and even Old processes that Revit is running
            byte[] source = System.IO.File.ReadAllBytes(filePath);
            JObject data = JObject.Parse(System.Text.Encoding.UTF8.GetString(source));
            JObject newData = new JObject();
            foreach(var entry in data)
            {
                int webPID = Convert.ToInt32(uint.Parse(entry.Key));
                int revitPID = int.Parse(entry.Value.ToString());

                Process revitProcess = null;
                // GetProcessById throws ArgumentException for a PID that is not running, which
                // sends control on to the web process check.
                try
                {
                    revitProcess = System.Diagnostics.Process.GetProcessById(revitPID);
                    // An entry stays in the file while any process named like Revit still holds
                    // the recorded PID.
                    if (revitProcess != null && revitProcess.ProcessName.ToLower().Contains("revit"))
                    {
                        newData[entry.Key] = entry.Value;
                        continue;
                    }
                }
                catch (ArgumentException)
                {
                }
                finally
                {
                    revitProcess?.Dispose();
                }

                Process webProcess = null;
                try
                {
                    webProcess = System.Diagnostics.Process.GetProcessById(webPID);
                    // A web view host that is still running keeps its entry.
                    if (webProcess != null && webProcess.ProcessName.ToLower().Contains("wwahost"))
                    {
                        newData[entry.Key] = entry.Value;
                        webProcess.Dispose();
                        continue;
                    }
                }
                catch (ArgumentException)
                {
                }

                // Reached only when neither process check kept the entry; any error from Kill is
                // ignored, and the entry is left out of the rewritten file.
                try
                {
                    webProcess.Kill();
                }
                catch (Exception)
                {
                }
                finally
                {
                    webProcess?.Dispose();
                }
            }
            // Writes back only the entries that were kept.
            byte[] dest = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(newData));
            System.IO.File.WriteAllBytes(filePath, dest);
        }
    }
}
