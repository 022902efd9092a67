using Calbedex.Shared.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Calbedex.Shared.Geometry3D;
using Color = System.Drawing.Color;
using Point = System.Windows.Point;

namespace RevitPlugin
{
    /// <summary>
    /// Reads a sheet's viewports and maps each one's paper area onto model coordinates.
    /// </summary>
    public class SheetHelper
    {
        /// <summary>
        /// Plans looking down need ViewDirection.Z above 0.99, i.e. within about 8 degrees of
        /// vertical, and a generating level. Elevations, sections and details qualify regardless of
        /// direction.
        /// </summary>
        internal static bool IsMappableViewport(View v)
        {
            if (v.ViewDirection.Z > 0.99 && v.GenLevel != null) // plan from above and gen level
            {
                return true;
            }

            return v.ViewType == ViewType.Elevation || v.ViewType == ViewType.Section || v.ViewType == ViewType.Detail;
        }

        /// <summary>
        /// Lists sheet viewports with their views, mappable or not. PaperArea stays -1 unless
        /// sorting is requested and there are at least two entries.
        /// </summary>
        public static List<ViewportSimple> GetViewportsSimple(ViewSheet sheet, bool sortbyarea = false)
        {
            var vpcleansimplelist = new List<ViewportSimple>();
            var allVpIds = sheet.GetAllViewports().ToArray();
            foreach (var vpId in allVpIds)
            {
                var vp = sheet.Document.GetElement(vpId) as Viewport;
                if (vp == null) continue;

                var viewportView = sheet.Document.GetElement(vp.ViewId) as View;
                if (viewportView == null) continue;
                // Exact type checks: plain View and ViewSchedule are skipped, while any other View
                // subclass stays.
                if (viewportView.GetType() == typeof(View) || viewportView.GetType() == typeof(ViewSchedule)) continue;
                bool viewMappable = IsMappableViewport(viewportView);

                var item = new ViewportSimple { Viewport = vp, ElementID = vp.Id.IntegerValue, Mappable = viewMappable, PaperArea = -1, View=viewportView };
                vpcleansimplelist.Add(item);
            }

            if (vpcleansimplelist.Count > 1 && sortbyarea)
            {
                foreach (var vpcleansimple in vpcleansimplelist)
                {
                    var o = vpcleansimple.Viewport.GetBoxOutline();
                    // box, left lower, right upper corner
                    var diag = o.MaximumPoint - o.MinimumPoint;
                    // Squared diagonal of the box in sheet feet, used only for ordering. A 2 by 1
                    // ft box gives 5.
                    vpcleansimple.PaperArea = diag.X * diag.X + diag.Y * diag.Y;
                }

                // Mappable viewports first, then largest PaperArea first.
                vpcleansimplelist.Sort(
                    (x, y) =>
                    {
                        int mappable = y.Mappable.CompareTo(x.Mappable);
                        return mappable != 0 ? mappable : y.PaperArea.CompareTo(x.PaperArea);
                    }
                    );
            }

            return vpcleansimplelist;
        }

        /// <summary>
        /// Affine map from sheet to model for one viewport. All vectors are stored in the permuted
        /// axis order used by GetViewports.
        /// </summary>
        public class ViewportInfo
        {
            public Viewport VP;

            /// <summary>
            /// The Revit view that the viewport represents on the sheet
            /// </summary>
            public View Target;

            public bool Selected;
            /// <summary>
            /// UV of the viewport bounding box min corner in view coordinates, in meters
            /// </summary>
            public UV Min;

            /// <summary>
            /// UV of the viewport bounding box max corner in view coordinates, in meters
            /// </summary>
            public UV Max;

            /// <summary>
            /// XYZ of the corner that Min corresponds to in sheet coordinates, in meters.
            /// </summary>
            public XYZ Origin;

            /// <summary>
            /// XYZ of the direction that U maps to in sheet coordinates, including the scale factor, in meters.
            /// </summary>
            public XYZ UVec;

            /// <summary>
            /// XYZ of the direction that V maps to in sheet coordinates, including the scale factor, in meters.
            /// </summary>
            public XYZ VVec;

            /// <summary>
            /// Sheet area in square meters of the inset box, used to pick the alignment viewport.
            /// </summary>
            public double GetArea()
            {
                return (Max.U - Min.U) * (Max.V - Min.V);
            }

