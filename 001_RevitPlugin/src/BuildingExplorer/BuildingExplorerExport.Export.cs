using System.Collections.Generic;
using System.Diagnostics;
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
            var info = UserLogin.LoginUser(new EndPoints().UserServiceEndpoint, EnvToUserServiceEndpoint(), Process.GetCurrentProcess().MainWindowHandle);
            if (info == null)
                return;
            var endPoints = EndPoints = new EndPoints(info.Environment);

            var wizard = new ExportWizard();
            wizard.SetDocument(doc);
            // The shared origin in metres, in the (Y, Z, X) order of the package.
            var position = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
            wizard.SetSharedOrigin(new Double3(MathUtils.ToMeter(position.NorthSouth), MathUtils.ToMeter(position.Elevation), MathUtils.ToMeter(position.EastWest)));
            wizard.SetBindingConfiguration(endPoints.BIMServiceEndpoint, endPoints.BoxServiceEndpoint);
            wizard.Options.Auth = info.Auth;
            wizard.PWindow.Pages[0].Activate();
            ModalWindowHelper.Instance.ShowDialogCentered(wizard);
            var options = wizard.Options;
            if (!options.Publish)
                return;
            wizard.Close();

            var result = new DbeExporter(options, doorFootprintsByFamilyId, GetRvtBaseFileName(doc)).Export();
            var form = new FormResult(info.Auth, options.BuildingID, endPoints);
            form.SetStatus(result);
            ModalWindowHelper.Instance.ShowDialogCentered(form);
        }
    }
}
