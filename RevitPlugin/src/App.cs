/*
 * Registers the add-in with Revit. On startup it rejects the Insight and AutoCAD product types,
 * then adds a "Calbedex" ribbon tab whose BIM panel holds Log Out, Upload and Comments buttons,
 * and finally sets up the comment pane through static members of BoxComments. Each button names a
 * command class by its full name in this same assembly. Shutdown only hands off to BoxComments.
 */
using System;
using System.Reflection;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

using RevitPlugin.BoxComment;
using RevitPlugin.BuildingExplorer;

using ProductType = Autodesk.Revit.ApplicationServices.ProductType;

using Element = Autodesk.Revit.DB.Element;

namespace RevitPlugin
{
	[Autodesk.Revit.Attributes.Regeneration(RegenerationOption.Manual)]
	public class App : IExternalApplication
	{
		/// <summary>
		/// Each PushButtonData receives this path so Revit loads the named command classes from
		/// this DLL.
		/// </summary>
		private static String ExecutingAssemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

		public Result OnStartup(UIControlledApplication application)
		{
			// Returning Failed here skips both the ribbon and the comment pane setup.
			if (application.ControlledApplication.Product == ProductType.Insight || application.ControlledApplication.Product == ProductType.AutoCAD)
			{
				TaskDialog.Show("Warning", $"Calbedex plugin is not supported by Revit { application.ControlledApplication.Product}", TaskDialogCommonButtons.Ok);
				return Result.Failed;
			}
			AddMenu(application);
			BoxCommentAddDockable(application);

			return Result.Succeeded;
		}

		public Result OnShutdown(UIControlledApplication application)
		{
			BoxCommentOnShutdown();
			return Result.Succeeded;
		}

		void AddMenu(UIControlledApplication app)
		{
			/* Add Upload button start */
			PushButtonData pdUpload = new PushButtonData("Upload", "Upload", ExecutingAssemblyPath, "RevitPlugin.BexExport");
			pdUpload.Image = BuildingExplorerExport.Icon;
			pdUpload.LargeImage = BuildingExplorerExport.LargeIcon;
			PushButtonData pdComments = new PushButtonData("Comments", "Comments", ExecutingAssemblyPath, "RevitPlugin.BoxComments");
			pdComments.Image = BoxComment.BoxComments.CommentIcon;
			pdComments.LargeImage = BoxComment.BoxComments.CommentLargeIcon;
			PushButtonData pdLogout = new PushButtonData("Log out", "Log Out", ExecutingAssemblyPath, "RevitPlugin.Logout");
			pdLogout.Image = BuildingExplorerExport.LogoutIcon;
			pdLogout.LargeImage = BuildingExplorerExport.LogoutLargeIcon;
			// Revit asks this class when Log Out should be enabled.
			pdLogout.AvailabilityClassName = "RevitPlugin.LogoutAvailability";

			try
			{
				// Revit throws if the tab already exists, so the empty catch lets setup continue.
				app.CreateRibbonTab("Calbedex");
			}
			catch (Exception) { }

			// Panels are only created when the tab has none, which keeps buttons from being added
			// twice; the AddItem order sets their order on the panel.
			if (app.GetRibbonPanels("Calbedex").Count == 0)
			{
				var panel = app.CreateRibbonPanel("Calbedex", "BIM");
				panel.AddItem(pdLogout);
				panel.AddItem(pdUpload);
				panel.AddItem(pdComments);
			}
			/* Add Upload button end */
		}

		private void BoxCommentAddDockable(UIControlledApplication application)
		{
			// The application is stored before initialization and the ViewActivated subscription.
			BoxComment.BoxComments.Application = application;
			BoxComment.BoxComments.OnApplicationInitialized();
			application.ViewActivated += BoxComment.BoxComments.OnViewActivated;
		}

		private void BoxCommentOnShutdown()
		{
			BoxComment.BoxComments.OnShutDown();
		}
	}
}
