using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPlugin.BuildingExplorer;

namespace RevitPlugin {
    /// <summary>
    /// Batch export: several model files, picked in the batch wizard, exported to one building.
    /// Started from Add-Ins > External Tools (see RevitPlugin.addin).
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Manual)]
    public class BexBatchExport : IExternalCommand {
        public Result Execute(ExternalCommandData cmdData, ref string msg, ElementSet elems) {
            try {
                BuildingExplorerExport.BatchExportUsingWizard(cmdData.Application);
                return Result.Succeeded;
            }
            catch (Exception ex) {
                msg = ex.Message + "\n\n" + ex.StackTrace;
                return Result.Failed;
            }
        }
    }
}