            public System.Xml.Linq.XElement GetXml(byte[] salt, Double3 project2Dbe)
            {
                var xml = new System.Xml.Linq.XElement("Viewport");
                xml.SetAttributeValue("min", MathUtils.GetPoint(Min));
                xml.SetAttributeValue("max", MathUtils.GetPoint(Max));
                xml.SetAttributeValue("name", XmlUtilities.MakeXmlSafe(Target.Name));
                xml.SetAttributeValue("guid", Target.UniqueId);
                // Only the origin is shifted by project2Dbe. UVec and VVec are directions and stay
                // unshifted.
                xml.SetAttributeValue("origin", MathUtils.GetPoint(Origin + project2Dbe.ToXYZ()));
                xml.SetAttributeValue("uvec", MathUtils.GetPoint(UVec));
                xml.SetAttributeValue("vvec", MathUtils.GetPoint(VVec));
                // The attribute is written only for the selected viewport, never as false.
                if (Selected)
                {
                    xml.SetAttributeValue("selected", Selected);
                }

                return xml;
            }
        }

        public class ViewportSimple
        {
            public Viewport Viewport;
            public View View;
            public int ElementID;
            public bool Mappable;
            public double PaperArea;
        }

        /// <summary>
        /// Returns the mappable viewports of the sheet together with their alignment to the model.
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="sheetbb">Optional boundingbox that will be filled with the Min and Max in paper sizes</param>
        public static List<ViewportInfo> GetViewports(ViewSheet sheet, BoundingBoxUV sheetbb = null)
        {
            // Only mappable viewports are returned, in the order given by sheet.GetAllViewports.
            var viewports = new List<ViewportInfo>();
            var vpCounter = 0;
            foreach (var vpId in sheet.GetAllViewports())
            {
                var vp = sheet.Document.GetElement(vpId) as Viewport;
                if (vp == null) continue;

                var view = sheet.Document.GetElement(vp.ViewId) as View;

                if (view == null || !IsMappableViewport(view))
                {
                    continue;
                }

                var outline = vp.GetBoxOutline();
                // Convert box to match viewbox size of target view i.e. perspective/uniformly zoomed out so all points of the view are within,
                // which it isn't by default (oddly)
                var min = new UV(outline.MinimumPoint.X * MathUtils.FeetToMeter + 0.003048, outline.MinimumPoint.Y * MathUtils.FeetToMeter + 0.003048);
                var max = new UV(outline.MaximumPoint.X * MathUtils.FeetToMeter - 0.003048, outline.MaximumPoint.Y * MathUtils.FeetToMeter - 0.003048);

                // view.Outline is in paper units, and multiplying by Scale gives the model extent.
                // For example, 0.2 m of paper at scale 100 covers 20 m.
                var vbb = MathUtils.ToMeter(view.Outline);

                vbb.Min *= view.Scale;
                vbb.Max *= view.Scale;

                var o = MathUtils.ToMeter(view.Origin); // origin is actually the center of the viewpoint
                // Model meters per sheet meter. A quarter-turned viewport shows the view's V
                // extent along the sheet's U, so that extent is used instead. 20 m across 0.2 m of
                // sheet gives 100.
                var vectorFactor = (vp.Rotation == ViewportRotation.None
                    ? vbb.Max.U - vbb.Min.U
                    : vbb.Max.V - vbb.Min.V) / (max.U - min.U);

                // Normal right up

                var o2 = o;
                var right_vec = view.RightDirection;
                var up_vec = view.UpDirection;

                // Moves o2 from the view center to the model point that lands on the box's min
                // corner, and turns the axes to match the sheet. For Clockwise, sheet U follows
                // the view's up and the min corner is at the view's (Max.U, Min.V). Any other
                // rotation value keeps the center and unrotated axes.
                switch (vp.Rotation)
                {
                    case ViewportRotation.Clockwise:
                        o2 = o + right_vec * vbb.Max.U + up_vec * vbb.Min.V;
                        right_vec = up_vec;
                        up_vec = -view.RightDirection;
                        break;

                    case ViewportRotation.Counterclockwise:
                        o2 = o + right_vec * vbb.Min.U + up_vec * vbb.Max.V;
                        right_vec = -up_vec;
                        up_vec = view.RightDirection;
                        break;

                    case ViewportRotation.None:
                        o2 = o + right_vec * vbb.Min.U + up_vec * vbb.Min.V;
                        break;

                    // Do not remove this break statement, even if there are not more statements to follow
                    default: break;
                }

                // Scaling after the swap gives both axes the same factor.
                right_vec = right_vec * vectorFactor;
                up_vec = up_vec * vectorFactor;

                // Origin now refers to sheet point (0, 0), so a sheet point (u, v) in meters maps
                // to Origin + u * UVec + v * VVec.
                o2 = o2 - min.U * right_vec - min.V * up_vec;

                // For views with a generating level, Z becomes the bottom clip offset plus the
                // level elevation, or the level elevation alone when there is no offset. Other
                // views keep the Z of their origin.
                var targetLevelOffset = view.GetZPointFromView(PlanViewPlane.BottomClipPlane);
                if (view != null && view.GenLevel != null)
                {
                    if (targetLevelOffset.HasValue) targetLevelOffset = MathUtils.ToMeter(targetLevelOffset.Value) + MathUtils.ToMeter(view.GenLevel.ProjectElevation);
                    o2 = new XYZ(o2.X, o2.Y, targetLevelOffset ?? MathUtils.ToMeter(view.GenLevel.ProjectElevation));
                }

                // Model (x, y, z) is stored as (y, z, x), so model (1, 2, 3) becomes (2, 3, 1).
                viewports.Add(new ViewportInfo()
                {
                    // In Calbedex, X is up
                    Origin = new XYZ(o2.Y, o2.Z, o2.X),
                    UVec = new XYZ(right_vec.Y, right_vec.Z, right_vec.X),
                    VVec = new XYZ(up_vec.Y, up_vec.Z, up_vec.X),
                    Min = min,
                    Max = max,
                    Target = view,
                    VP = vp
                });
                ++vpCounter;
            }

            // sheetbb is left untouched when no mappable viewport was found.
            if (vpCounter > 0 && sheetbb != null)
            {
                var sheetBoundingBox = MathUtils.ToMeter(sheet.Outline);
                sheetbb.Min = sheetBoundingBox.Min;
                sheetbb.Max = sheetBoundingBox.Max;
            }

            return viewports;
        }

