/*
 * Revit command that calls UserLogin.Logout and reports success; its read-only transaction mode
 * keeps the document unchanged.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using NordeBex.ClientLib;

namespace RevitPlugin {
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.ReadOnly)]
    public class Logout : IExternalCommand {
        public Result Execute(ExternalCommandData cmdData, ref string msg, ElementSet elems) {
            UserLogin.Logout();

            return Result.Succeeded;
        }
    }
}
