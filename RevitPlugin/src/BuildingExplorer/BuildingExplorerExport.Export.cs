using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Calbedex.Shared.Geometry3D;
using UserLogin = NordeBex.ClientLib.UserLogin;
using RevitPlugin.Bim.Wizard;
using RevitPlugin.Forms;

namespace RevitPlugin.BuildingExplorer
{
    public static partial class BuildingExplorerExport
    {
        /// <summary>
        /// The Upload button: signs in as the comments pane does, lets the publish wizard fill the
        /// options, runs the export and shows its result. Without a sign-in or a publish nothing
        /// is exported.
        /// </summary>
        public static void ExportUsingWizard(UIApplication application, Dictionary<int, DbeFloorPlanElementsExport.FootPrint> doorFootprintsByFamilyId)
        {
            Document doc = application.ActiveUIDocument.Document;
            var info = ShowWizard(endPoints =>
            {
                var wizard = new ExportWizard();
                wizard.SetDocument(doc);
                wizard.SetSharedOrigin(SharedOrigin(doc));
                wizard.SetBindingConfiguration(endPoints.BIMServiceEndpoint, endPoints.BoxServiceEndpoint);
                return (wizard, wizard.Options, wizard.PWindow.Pages);
            }, out var options);
            if (info == null)
                return;

            var result = new DbeExporter(options, doorFootprintsByFamilyId, GetRvtBaseFileName(doc)).Export();
            var form = new FormResult(info.Auth, options.BuildingID, EndPoints);
            form.SetStatus(result);
            ModalWindowHelper.Instance.ShowDialogCentered(form);
        }

        /// <summary>
        /// The document's shared origin in metres, in the (Y, Z, X) order of the package.
        /// </summary>
        internal static Double3 SharedOrigin(Document doc)
        {
            var position = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
            return new Double3(MathUtils.ToMeter(position.NorthSouth), MathUtils.ToMeter(position.Elevation), MathUtils.ToMeter(position.EastWest));
        }

        /// <summary>
        /// Signs in as the comments pane does, sets EndPoints for the signed-in environment and shows, from its first
        /// page and with the sign-in's auth, the wizard that setUp makes for them. The sign-in and the wizard's
        /// options, or null without a sign-in or a publish.
        /// </summary>
        static UserLogin.LoginInfo ShowWizard(Func<EndPoints, (Window wizard, PublishingOptions options, IPage[] pages)> setUp, out PublishingOptions options)
        {
            options = null;
            var info = UserLogin.LoginUser(new EndPoints().UserServiceEndpoint, EnvToUserServiceEndpoint(), Process.GetCurrentProcess().MainWindowHandle);
            if (info == null)
                return null;
            (var wizard, options, var pages) = setUp(EndPoints = new EndPoints(info.Environment));
            options.Auth = info.Auth;
            pages[0].Activate();
            ModalWindowHelper.Instance.ShowDialogCentered(wizard);
            if (!options.Publish)
                return null;
            wizard.Close();
            return info;
        }
    }
}
