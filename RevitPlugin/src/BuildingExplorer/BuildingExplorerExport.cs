using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using Autodesk.Revit.DB;
using RevitPlugin.Bim.Wizard;
using RevitPlugin.CADService;
using UpdateOperation = RevitPlugin.Bim.Wizard.PublishingOptions.SheetSelectionObject.UpdateOperation;

namespace RevitPlugin.BuildingExplorer
{
    /// <summary>
    /// The Upload command's state and helpers: the document's units, a temporary print setting for
    /// the export, the service addresses of the environment in use and the ribbon icons.
    /// </summary>
    public static partial class BuildingExplorerExport
    {
        /// <summary>
        /// The exported document's units, used to format parameter values as Revit shows them.
        /// </summary>
        public static Units Units { get; set; }

        /// <summary>
        /// Service addresses of the environment the user logged in to; the default environment
        /// until a login sets them.
        /// </summary>
        internal static EndPoints EndPoints = new EndPoints();

        public static string CADServiceEndpoint
        {
            get { return EndPoints.BIMServiceEndpoint; }
        }

        public static string UserServiceEndpoint
        {
            get { return EndPoints.UserServiceEndpoint; }
        }

        /// <summary>
        /// Maps an environment name typed at login (as in "dev/name@example.com") to that
        /// environment's user service.
        /// </summary>
        public static Func<string, string> EnvToUserServiceEndpoint()
        {
            return environment => new EndPoints(environment).UserServiceEndpoint;
        }

        public static ImageSource Icon
        {
            get { return Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.upload_16x16.png"); }
        }

        public static ImageSource LargeIcon
        {
            get { return Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.upload_32x32.png"); }
        }

        public static ImageSource LogoutIcon
        {
            get { return Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.logout_16x16.png"); }
        }

        public static ImageSource LogoutLargeIcon
        {
            get { return Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.logout_32x32.png"); }
        }

        private static ElementId _TempPrintSettingId;
        private static IPrintSetting _PreviousPrintSetting;

        /// <summary>
        /// Makes the print setting the export prints with (a copy of the in-session setup, centred
        /// on the paper and zoomed) and makes it current. Opens its own transaction.
        /// </summary>
        public static void FixPrintSettings(Document doc)
        {
            _PreviousPrintSetting = doc.PrintManager.PrintSetup.CurrentPrintSetting;
            _TempPrintSettingId = ADSetPrintsettings.CreateCenteredPrintSetting(doc).Id;
        }

        /// <summary>
        /// Makes the print setting that was current before FixPrintSettings current again and
        /// deletes the temporary one. Opens its own transaction.
        /// </summary>
        public static void DeletePrintSettings(Document doc)
        {
            if (_TempPrintSettingId == null)
                return;

            using (var tx = new Transaction(doc, "print setting"))
            {
                tx.Start();
                var pm = doc.PrintManager;
                pm.PrintSetup.CurrentPrintSetting = _PreviousPrintSetting ?? pm.PrintSetup.InSession;
                doc.Delete(_TempPrintSettingId);
                tx.Commit();
            }
            _TempPrintSettingId = null;
            _PreviousPrintSetting = null;
        }

        /// <summary>
        /// True, with a message for the user, when the drawings in use on the site plus the new
        /// drawings of this upload, less the ones it deletes, are more than the site allows.
        /// </summary>
        public static bool ExceededMaxDrawings(PublishingOptions options, SiteRestrictions restrictions, out string error)
        {
            var drawings = (options.ExportViews ? options.Views : Enumerable.Empty<PublishingOptions.SheetSelectionObject>())
                .Concat(options.ExportSheets ? options.Sheets : Enumerable.Empty<PublishingOptions.SheetSelectionObject>())
                .ToList();
            int added = drawings.Count(d => d.Operation == UpdateOperation.New);
            int deleted = drawings.Count(d => d.Operation == UpdateOperation.Delete);
            int total = restrictions.UsedDrawings + added - deleted;

            error = null;
            if (total <= restrictions.MaxDrawings)
                return false;

            error = string.Format("The site allows {0} drawings. {1} are in use, and this upload adds {2} and deletes {3}, which makes {4}.\nPlease deselect {5} drawings.",
                restrictions.MaxDrawings, restrictions.UsedDrawings, added, deleted, total, total - restrictions.MaxDrawings);
            return true;
        }

        /// <summary>
        /// The model's file name without folder, for example "Tower.rvt"; the title for a model
        /// that was never saved.
        /// </summary>
        public static string GetRvtBaseFileName(Document doc)
        {
            return string.IsNullOrEmpty(doc.PathName) ? doc.Title : Path.GetFileName(doc.PathName);
        }
    }
}
