/*
 * Copies the in-session print setup into a new named print setting, sets it to centred placement
 * with zoom, saves it as the current setting, and returns it. The Revit command runs this on the
 * active document and reports any exception as its message and stack trace.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitPlugin {
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Manual)]
    public class ADSetPrintsettings : IExternalCommand {
        internal static PrintSetting CreateCenteredPrintSetting(Document doc) {
            var myPrintName 		= "new_printsettings" + new Random().Next() ;
            using (var tx = new Transaction(doc, "print setting")) {
                tx.Start();
                var pm = doc.PrintManager;
                // SaveAs copies whichever setting is current, so the in-session setup is made
                // current first.
                pm.PrintSetup.CurrentPrintSetting 	= pm.PrintSetup.InSession;
                pm.PrintSetup.SaveAs(myPrintName);
                var col = new FilteredElementCollector(doc);
                col.OfClass(typeof(PrintSetting));
                PrintSetting newPs = null;
                // The new setting is found by name among all PrintSetting elements; if none
                // matches, newPs stays null and the next use throws before Commit.
                foreach (PrintSetting ps in col.ToElements()) {
                    if (ps.Name == myPrintName) {
                        newPs = ps;
                        break;
                    }
                }

                pm.PrintSetup.CurrentPrintSetting 		= newPs;
                pm.Apply();
                // These edits are made after Apply and are stored by Save into the now-current
                // named setting.
                newPs.PrintParameters.PaperPlacement 	= PaperPlacementType.Center;
                newPs.PrintParameters.ZoomType 			= ZoomType.Zoom;
                pm.PrintSetup.Save();
                tx.Commit();
                return newPs;
            }
        }

        public Result Execute(ExternalCommandData cmdData, ref string msg, ElementSet elems) {
            try {
                var doc = cmdData.Application.ActiveUIDocument.Document;
                CreateCenteredPrintSetting(doc);
                return Result.Succeeded;
            }
            catch (Exception e) {
                msg = e.Message + "\n\n" + e.StackTrace;
                return Result.Failed;
            }
        }
    }
}
