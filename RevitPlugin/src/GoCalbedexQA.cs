/*
 * Revit command that hands a web address to Process.Start, which opens it with the system's
 * default handler, and then reports success.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Diagnostics;

namespace RevitPlugin
{
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Manual)]
    public class GoCalbedexQA : IExternalCommand
    {
        public Result Execute(ExternalCommandData cmdData,
            ref string msg, ElementSet elems)
        {
            Process.Start(@"http://www.quickaccess-portal.example/");
            return Result.Succeeded;
        }
    }
}
