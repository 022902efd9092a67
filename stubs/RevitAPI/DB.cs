// Stand-in for the Revit API (Autodesk.Revit.DB): a document holding elements by id, collectors and filters over them, transactions and parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public int IntegerValue { get; }
        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInCategory id) { IntegerValue = (int)id; }
        public ElementId(BuiltInParameter id) { IntegerValue = (int)id; }
        public static ElementId InvalidElementId => new ElementId(-1);
        public bool Equals(ElementId other) => !(other is null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString(CultureInfo.InvariantCulture);
    }

    // Elements are built with their stand-in constructors and put into a Document with Document.Add.
    public class Element
    {
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public string UniqueId { get; set; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public DesignOption DesignOption { get; set; }
        public Location Location { get; set; }
        /// <summary>
        /// This stays true even after Document.Delete has removed the element. In Revit it turns
        /// false once the element is deleted.
        /// </summary>
        public bool IsValidObject => true;
        // Stand-in only: what GetTypeId, get_Geometry and get_BoundingBox return.
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public GeometryElement Geometry { get; set; }
        public BoundingBoxXYZ BoundingBox { get; set; }
        public ParameterSet Parameters { get; } = new ParameterSet();
        public ParameterMap ParametersMap
        {
            get
            {
                var map = new ParameterMap();
                foreach (Parameter p in Parameters)
                    if (!map.Contains(p.Definition.Name)) map.Insert(p.Definition.Name, p);
                return map;
            }
        }
        public Parameter get_Parameter(BuiltInParameter parameterId)
            => Parameters.Cast<Parameter>().FirstOrDefault(p => (p.Definition as InternalDefinition)?.BuiltInParameter == parameterId);
        public ElementId GetTypeId() => TypeId;
        public GeometryElement get_Geometry(Options options) => Geometry;
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
    }

    public class ElementType : Element { }

    public partial class Document
    {
        readonly Dictionary<ElementId, Element> elements = new Dictionary<ElementId, Element>();
        int nextId = 1;
        internal Transaction OpenTransaction;
        readonly Dictionary<ElementId, Document> familyDocuments = new Dictionary<ElementId, Document>();

        // Stand-in only: an empty document; the host program or a test fills it with Add.
        public Document(Autodesk.Revit.ApplicationServices.Application application = null)
        {
            Application = application ?? new Autodesk.Revit.ApplicationServices.Application();
            Application.Documents.Insert(this);
            PrintManager = new PrintManager(this);
        }

        // Stand-in only: puts an element into the document, giving it the next free id (unless it has one) and a UniqueId.
        public T Add<T>(T element) where T : Element
        {
            if (element.Id == ElementId.InvalidElementId)
            {
                while (elements.ContainsKey(new ElementId(nextId))) nextId++;
                element.Id = new ElementId(nextId++);
            }
            element.Document = this;
            if (element.UniqueId == null) element.UniqueId = Guid.NewGuid().ToString() + "-" + element.Id.IntegerValue.ToString("x8");
            elements[element.Id] = element;
            return element;
        }

        internal IEnumerable<Element> Elements => elements.Values;

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public string Title { get; set; } = "";
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; set; }
        public View ActiveView { get; set; }
        public ProjectInfo ProjectInformation => elements.Values.OfType<ProjectInfo>().FirstOrDefault();
        public Settings Settings { get; } = new Settings();
        public BindingMap ParameterBindings { get; } = new BindingMap();
        public PrintManager PrintManager { get; }
        public Units Units { get; set; } = new Units();
        public FamilyManager FamilyManager { get; } = new FamilyManager();

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id, out var e) ? e : null;
        /// <summary>
        /// This removes only the given element and needs no open transaction. Revit requires a
        /// transaction, also deletes the elements that depend on the element, and returns all of
        /// their ids.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId elementId) => elements.Remove(elementId) ? new List<ElementId> { elementId } : new List<ElementId>();
        public Units GetUnits() => Units;
        /// <summary>
        /// The body is empty, so nothing is recomputed. In Revit this call updates the model after
        /// changes.
        /// </summary>
        public void Regenerate() { }

        // Opens the family's own document; the first call makes an empty family document that the host or a test may fill.
        public Document EditFamily(Family loadedFamily)
        {
            if (!familyDocuments.TryGetValue(loadedFamily.Id, out var doc))
                familyDocuments[loadedFamily.Id] = doc = new Document(Application) { IsFamilyDocument = true, Title = loadedFamily.Name };
            return doc;
        }

        public ProjectLocation ActiveProjectLocation { get; set; } = new ProjectLocation();

        // Writes (or overwrites) <folder>/<name>.dwfx as a plain package: one entry per view, holding its name, number and id.
        // Entries carry a fixed time, so unchanged views export the same bytes.
        public bool Export(string folder, string name, ViewSet views, DWFXExportOptions options)
        {
            string path = System.IO.Path.Combine(folder, name.EndsWith(".dwfx", StringComparison.OrdinalIgnoreCase) ? name : name + ".dwfx");
            System.IO.File.Delete(path);
            using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
                foreach (View v in views)
                {
                    var entry = zip.CreateEntry("view" + v.Id.IntegerValue + ".xml");
                    entry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using (var w = new System.IO.StreamWriter(entry.Open()))
                        new System.Xml.Linq.XElement("View", new System.Xml.Linq.XAttribute("Name", v.Name), new System.Xml.Linq.XAttribute("Number", (v as ViewSheet)?.SheetNumber ?? ""),
                            new System.Xml.Linq.XAttribute("UniqueId", v.UniqueId), new System.Xml.Linq.XAttribute("Type", v.ViewType)).Save(w);
                }
            return true;
        }
        // No renderer: writes a blank white image of PixelSize square where Revit writes the view's
        // picture, at FilePath with the extension of the asked file type.
        public void ExportImage(ImageExportOptions options)
        {
            using (var image = new System.Drawing.Bitmap(options.PixelSize, options.PixelSize))
            {
                using (var g = System.Drawing.Graphics.FromImage(image))
                    g.Clear(System.Drawing.Color.White);
                // The bytes are always PNG, even when the extension names another format. Revit
                // writes the file in the format that was asked for.
                image.Save(System.IO.Path.ChangeExtension(options.FilePath, "." + options.HLRandWFViewsFileType.ToString().ToLowerInvariant()), System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        /// <summary>
        /// No file is written; only PathName changes. Revit saves the document to the given path.
        /// </summary>
        public void SaveAs(string filepath, SaveAsOptions options) { PathName = filepath; }
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Categories
    {
        readonly Dictionary<BuiltInCategory, Category> map = new Dictionary<BuiltInCategory, Category>();
        public Category this[BuiltInCategory categoryId] => map.TryGetValue(categoryId, out var c) ? c : map[categoryId] = new Category(categoryId);
    }

    public class Category
    {
        // Stand-in only: a category named after its built-in value.
        public Category(BuiltInCategory builtInCategory) { Id = new ElementId(builtInCategory); Name = builtInCategory.ToString(); }
        public ElementId Id { get; }
        public string Name { get; set; }
        public Material Material { get; set; }
        public bool AllowsVisibilityControl { get; set; } = true;
        /// <summary>
        /// The view argument is ignored here. Revit answers for the given view.
        /// </summary>
        public bool get_AllowsVisibilityControl(View view) => AllowsVisibilityControl;
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        readonly Type type; readonly bool inverted;
        public ElementClassFilter(Type type, bool inverted = false) { this.type = type; this.inverted = inverted; }
        public override bool PassesFilter(Element element) => type.IsInstanceOfType(element) != inverted;
    }

    public class ElementCategoryFilter : ElementFilter
    {
        readonly ElementId categoryId; readonly bool inverted;
        public ElementCategoryFilter(BuiltInCategory category, bool inverted = false) { categoryId = new ElementId(category); this.inverted = inverted; }
        public override bool PassesFilter(Element element) => (element.Category?.Id == categoryId) != inverted;
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        readonly bool inverted;
        public ElementIsElementTypeFilter(bool inverted = false) { this.inverted = inverted; }
        public override bool PassesFilter(Element element) => (element is ElementType) != inverted;
    }

    public class LogicalOrFilter : ElementFilter
    {
        readonly ElementFilter[] filters;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { filters = new[] { filter1, filter2 }; }
        public override bool PassesFilter(Element element) => filters.Any(f => f.PassesFilter(element));
    }

    // Filters narrow this collector in place; a collector made for a view holds the elements owned by that view
    // and the model elements (not types, not views) on the view's level.
    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> source;
        readonly List<ElementFilter> filters = new List<ElementFilter>();

        public FilteredElementCollector(Document document) { source = document.Elements; }

        /// <summary>
        /// Revit fills a view collector with the elements visible in that view. It does not choose
        /// them by owner view and level as this collector does.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View;
            var level = view?.GenLevel?.Id;
            source = document.Elements.Where(e => e.OwnerViewId == viewId
                || (e.OwnerViewId == ElementId.InvalidElementId && !(e is ElementType) && !(e is View)
                    && (level == null || e.LevelId == ElementId.InvalidElementId || e.LevelId == level)));
        }

        public FilteredElementCollector WherePasses(ElementFilter filter) { filters.Add(filter); return this; }
        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector WhereElementIsElementType() => WherePasses(new ElementIsElementTypeFilter());
        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementIsElementTypeFilter(true));

        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            source = this.Union(other).ToList();
            filters.Clear();
            return this;
        }

        public IList<Element> ToElements() => this.ToList();
        public IEnumerator<Element> GetEnumerator() => source.Where(e => filters.All(f => f.PassesFilter(e))).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Transaction : IDisposable
    {
        readonly Document document;
        TransactionStatus status = TransactionStatus.Uninitialized;
        public Transaction(Document document, string name) { this.document = document; Name = name; }
        public string Name { get; }

        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized || document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is already started.");
            document.OpenTransaction = this;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        /// <summary>
        /// Neither commit nor roll-back touches the document here. Elements added or parameters set
        /// inside a rolled-back transaction therefore stay, whereas Revit undoes them.
        /// </summary>
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        TransactionStatus End(TransactionStatus to)
        {
            if (status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            document.OpenTransaction = null;
            return status = to;
        }

        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public class Parameter
    {
        object value;

        // Stand-in only: a parameter whose storage type follows the value (string, double, int, ElementId; null is None).
        public Parameter(Definition definition, object value)
        {
            Definition = definition;
            Id = definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID ? new ElementId(d.BuiltInParameter) : ElementId.InvalidElementId;
            StorageType = value is string ? StorageType.String : value is double ? StorageType.Double : value is int ? StorageType.Integer
                : value is ElementId ? StorageType.ElementId : StorageType.None;
            this.value = value;
        }

        // Stand-in only: a built-in parameter or, with BuiltInParameter.INVALID, a named one.
        public Parameter(string name, object value, BuiltInParameter builtInParameter = BuiltInParameter.INVALID)
            : this(new InternalDefinition { Name = name, BuiltInParameter = builtInParameter }, value) { }

        public Definition Definition { get; }
        public ElementId Id { get; set; }
        public StorageType StorageType { get; }
        public bool HasValue => value != null;
        public bool IsReadOnly { get; set; }
        public DisplayUnitType DisplayUnitType { get; set; }
        // Stand-in only: the text AsValueString gives; without it the value is written in the invariant culture.
        public string ValueString { get; set; }

        public string AsString() => StorageType == StorageType.String ? (string)value : null;
        public double AsDouble() => StorageType == StorageType.Double ? (double)value : 0;
        public int AsInteger() => StorageType == StorageType.Integer ? (int)value : 0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (ElementId)value : ElementId.InvalidElementId;
        public string AsValueString() => ValueString ?? (value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
        /// <summary>
        /// The format options are ignored. Revit formats the value with them.
        /// </summary>
        public string AsValueString(FormatOptions formatOptions) => AsValueString();

        public bool Set(string v) => Store(StorageType.String, v);
        public bool Set(double v) => Store(StorageType.Double, v);
        public bool Set(int v) => Store(StorageType.Integer, v);
        public bool Set(ElementId v) => Store(StorageType.ElementId, v);
        bool Store(StorageType type, object v)
        {
            // This works without an open transaction. Revit refuses parameter changes made outside
            // one.
            if (IsReadOnly || type != StorageType) return false;
            value = v; ValueString = null;
            return true;
        }
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public abstract class Definition
    {
        public string Name { get; set; }
        public ParameterType ParameterType { get; set; }
        public UnitType UnitType { get; set; }
    }

    public class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
        public bool IsValidObject => true;
        public bool VariesAcrossGroups { get; private set; }
        public void SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups) { VariesAcrossGroups = allowVaryBetweenGroups; }
    }

    public class ExternalDefinition : Definition
    {
        public Guid GUID { get; set; }
        public bool Visible { get; set; }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ParameterType type) { Name = name; Type = type; }
        public string Name { get; }
        public ParameterType Type { get; }
        public bool Visible { get; set; } = true;
        public Guid GUID { get; set; }
    }

    public class DefinitionFile
    {
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }

    public class DefinitionGroups
    {
        readonly List<DefinitionGroup> groups = new List<DefinitionGroup>();
        public DefinitionGroup this[string name] => groups.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name) { var g = new DefinitionGroup(name); groups.Add(g); return g; }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class Definitions
    {
        readonly List<Definition> list = new List<Definition>();
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            // The new definition is kept only in memory. Revit also writes it to the shared
            // parameter file.
            var d = new ExternalDefinition { Name = options.Name, ParameterType = options.Type, Visible = options.Visible, GUID = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID };
            list.Add(d);
            return d;
        }
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        public CategorySet Categories { get; set; } = new CategorySet();
    }

    public class InstanceBinding : ElementBinding { public InstanceBinding(CategorySet categories) { Categories = categories; } }
    public class TypeBinding : ElementBinding { public TypeBinding(CategorySet categories) { Categories = categories; } }

    // Holds definitions and their bindings in insertion order.
    public class BindingMap : IEnumerable
    {
        internal readonly List<KeyValuePair<Definition, Binding>> Items = new List<KeyValuePair<Definition, Binding>>();
        public bool Contains(Definition key) => Items.Any(i => i.Key == key);
        public bool Insert(Definition key, Binding item) => Insert(key, item, BuiltInParameterGroup.INVALID);
        /// <summary>
        /// The parameter group is ignored here. In Revit it decides the group the parameter appears
        /// under.
        /// </summary>
        public bool Insert(Definition key, Binding item, BuiltInParameterGroup parameterGroup)
        {
            if (Contains(key)) return false;
            Items.Add(new KeyValuePair<Definition, Binding>(key, item));
            return true;
        }
        public bool ReInsert(Definition key, Binding item)
        {
            int i = Items.FindIndex(x => x.Key == key);
            if (i < 0) return false;
            Items[i] = new KeyValuePair<Definition, Binding>(key, item);
            return true;
        }
        public bool Remove(Definition key) => Items.RemoveAll(i => i.Key == key) > 0;
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(this);
        public IEnumerator GetEnumerator() => Items.Select(i => i.Value).GetEnumerator();
    }

    public class DefinitionBindingMapIterator
    {
        readonly BindingMap map; int index = -1;
        internal DefinitionBindingMapIterator(BindingMap map) { this.map = map; }
        public bool MoveNext() => ++index < map.Items.Count;
        public void Reset() { index = -1; }
        public Definition Key => map.Items[index].Key;
        public object Current => map.Items[index].Value;
    }

    // The Revit sets: an ordered collection that holds each item once.
    public class APIObjectSet<T> : IEnumerable
    {
        internal readonly List<T> Items = new List<T>();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public bool Insert(T item) { if (Items.Contains(item)) return false; Items.Add(item); return true; }
        public bool Erase(T item) => Items.Remove(item);
        public bool Contains(T item) => Items.Contains(item);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class ParameterSet : APIObjectSet<Parameter> { }
    public class CategorySet : APIObjectSet<Category> { }
    public class ViewSet : APIObjectSet<View> { }
    public class ElementSet : APIObjectSet<Element> { }
    public class FaceArray : APIObjectSet<Face> { }

    public class ConnectorSet : APIObjectSet<Connector>
    {
        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(Items);
    }

    public class ConnectorSetIterator
    {
        readonly List<Connector> items; int index = -1;
        internal ConnectorSetIterator(List<Connector> items) { this.items = items; }
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
        public object Current => items[index];
    }

    public class ParameterMap : IEnumerable
    {
        readonly List<KeyValuePair<string, Parameter>> items = new List<KeyValuePair<string, Parameter>>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public bool Contains(string key) => items.Any(i => i.Key == key);
        public Parameter this[string key] => items.First(i => i.Key == key).Value;
        public bool Insert(string key, Parameter item) { if (Contains(key)) return false; items.Add(new KeyValuePair<string, Parameter>(key, item)); return true; }
        public ParameterMapIterator ForwardIterator() => new ParameterMapIterator(items);
        public IEnumerator GetEnumerator() => items.Select(i => i.Value).GetEnumerator();
    }

    public class ParameterMapIterator
    {
        readonly List<KeyValuePair<string, Parameter>> items; int index = -1;
        internal ParameterMapIterator(List<KeyValuePair<string, Parameter>> items) { this.items = items; }
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
        public string Key => items[index].Key;
        public object Current => items[index].Value;
    }

    public class Units
    {
        readonly Dictionary<UnitType, FormatOptions> options = new Dictionary<UnitType, FormatOptions>();
        public FormatOptions GetFormatOptions(UnitType unitType) => options.TryGetValue(unitType, out var f) ? f : new FormatOptions();
        public void SetFormatOptions(UnitType unitType, FormatOptions options) { this.options[unitType] = options; }
    }

    public class FormatOptions
    {
        public FormatOptions() { UseDefault = true; }
        public FormatOptions(DisplayUnitType displayUnits, double accuracy) { DisplayUnits = displayUnits; Accuracy = accuracy; }
        public DisplayUnitType DisplayUnits { get; set; }
        public double Accuracy { get; set; }
        public bool UseDefault { get; set; }
        public bool UseDigitGrouping { get; set; }
    }

    public abstract class Location { }
    public class LocationPoint : Location { public XYZ Point { get; set; } }

    public class ProjectInfo : Element { }

    public class ProjectLocation : Element
    {
        // Stand-in only: the position of the project's origin; GetProjectPosition gives it for any point.
        public ProjectPosition Position { get; set; } = new ProjectPosition(0, 0, 0, 0);
        public ProjectPosition GetProjectPosition(XYZ point) => Position;
    }

    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle) { EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle; }
        public double EastWest { get; }
        public double NorthSouth { get; }
        public double Elevation { get; }
        public double Angle { get; }
    }
    public class Level : Element { public double Elevation { get; set; } public double ProjectElevation { get; set; } }
    public class Phase : Element { }
    public class DesignOption : Element { }
    public class HostObject : Element { }

    public class SpatialElement : Element
    {
        public double Area { get; set; }
        public string Number { get; set; }
        public Level Level => Document?.GetElement(LevelId) as Level;
        // Stand-in only: what GetBoundarySegments returns.
        public IList<IList<BoundarySegment>> BoundarySegments { get; set; } = new List<IList<BoundarySegment>>();
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => BoundarySegments;
    }

    public class Area : SpatialElement
    {
        public AreaScheme AreaScheme { get; set; }
    }

    public class AreaScheme : Element { public bool IsGrossBuildingArea { get; set; } }

    public class Family : Element
    {
        public bool IsInPlace { get; set; }
        public bool IsEditable { get; set; } = true;
    }

    public class FamilySymbol : ElementType { public Family Family { get; set; } }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
        public bool Invisible { get; set; }
        public bool Mirrored { get; set; }
        public MEPModel MEPModel { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTransform() => Transform;
    }

    public class FamilyManager
    {
        readonly List<FamilyParameter> parameters = new List<FamilyParameter>();
        public FamilyParameter get_Parameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);
        /// <summary>
        /// The parameter group and isInstance are ignored, and no transaction or family document is
        /// needed. Revit uses both arguments and requires a transaction in a family document.
        /// </summary>
        public FamilyParameter AddParameter(string parameterName, BuiltInParameterGroup parameterGroup, ParameterType parameterType, bool isInstance)
        {
            var p = new FamilyParameter(new InternalDefinition { Name = parameterName, ParameterType = parameterType });
            parameters.Add(p);
            return p;
        }
    }

    public class FamilyParameter
    {
        internal FamilyParameter(Definition definition) { Definition = definition; }
        public Definition Definition { get; }
    }

    public class CurveElement : Element { public Curve GeometryCurve { get; set; } }
    public class SymbolicCurve : CurveElement { }

    public class ReferencePlane : Element
    {
        public XYZ BubbleEnd { get; set; }
        public XYZ Normal { get; set; }
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, BubbleEnd);
    }

    public class RevitLinkType : ElementType { }

    public class MEPModel { public ConnectorManager ConnectorManager { get; set; } }
    public class ConnectorManager { public ConnectorSet Connectors { get; } = new ConnectorSet(); }
    public class Connector { public MEPSystem MEPSystem { get; set; } }
    public class MEPSystem : Element { }
    public class MEPSystemType : ElementType { public ElementId MaterialId { get; set; } = ElementId.InvalidElementId; }

    public class ExportUtils
    {
        // A Guid taken from the element's UniqueId, so the same element always gives the same id.
        public static Guid GetExportId(Document document, ElementId elementId)
        {
            var uid = document.GetElement(elementId)?.UniqueId ?? elementId.ToString();
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(uid)));
        }
    }
}