        #region Export

        /// <summary>
        /// Exports the given sheet to DBE, that is to a PDF+JSON document
        /// </summary>
        /// <param name="doc">The Revit document the sheet origins from</param>
        /// <param name="path">The Revit file path, so that the exported file will end up in the same folder</param>
        /// <param name="fileName">The Revit filename, will be used as the base of the output file name.</param>
        /// <param name="sheet">The sheet we are exporting</param>
        /// <param name="forceViewportID">if not zero, will use the viewport whose Revit integer id matches this value as the document alignment viewport. If zero, will choose the largest viewport.</param>
        /// <param name="selectedLevel">A level that all the viewports on this sheet refer to, null if not all viewports refer to the same level</param>
        /// <param name="levelsAllowed">If false, never set #selectedLevel to a non-null value, regardless of any divergences between the levels of the viewports on this sheet</param>
        /// <returns>The exported sheet file.</returns>
        public static DbeSheetFile ExportSheet(Document doc, string path, string fileName, ViewSheet sheet, byte[] guidsalt, int? forceViewportID, string daluxname, out Level selectedLevel, bool levelsAllowed)
        {
            // Stays null unless a viewport is picked and levelsAllowed is true.
            selectedLevel = null;
            var vps = GetViewports(sheet);

            var bb = MathUtils.ToMeter(sheet.Outline); // no point, no transform
            var size = bb.Max - bb.Min;
            // Longer sheet side in meters, which sets the paper format below.
            var longerSide = Math.Max(size.U, size.V);

            // copied from Sheet panel for DBE docs
            var collector = new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance));
            double maxwidth = 0;
            double maxheight = 0;
            // Starts inverted so the first title block's box replaces it.
            var tbBB = new BoundingBoxUV(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
            foreach (FamilyInstance tbBlock in collector)
            {
                try
                {
                    var widthParameter = tbBlock.get_Parameter(BuiltInParameter.SHEET_WIDTH);
                    var heightParameter = tbBlock.get_Parameter(BuiltInParameter.SHEET_HEIGHT);
                    if (widthParameter != null)
                    {
                        // Largest width and height over all title blocks, in feet. A block whose
                        // parameters throw is skipped only for this part.
                        maxwidth = Math.Max(maxwidth, widthParameter.AsDouble());
                    }

                    if (heightParameter != null)
                    {
                        maxheight = Math.Max(maxheight, heightParameter.AsDouble());
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    // Box in sheet coordinates, in feet. A block without one throws here and is
                    // skipped.
                    var tbBB2 = tbBlock.get_BoundingBox(sheet);
                    tbBB.Min = new UV(Math.Min(tbBB.Min.U, tbBB2.Min.X), Math.Min(tbBB.Min.V, tbBB2.Min.Y));
                    tbBB.Max = new UV(Math.Max(tbBB.Max.U, tbBB2.Max.X), Math.Max(tbBB.Max.V, tbBB2.Max.Y));
                }
                catch (Exception)
                {
                }
            }

            // In feet!!!
            var size2 = tbBB.Max - tbBB.Min;
            maxwidth = Math.Max(maxwidth, size2.U);
            maxheight = Math.Max(maxheight, size2.V);
            // Keeps the min corner and takes the larger of the parameter size and the measured
            // extent, e.g. 2.76 ft from the parameter over 2.7 ft measured.
            tbBB.Max = tbBB.Min + new UV(maxwidth, maxheight); // viewBB is not the viewport bounding box but rather the paper CROP BOX

            var dwfxoptions = new DWFXExportOptions
            {
                CropBoxVisible = false,

                // Beware of translations in csv!
                ExportingAreas = true,
                ExportObjectData = false, // so we set the attributes in the PDF files ourselves = don't do it in Revit
                ImageFormat = DWFImageFormat.JPEG, // This has no effect, since there are no images
                StopOnError = false,
                PortraitLayout = size.U < size.V // No effect, sheet size does its job anyway
            };
            dwfxoptions.PaperFormat = ExportPaperFormat.Custom;

            // Later checks override earlier ones. Rounding shifts the limits: a 0.841 m side
            // rounds to 0.84 and stays E1, 0.85 m gives E0, and 0.5944 m stays Custom.
            if (Math.Round(longerSide, 3) > 0.594)
            {
                dwfxoptions.PaperFormat = ExportPaperFormat.E1;
            }

            if (Math.Round(longerSide, 2) > 0.84)
            {
                dwfxoptions.PaperFormat = ExportPaperFormat.E0;
            }

            var vcViewSet = new ViewSet();
            vcViewSet.Insert(sheet);

            doc.Export(path, fileName, vcViewSet, dwfxoptions); // export primarily to a PDF file            

            // Kept when forceViewportID is 0 or no mappable viewport exists.
            var selectedViewportOffset = XYZ.Zero; // for v1, use no offset by default
            var selectedViewportUVec = new XYZ(1, 0, 0);
            var selectedViewportVVec = new XYZ(0, 0, -1);
            double? selectedViewportLevelOffset = default(double?);

            double maxArea = 0;
            ViewportInfo viewport = null;
            // 0 skips selection entirely, and null picks the largest area. Any other id picks that
            // viewport, falling back to the largest when no viewport has it.
            if (!forceViewportID.HasValue || forceViewportID.Value != 0)
            {
                foreach (var vp in vps)
                {
                    if (forceViewportID.HasValue && vp.VP.Id.IntegerValue == forceViewportID.Value)
                    {
                        viewport = vp;
                        break;
                    }

                    // Strict comparison keeps the first of equal areas and never picks a viewport
                    // with zero or negative area.
                    if (vp.GetArea() > maxArea)
                    {
                        viewport = vp;
                        maxArea = vp.GetArea();
                    }
                }

                if (viewport != null)
                {
                    selectedViewportOffset = viewport.Origin;
                    selectedViewportUVec = viewport.UVec;
                    selectedViewportVVec = viewport.VVec;
                    // In meters, and only when levelsAllowed is true and the view has a generating
                    // level.
                    selectedViewportLevelOffset = viewport.Target.GenLevel != null && levelsAllowed ? MathUtils.ToMeter(viewport.Target.GenLevel.ProjectElevation) : default(double?);
                    selectedLevel = levelsAllowed ? viewport.Target.GenLevel : null;
                    viewport.Selected = true;
                }
            }
            // All mappable viewports go into the file, and the chosen one carries Selected.
            var file = new DbeSheetFile(fileName, sheet.UniqueId, bb, selectedViewportOffset, selectedViewportUVec, selectedViewportVVec, selectedViewportLevelOffset, guidsalt, XmlUtilities.MakeXmlSafe(sheet.SheetNumber))
            {
                Viewports = vps,
                Colors = true,
                ViewName = XmlUtilities.MakeXmlSafe(sheet.Name),
                CalbedexName = daluxname,
                TitleBlocksBoundingBoxMeters = MathUtils.ToMeter(tbBB)
            };

            return file;
        }

        #endregion
    }
}
