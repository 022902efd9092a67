// Stand-in for Revit itself (the host program), run with mono: it does Revit's part for the add-in and no more.
// It reads the .addin manifests next to it, loads the add-in assembly, calls OnStartup with a UIControlledApplication
// (product Revit, or another with --product), prints the ribbon the add-in made, opens a model file (model.txt, or the
// file named on the command line) into a Document, runs the commands typed on stdin (a button name or a manifest
// command's class: availability class first, then Execute), and calls OnShutdown at the end. Where a call reaches a
// type Mono lacks (WPF), the failure is printed as Revit shows it and the next command runs.
//   mono RevitHost.exe [--product Insight] [model.txt]
using System;
using System.Collections.Generic;
using System.Globalization;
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

			Document doc = OpenModel(modelFile);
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

		/// <summary>
		/// Reads the model file: one element a line, "Class: Member=Value; ..." (see model.txt).
		/// </summary>
		static Document OpenModel(string file)
		{
			var doc = new Document { PathName = Path.GetFullPath(file), Title = Path.GetFileNameWithoutExtension(file) };
			var byName = new Dictionary<string, Element>();
			foreach (string raw in File.ReadAllLines(file))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				int colon = line.IndexOf(':');
				var type = typeof(Element).Assembly.GetTypes().First(t => t.Name == line.Substring(0, colon).Trim() && typeof(Element).IsAssignableFrom(t));
				var element = (Element)Activator.CreateInstance(type);
				foreach (string pair in line.Substring(colon + 1).Split(';'))
				{
					string[] kv = pair.Split(new[] { '=' }, 2);
					var member = type.GetProperty(kv[0].Trim()) ?? throw new InvalidDataException(line + ": " + type.Name + " has no member " + kv[0]);
					// A collection of ids that can't be set (a sheet's viewports) gets the named elements added.
					if (!member.CanWrite && member.GetValue(element) is ICollection<ElementId> ids)
						foreach (string name in kv[1].Split(','))
							ids.Add(byName[name.Trim()].Id);
					else
						member.SetValue(element, Value(member.PropertyType, kv[1].Trim(), doc, byName));
				}
				doc.Add(element);
				byName[element.Name] = element;
				if (doc.ActiveView == null && element is View view)
					doc.ActiveView = view;
			}
			Console.WriteLine("Opened " + Path.GetFileName(file) + ": " + Describe(doc));
			return doc;
		}

		static object Value(Type type, string text, Document doc, Dictionary<string, Element> byName)
		{
			var nums = text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Skip(text.StartsWith("box ") ? 1 : 0)
				.Select(n => double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0).ToArray();
			if (type == typeof(ElementId))
				return byName[text].Id;
			if (typeof(Element).IsAssignableFrom(type))
				return byName[text];
			if (type == typeof(Category))
				return doc.Settings.Categories[(BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), text)];
			if (type == typeof(XYZ))
				return new XYZ(nums[0], nums[1], nums[2]);
			if (type == typeof(GeometryElement))
				return Box(new XYZ(nums[0], nums[1], nums[2]), new XYZ(nums[3], nums[4], nums[5]));
			if (type == typeof(IList<IList<BoundarySegment>>))
			{
				// One closed loop of x,y points at height 0.
				var loop = new List<BoundarySegment>();
				for (int i = 0; i < nums.Length; i += 2)
					loop.Add(new BoundarySegment { Curve = Line.CreateBound(new XYZ(nums[i], nums[i + 1], 0), new XYZ(nums[(i + 2) % nums.Length], nums[(i + 3) % nums.Length], 0)) });
				return new List<IList<BoundarySegment>> { loop };
			}
			if (type.IsEnum)
				return Enum.Parse(type, text);
			return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A box solid from two corners: six planar faces of two triangles each, counter-clockwise seen from outside.
		/// </summary>
		static GeometryElement Box(XYZ min, XYZ max)
		{
			var solid = new Solid();
			double[] xs = { min.X, max.X }, ys = { min.Y, max.Y }, zs = { min.Z, max.Z };
			for (int axis = 0; axis < 3; axis++)
				for (int side = 0; side < 2; side++)
				{
					var mesh = new Mesh();
					foreach (var uv in new[] { new[] { 0, 0 }, new[] { 1, 0 }, new[] { 1, 1 }, new[] { 0, 1 } })
					{
						int[] c = new int[3];
						c[axis] = side; c[(axis + 1) % 3] = uv[side == 0 ? 1 : 0]; c[(axis + 2) % 3] = uv[side == 0 ? 0 : 1];
						mesh.Vertices.Add(new XYZ(xs[c[0]], ys[c[1]], zs[c[2]]));
					}
					mesh.Triangles.Add(new[] { 0, 1, 2 });
					mesh.Triangles.Add(new[] { 0, 2, 3 });
					solid.Faces.Insert(new PlanarFace { Mesh = mesh });
				}
			var geometry = new GeometryElement { BoundingBox = new BoundingBoxXYZ { Min = min, Max = max } };
			geometry.Objects.Add(solid);
			return geometry;
		}

		static string Describe(Document doc)
			=> string.Join(", ", new FilteredElementCollector(doc).ToElements().GroupBy(e => e.GetType().Name).Select(g => g.Count() + " " + g.Key));
	}
}
