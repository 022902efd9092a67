// Stand-in for the Revit API (Autodesk.Revit.DB views, sheets, printing, export, materials, enums): plain types holding what is put in them.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        public View() { Category = new Category(BuiltInCategory.OST_Views); }
        public ViewType ViewType { get; set; }
        public bool IsTemplate { get; set; }
        public bool CanBePrinted { get; set; } = true;
        public Level GenLevel { get; set; }
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public BoundingBoxUV Outline { get; set; } = new BoundingBoxUV();
        public int Scale { get; set; } = 100;
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Architectural;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public ICollection<ElementId> Filters { get; } = new List<ElementId>();
        public ICollection<ElementId> HiddenCategories { get; } = new HashSet<ElementId>();
        public ICollection<ElementId> GetFilters() => Filters;
        public bool GetCategoryHidden(ElementId categoryId) => HiddenCategories.Contains(categoryId);
        /// <summary>
        /// Always a fresh, default OverrideGraphicSettings in this stub, whatever element is asked
        /// for; Revit returns the overrides set on that element in the view.
        /// </summary>
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) => new OverrideGraphicSettings();
        // Stand-in only: the overrides set per filter.
        public IDictionary<ElementId, OverrideGraphicSettings> FilterOverrides { get; } = new Dictionary<ElementId, OverrideGraphicSettings>();
        public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId)
            => FilterOverrides.TryGetValue(filterElementId, out var settings) ? settings : new OverrideGraphicSettings();
        /// <summary>
        /// Likewise a fresh default whatever the category, whereas Revit returns the overrides set
        /// on that category in this view.
        /// </summary>
        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) => new OverrideGraphicSettings();
        // Temporary hide/isolate: null while no isolation is on.
        HashSet<ElementId> isolated;
        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) { isolated = new HashSet<ElementId>(elementIds); }
        public void DisableTemporaryViewMode(TemporaryViewMode mode) { if (mode == TemporaryViewMode.TemporaryHideIsolate) isolated = null; }
        public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode mode, ElementId elementId)
            => mode != TemporaryViewMode.TemporaryHideIsolate || isolated == null || isolated.Contains(elementId);
    }

    public class ViewPlan : View
    {
        public PlanViewRange ViewRange { get; set; } = new PlanViewRange();
        public PlanViewRange GetViewRange() => ViewRange;
    }

    public class PlanViewRange
    {
        readonly Dictionary<PlanViewPlane, double> offsets = new Dictionary<PlanViewPlane, double>();
        public double GetOffset(PlanViewPlane planViewPlane) => offsets.TryGetValue(planViewPlane, out var o) ? o : 0;
        public void SetOffset(PlanViewPlane planViewPlane, double offset) { offsets[planViewPlane] = offset; }
    }

    public class View3D : View
    {
        ViewOrientation3D orientation = new ViewOrientation3D(XYZ.Zero, XYZ.BasisZ, XYZ.BasisY);
        /// <summary>
        /// Adds the view without checking the type id; Revit throws an ArgumentException when the
        /// id is not a three-dimensional view family type.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
            => document.Add(new View3D { ViewType = ViewType.ThreeD, TypeId = viewFamilyTypeId });
        public ViewOrientation3D GetOrientation() => orientation;
        public void SetOrientation(ViewOrientation3D newViewOrientation3D) { orientation = newViewOrientation3D; }
    }

    public class ViewOrientation3D
    {
        /// <summary>
        /// Takes any three vectors here; Revit's constructor throws when the up and forward
        /// directions are not perpendicular.
        /// </summary>
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class ViewFamilyType : ElementType { public ViewFamily ViewFamily { get; set; } }
    public class ViewSchedule : View { }

    public class ViewSheet : View
    {
        public string SheetNumber { get; set; } = "";
        public ISet<ElementId> Viewports { get; } = new HashSet<ElementId>();
        public ISet<ElementId> GetAllViewports() => Viewports;
    }

    public class Viewport : Element
    {
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public ViewportRotation Rotation { get; set; }
        public Outline BoxOutline { get; set; } = new Outline(XYZ.Zero, XYZ.Zero);
        public Outline GetBoxOutline() => BoxOutline;
    }

    public class ViewSheetSet : Element { public ViewSet Views { get; set; } = new ViewSet(); }

    public class PrintManager
    {
        internal PrintManager(Document document) { PrintSetup = new PrintSetup(document); }
        public PrintRange PrintRange { get; set; }
        public PrintSetup PrintSetup { get; }
        public ViewSheetSetting ViewSheetSetting { get; } = new ViewSheetSetting();
        public void Apply() { }
    }

    // The parameters of a print setting are edited in place, so Save has nothing left to write.
    public class PrintSetup
    {
        readonly Document document;
        internal PrintSetup(Document document) { this.document = document; }
        public InSessionPrintSetting InSession { get; } = new InSessionPrintSetting();
        public IPrintSetting CurrentPrintSetting { get; set; }

        // Saves a copy of the current setting as a new PrintSetting element, which becomes current.
        public bool SaveAs(string newName)
        {
            var from = (CurrentPrintSetting ?? InSession).PrintParameters;
            var saved = document.Add(new PrintSetting { Name = newName });
            saved.PrintParameters.PaperPlacement = from.PaperPlacement;
            saved.PrintParameters.ZoomType = from.ZoomType;
            CurrentPrintSetting = saved;
            return true;
        }

        public bool Save() => true;
    }

    public interface IPrintSetting { PrintParameters PrintParameters { get; } }
    public class InSessionPrintSetting : IPrintSetting { public PrintParameters PrintParameters { get; } = new PrintParameters(); }
    public class PrintSetting : Element, IPrintSetting { public PrintParameters PrintParameters { get; } = new PrintParameters(); }

    public class PrintParameters
    {
        public PaperPlacementType PaperPlacement { get; set; }
        public ZoomType ZoomType { get; set; }
    }

    public class ViewSheetSetting
    {
        public ViewSheetSet CurrentViewSheetSet { get; set; } = new ViewSheetSet();
        /// <summary>
        /// Reports success and stores nothing in this stub, while Revit saves the current view
        /// sheet set under the new name.
        /// </summary>
        public bool SaveAs(string newName) => true;
    }

    public class SaveAsOptions { public bool OverwriteExistingFile { get; set; } }

    public class DWFXExportOptions
    {
        public bool CropBoxVisible { get; set; }
        public bool ExportingAreas { get; set; }
        public bool ExportObjectData { get; set; }
        public DWFImageFormat ImageFormat { get; set; }
        public bool StopOnError { get; set; }
        public bool PortraitLayout { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
    }

    public class ImageExportOptions
    {
        public int PixelSize { get; set; }
        public string FilePath { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ExportRange ExportRange { get; set; }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// Always true here; in Revit a Color can be invalid (Color.InvalidColorValue), and then
        /// IsValid is false.
        /// </summary>
        public bool IsValid => true;
    }

    public class Material : Element
    {
        public Color Color { get; set; }
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public int Smoothness { get; set; }
    }

    public class GraphicsStyle : Element { public Category GraphicsStyleCategory { get; set; } }

    public class FillPattern { public bool IsSolidFill { get; set; } }
    public class FillPatternElement : Element
    {
        public FillPattern FillPattern { get; set; } = new FillPattern();
        public FillPattern GetFillPattern() => FillPattern;
    }

    public class OverrideGraphicSettings
    {
        /// <summary>
        /// Always true in this stub; in Revit IsValidObject turns false once the object can no
        /// longer be used, such as after disposal.
        /// </summary>
        public bool IsValidObject => true;
        /// <summary>
        /// Null until set in this stub, whereas Revit gives an invalid Color when no projection
        /// fill colour is overridden.
        /// </summary>
        public Color ProjectionFillColor { get; set; }
        public bool IsProjectionFillPatternVisible { get; set; } = true;
        public ElementId ProjectionFillPatternId { get; set; } = ElementId.InvalidElementId;
        public int Transparency { get; set; }
    }

    public class FilterRule
    {
        // Stand-in only: the test the rule makes of an element.
        public Func<Element, bool> Test { get; set; }
        public bool ElementPasses(Element element) => Test != null && Test(element);
    }

    public class ParameterFilterElement : Element
    {
        public ICollection<ElementId> Categories { get; } = new List<ElementId>();
        public IList<FilterRule> Rules { get; } = new List<FilterRule>();
        public ICollection<ElementId> GetCategories() => Categories;
        public IList<FilterRule> GetRules() => Rules;
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public enum RenderNodeAction { Proceed, Skip }
    public class RenderNode { }
    public class ViewNode : RenderNode { public int LevelOfDetail { get; set; } }
    public class FaceNode : RenderNode { }
    public class RPCNode : RenderNode { }
    public class LightNode : RenderNode { }
    public class MaterialNode : RenderNode { public ElementId MaterialId { get; set; } = ElementId.InvalidElementId; }
    public class InstanceNode : RenderNode { public Transform Transform { get; set; } = Transform.Identity; public Transform GetTransform() => Transform; }
    public class LinkNode : RenderNode { public Transform Transform { get; set; } = Transform.Identity; public Transform GetTransform() => Transform; }

    public class PolymeshFacet { public int V1 { get; set; } public int V2 { get; set; } public int V3 { get; set; } }

    public class PolymeshTopology
    {
        public List<XYZ> Points { get; } = new List<XYZ>();
        public List<PolymeshFacet> Facets { get; } = new List<PolymeshFacet>();
        public int NumberOfPoints => Points.Count;
        public int NumberOfFacets => Facets.Count;
        public XYZ GetPoint(int index) => Points[index];
        public PolymeshFacet GetFacet(int index) => Facets[index];
    }

    public enum ViewType { Undefined, FloorPlan, EngineeringPlan, AreaPlan, CeilingPlan, Elevation, Section, Detail, ThreeD, DrawingSheet, Walkthrough, Rendering }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan }
    public enum TemporaryViewMode { RevealHiddenElements, TemporaryHideIsolate, WorksharingDisplay, RevealConstraints, TemporaryViewProperties }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum ViewportRotation { None, Clockwise, Counterclockwise }
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, ViewDepthPlane }
    public enum PrintRange { Current, Select }
    public enum PaperPlacementType { Center, LowerLeft }
    public enum ZoomType { FitToPage, Zoom }
    public enum ExportPaperFormat { Default, Custom, E0, E1 }
    public enum DWFImageFormat { Lossless, JPEG }
    public enum ImageFileType { PNG }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ExportRange { CurrentView }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum FitDirectionType { Horizontal, Vertical }

    public enum BuiltInCategory
    {
        OST_Doors = -2000023, OST_Views = -2000279, OST_TitleBlocks = -2000280, OST_ProjectInformation = -2003101,
        OST_RvtLinks = -2001352, OST_LightingFixtures = -2001120, OST_LightingDevices = -2008087, OST_LightingFixtureSource = -2001140,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ROOM_PHASE = -1006000, DESIGN_OPTION_METADATA_OPTION_REFERENCE = -1006001, GENERIC_REFERENCE_TYPE = -1006002,
        FAMILY_WIDTH_PARAM = -1006003, SHEET_WIDTH = -1006004, SHEET_HEIGHT = -1006005,
    }

    public enum BuiltInParameterGroup { INVALID = -1, PG_DATA = -5000100 }

    // Values above 100 are the discipline-specific types that carry display units.
    public enum ParameterType { Invalid, Text, Integer, Number, Length, Area, Volume, Angle, URL, Material, YesNo, Force, LinearForce, AreaForce, Moment }
    public enum UnitType { UT_Undefined = -2, UT_Length = 0, UT_Area, UT_Volume }
    public enum DisplayUnitType { DUT_UNDEFINED = -2, DUT_METERS = 0, DUT_SQUARE_METERS = 13, DUT_CUBIC_METERS = 20 }
}

namespace Autodesk.Revit
{
    // Declared here rather than in Autodesk.Revit.DB: the add-in's WPF files import Autodesk.Revit.DB next to System.Windows
    // and name System.Windows.Visibility unqualified, while DC3Writer reaches this one through "using Autodesk.Revit;".
    public enum Visibility { Visible, Invisible }
}
