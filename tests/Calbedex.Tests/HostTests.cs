using System;
using System.Diagnostics;
using System.IO;
using NordeBex.ClientLib.UserService;
using RevitPlugin;
using RevitPlugin.Box;
using RevitPlugin.BuildingExplorer;
using ServiceStandIn;
using Xunit;

namespace Calbedex.Tests
{
    /// <summary>
    /// The add-in started by the Revit host stand-in, and the comment pane's server calls.
    /// </summary>
    public class HostTests
    {
        static string RunHost(string arguments, string typed)
        {
            string dir = Path.GetDirectoryName(typeof(HostTests).Assembly.Location);
            var start = new ProcessStartInfo("mono", "RevitHost.exe " + arguments)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var host = Process.Start(start))
            {
                host.StandardInput.Write(typed);
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void HostStartsTheAddInFromItsManifestAndRunsTypedCommands()
        {
            string refused = RunHost("--product Insight model.txt", "");
            Assert.Contains("[Warning] Calbedex plugin is not supported by Revit Insight", refused);
            Assert.Contains("OnStartup RevitPlugin.App: Failed", refused);

            string output = RunHost("", "Calbedex print settings\n");
            Assert.Contains("Opened model.txt: 1 ProjectInfo, 2 Level, 2 ViewPlan, 1 View3D, 1 Viewport, 1 ViewSheet, 2 Room", output);
            Assert.Contains("RevitPlugin.ADSetPrintsettings: Succeeded", output);
            Assert.Contains("1 Element, 1 PrintSetting", output);
        }

        [Fact]
        public void CommentPaneFindsTheProjectChosenForItsUser()
        {
            // Without LocalServer, the services that get the auth are reached over HTTPS in every environment.
            foreach (string environment in new[] { null, "peek", "dev" })
                Assert.All(new[] { new EndPoints(environment).UserServiceEndpoint, new EndPoints(environment).BIMServiceEndpoint }, url => Assert.StartsWith("https://", url));
            var server = StandIn.Start();
            Settings.Instance.LocalServer = server.BaseUrl;
            try
            {
                string auth = StandIn.Auth;
                // As OpenBoxComments: the user from the auth, then the project saved for that user; with none
                // saved, the project chooser asks for the chosen one by id, which then comes back first.
                var endPoints = new EndPoints(null);
                ResponseLoginAuthentication user = new BackendServiceClient(endPoints.UserServiceEndpoint).GetUserFromAuth(auth);
                var boxService = new BoxService(auth, 0, endPoints.BoxServiceEndpoint);
                Assert.Null(boxService.GetBoxCommentInitialProjects(user.User.Guid));

                // The chooser sets the shared ProjectID before it asks, so its Box client carries the id.
                BoxCommentProjectSetting chosen = new BoxService(auth, 7, endPoints.BoxServiceEndpoint).GetBoxCommentProject(7);
                Assert.Equal("Harbour handover", chosen.ProjectName);
                Assert.Equal(1, chosen.SiteID);
                Assert.Equal(7, boxService.GetBoxCommentInitialProjects(user.User.Guid).ProjectID);
            }
            finally
            {
                Settings.Instance.LocalServer = null;
                server.Stop();
            }
        }
    }
}
