// Stand-in for Revit itself (the host program), run with mono: it does Revit's part for the add-in and no more.
// It reads the .addin manifests next to it, loads the add-in assembly, calls OnStartup with a UIControlledApplication
// (product Revit, or another with --product), prints the ribbon the add-in made, opens a model file (model.txt, or the
// file named on the command line) into a Document, runs the commands typed on stdin (a button name or a manifest
// command's class: availability class first, then Execute), and calls OnShutdown at the end. Where a call reaches a
// type Mono lacks (WPF), the failure is printed as Revit shows it and the next command runs.
//   mono RevitHost.exe [--product Insight] [model.txt]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
	class Program
	{
		/// <summary>
		/// One AddIn entry of a manifest, or one ribbon button.
		/// </summary>
		class Entry
		{
			public string Type, Name, Text, Assembly, ClassName, AvailabilityClassName;
		}

		static int Main(string[] args)
		{
			string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
			var product = ProductType.Revit;
			string modelFile = Path.Combine(dir, "model.txt");
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--product" && i + 1 < args.Length)
					product = (ProductType)Enum.Parse(typeof(ProductType), args[++i], true);
				else
					modelFile = args[i];
			}

			var addins = new List<Entry>();
			foreach (var file in Directory.GetFiles(dir, "*.addin"))
				foreach (var e in XDocument.Load(file).Root.Elements("AddIn"))
				{
					string asm = (string)e.Element("Assembly");
					addins.Add(new Entry
					{
						Type = (string)e.Attribute("Type"),
						Name = (string)e.Element("Name"),
						Text = (string)e.Element("Text"),
						Assembly = Path.Combine(Path.GetDirectoryName(file), asm),
						ClassName = (string)e.Element("FullClassName"),
						AvailabilityClassName = (string)e.Element("AvailabilityClassName"),
					});
				}
			Console.WriteLine("Revit stand-in, product " + product + ", " + addins.Count + " add-in entries");

			var uiControlled = new UIControlledApplication();
			uiControlled.ControlledApplication.Product = product;
			// Revit keeps an application only when its OnStartup succeeds, and calls OnShutdown on those.
			var started = new List<KeyValuePair<string, IExternalApplication>>();
			foreach (var a in addins.Where(x => x.Type == "Application"))
			{
				try
				{
					var app = (IExternalApplication)Assembly.LoadFrom(a.Assembly).CreateInstance(a.ClassName);
					Result r = app.OnStartup(uiControlled);
					Console.WriteLine("OnStartup " + a.ClassName + ": " + r);
					if (r == Result.Succeeded)
						started.Add(new KeyValuePair<string, IExternalApplication>(a.ClassName, app));
				}
				catch (Exception ex)
				{
					Failure("External Tools - Failed to initialize application",
						"Failed to initialize the add-in \"" + a.Name + "\": OnStartup of " + a.ClassName + " threw an exception.", ex);
				}
			}

			var buttons = new List<Entry>();
			foreach (string tab in uiControlled.TabNames)
			{
				Console.WriteLine("Ribbon tab " + tab);
				foreach (var panel in uiControlled.GetRibbonPanels(tab))
				{
					Console.WriteLine("  panel " + panel.Name);
					foreach (var item in panel.Items)
						buttons.Add(PrintButton(item));
				}
			}
			if (buttons.Count == 0)
				Console.WriteLine("Ribbon: no add-in buttons");
			foreach (var c in addins.Where(x => x.Type == "Command"))
				Console.WriteLine("External Tools: " + c.Text + " (" + c.ClassName + ")");

			Document doc = new Application().OpenDocumentFile(modelFile);
			Console.WriteLine("Opened " + Path.GetFileName(modelFile) + ": " + Describe(doc));
			var uiApp = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
			Raise("ViewActivated", () => uiControlled.OnViewActivated());

			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				Console.WriteLine("> " + line);
				var run = buttons.FirstOrDefault(b => b.Name == line || b.Text == line)
					?? addins.FirstOrDefault(a => a.Type == "Command" && (a.ClassName == line || a.ClassName.EndsWith("." + line) || a.Text == line));
				if (run == null)
					Console.WriteLine("No button or external command named " + line);
				else
					RunCommand(run, uiApp);
				// Revit runs the handlers of raised external events once the command has returned.
				ExternalEvent.RunPending(uiApp);
				Console.WriteLine("Model: " + Describe(doc));
			}

			Raise("ApplicationClosing", uiApp.OnApplicationClosing);
			foreach (var app in started)
			{
				try
				{
					Console.WriteLine("OnShutdown " + app.Key + ": " + app.Value.OnShutdown(uiControlled));
				}
				catch (Exception ex)
				{
					Failure("External Tools - Failed to shut down application", "OnShutdown of " + app.Key + " threw an exception.", ex);
				}
			}
			return 0;
		}

		static Entry PrintButton(RibbonItemData item)
		{
			var b = (PushButtonData)item;
			Console.WriteLine("    button " + b.Name + " \"" + b.Text + "\" runs " + b.ClassName
				+ (b.AvailabilityClassName == null ? "" : ", availability " + b.AvailabilityClassName));
			return new Entry { Name = b.Name, Text = b.Text, Assembly = b.AssemblyName, ClassName = b.ClassName, AvailabilityClassName = b.AvailabilityClassName };
		}

		static void RunCommand(Entry command, UIApplication uiApp)
		{
			try
			{
				var asm = Assembly.LoadFrom(command.Assembly);
				if (!string.IsNullOrEmpty(command.AvailabilityClassName))
				{
					var check = (IExternalCommandAvailability)asm.CreateInstance(command.AvailabilityClassName);
					bool available = check.IsCommandAvailable(uiApp, new CategorySet());
					Console.WriteLine(command.AvailabilityClassName + ": " + (available ? "available" : "not available"));
					if (!available)
						return;
				}
				var cmd = (IExternalCommand)asm.CreateInstance(command.ClassName);
				string message = "";
				Result result = cmd.Execute(new ExternalCommandData { Application = uiApp }, ref message, new ElementSet());
				Console.WriteLine(command.ClassName + ": " + result);
				// Revit shows the message of a failed command.
				if (result == Result.Failed && !string.IsNullOrEmpty(message))
					TaskDialog.Show("Error", message);
			}
			catch (Exception ex)
			{
				Failure("External Tool Failure", "Revit could not complete the external command " + command.ClassName + ".", ex);
			}
		}

		/// <summary>
		/// Raises a Revit event to the add-in's handlers.
		/// </summary>
		static void Raise(string name, Action raise)
		{
			try
			{
				raise();
			}
			catch (Exception ex)
			{
				Failure("Revit", "A handler of " + name + " threw an exception.", ex);
			}
		}

		/// <summary>
		/// Revit shows an exception that leaves an add-in call in a dialog; the types Mono can't load (WPF) end up here.
		/// </summary>
		static void Failure(string title, string text, Exception ex)
		{
			while (ex is TargetInvocationException && ex.InnerException != null)
				ex = ex.InnerException;
			TaskDialog.Show(title, text + " " + ex.GetType().FullName + ": " + ex.Message);
		}

		static string Describe(Document doc)
			=> string.Join(", ", new FilteredElementCollector(doc).ToElements().GroupBy(e => e.GetType().Name).Select(g => g.Count() + " " + g.Key));
	}
}
