using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPlugin.Bim.Wizard;
using RevitPlugin.Forms;

namespace RevitPlugin.BuildingExplorer
{
    public static partial class BuildingExplorerExport
    {
        /// <summary>
        /// The batch export command: signs in as the Upload button does, lets the batch wizard
        /// pick a building and the model files, exports each file and shows the results. Without a
        /// sign-in or a publish nothing is exported.
        /// </summary>
        public static void BatchExportUsingWizard(UIApplication application)
        {
            Document doc = application.ActiveUIDocument.Document;
            var info = ShowWizard(endPoints =>
            {
                var wizard = new BatchExportWizard();
                wizard.SetDocument(doc);
                wizard.SetBindingConfiguration(endPoints.BIMServiceEndpoint, endPoints.BoxServiceEndpoint);
                return (wizard, wizard.Options, wizard.BatchPWindow.Pages);
            }, out var options);
            if (info == null)
                return;

            var results = ExportModels(application.Application, options);
            ModalWindowHelper.Instance.ShowDialogCentered(new BatchFormResult(results, info.Auth, options.BuildingID, EndPoints));
        }

        /// <summary>
        /// Exports the files of options.ExportModels one after another through the Upload export:
        /// each file is opened, exported with its rooms and its "{3D}" view (the geometry page's
        /// default) and closed. A file that fails to open or to export gets a failed result and the
        /// next file goes on. One result per file, in the same order.
        /// </summary>
        public static List<ExportResult> ExportModels(Autodesk.Revit.ApplicationServices.Application application, PublishingOptions options)
        {
            var results = new List<ExportResult>();
            foreach (var o in options.ExportModels)
            {
                Document doc = null;
                try
                {
                    doc = application.OpenDocumentFile(o.LocalPath);
                    o.Document = doc;
                    o.Auth = options.Auth;
                    o.CadEndpoint = options.CadEndpoint;
                    o.SharedOrigin = SharedOrigin(doc);
                    o.View3DID = DocumentHelper.Get3DViews(doc).FirstOrDefault(v => v.Name == "{3D}")?.Id.IntegerValue;
                    results.Add(new DbeExporter(o, DbeFloorPlanElementsExport.GetDoorFootprintsByFamilyId(doc), GetRvtBaseFileName(doc)).Export());
                }
                catch (Exception ex)
                {
                    TxtDump.WriteLine(ex.ToString());
                    results.Add(ExportResult.Failed(ExportStatus.FAILED, ex.Message, new List<ExportSteps>(), ""));
                }
                finally
                {
                    doc?.Close(false);
                }
            }
            return results;
        }
    }
}
