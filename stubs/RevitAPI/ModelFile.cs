// Stand-in for Revit's model files (.rvt) and for opening and closing them (Application.OpenDocumentFile,
// Document.Close). A stand-in model file is text, one element a line, "Class: Member=Value; ...": Class is a type of
// this stand-in, Member one of its properties. Lengths are in feet; a point is x,y,z; another element is named by its
// Name (a list of them, comma-separated, for a sheet's viewports); "box x,y,z x,y,z" is a solid from two corners; a room
// boundary is one loop of x,y points. The first view is the active one. A file that is missing or that does not read
// throws, as Revit does for a file it cannot open.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Document OpenDocumentFile(string modelPathName)
        {
            if (!File.Exists(modelPathName))
                throw new Autodesk.Revit.Exceptions.FileNotFoundException("The model file " + modelPathName + " does not exist.");
            var doc = new Document(this) { PathName = Path.GetFullPath(modelPathName), Title = Path.GetFileNameWithoutExtension(modelPathName) };
            var byName = new Dictionary<string, Element>();
            int number = 0;
            foreach (string raw in File.ReadAllLines(modelPathName))
            {
                number++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                try
                {
                    int colon = line.IndexOf(':');
                    var type = typeof(Element).Assembly.GetTypes().First(t => t.Name == line.Substring(0, colon).Trim() && typeof(Element).IsAssignableFrom(t));
                    var element = (Element)Activator.CreateInstance(type);
                    foreach (string pair in line.Substring(colon + 1).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] kv = pair.Split(new[] { '=' }, 2);
                        var member = type.GetProperty(kv[0].Trim()) ?? throw new InvalidDataException(type.Name + " has no member " + kv[0]);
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
                catch (Exception ex)
                {
                    Documents.Erase(doc);
                    throw new Autodesk.Revit.Exceptions.CorruptModelException("The model file " + modelPathName + " does not read at line " + number + ": " + ex.Message);
                }
            }
            return doc;
        }

        static object Value(Type type, string text, Document doc, Dictionary<string, Element> byName)
        {
            Func<double[]> nums = () => text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Skip(text.StartsWith("box ") ? 1 : 0)
                .Select(n => double.Parse(n, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            if (type == typeof(ElementId))
                return byName[text].Id;
            if (typeof(Element).IsAssignableFrom(type))
                return byName[text];
            if (type == typeof(Category))
                return doc.Settings.Categories[(BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), text)];
            if (type == typeof(XYZ))
                return new XYZ(nums()[0], nums()[1], nums()[2]);
            if (type == typeof(GeometryElement))
                return GeometryElement.Box(nums());
            if (type == typeof(IList<IList<BoundarySegment>>))
            {
                var n = nums();
                var loop = new List<BoundarySegment>();
                for (int i = 0; i < n.Length; i += 2)
                    loop.Add(new BoundarySegment { Curve = Line.CreateBound(new XYZ(n[i], n[i + 1], 0), new XYZ(n[(i + 2) % n.Length], n[(i + 3) % n.Length], 0)) });
                return new List<IList<BoundarySegment>> { loop };
            }
            if (type.IsEnum)
                return Enum.Parse(type, text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>
        /// Closes a document opened with OpenDocumentFile; nothing is written back to the file.
        /// </summary>
        public bool Close(bool saveModified)
        {
            Application.Documents.Erase(this);
            return true;
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class FileNotFoundException : ApplicationException { public FileNotFoundException(string message = null) : base(message) { } }
    public class CorruptModelException : ApplicationException { public CorruptModelException(string message = null) : base(message) { } }
}
