/*
 * Revit command that exports the active document through the Building Explorer wizard. It first
 * stores the document's units and prepares print settings. It gathers door footprints by family
 * outside any transaction, then runs the wizard inside one transaction. The print settings are
 * deleted again whether the export succeeds or throws.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPlugin.BuildingExplorer;

namespace RevitPlugin {
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Manual)]
    public class BexExport : IExternalCommand {
        public Result Execute(ExternalCommandData cmdData, ref string msg, ElementSet elems) {
            Result result;
            Document doc = cmdData.Application.ActiveUIDocument.Document;
            try {
                BuildingExplorerExport.Units = doc.GetUnits();
                BuildingExplorerExport.FixPrintSettings(doc);

                var doorFootprintsByFamilyId = DbeFloorPlanElementsExport.GetDoorFootprintsByFamilyId(doc);

                // Commit is reached only if the wizard returns normally; an exception skips it and
                // is turned into a Failed result below.
                using (var t = new Transaction(doc,"CalbedexBIMExport")) {
                    t.Start();
                    BuildingExplorerExport.ExportUsingWizard(cmdData.Application, doorFootprintsByFamilyId);
                    result = Result.Succeeded;
                    t.Commit();
                }
                BuildingExplorerExport.DeletePrintSettings(doc);

            }
            catch (Exception ex) {
                msg = ex.Message + "\n\n" + ex.StackTrace;
                result = Result.Failed;
                // The temporary print settings do not stay in the document when the export fails.
                BuildingExplorerExport.DeletePrintSettings(doc);
            }
            
            return result;
        }
    }
}
