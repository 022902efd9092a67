/*
 * Exports door plan footprints from a Revit model into a floorplaninfo.xml file.
 * GetDoorFootprintsByFamilyId runs first: it opens each editable, non-in-place door family and
 * keeps the bound symbolic curves from the first floor plan that has any, along with the reference
 * planes that mark the door's left and right sides. ExportFloorPlanElements then takes that
 * dictionary and walks the visible door instances in a view. For each door it places the family
 * curves in project space, scaling them to the instance width when both side planes are known, and
 * converts them to metre-based line and arc elements. Failures are swallowed per door type and
 * counted per door instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Calbedex.Shared.DWG.Elements;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using Calbedex.Shared.Xml;

namespace RevitPlugin.BuildingExplorer
{
	public class DbeFloorPlanElementsExport
	{
		public static Dictionary<int, FootPrint> GetDoorFootprintsByFamilyId(Autodesk.Revit.DB.Document doc)
		{
			Dictionary<int, FootPrint> footprintByDoorFamilyId = new Dictionary<int, FootPrint>();

			// A type that is not a FamilySymbol throws on the cast below and is skipped by the
			// empty catch, like any other failure for that type.
			foreach (Element symbol in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsElementType())
			{
				try
				{
					Family family = (symbol as FamilySymbol).Family;
					if (family.IsInPlace || !family.IsEditable)
					{
						continue;
					}

					// Opens the family as its own document so its plan views and symbolic lines
					// can be collected.
					Autodesk.Revit.DB.Document editdoc = doc.EditFamily(family);

					foreach (ViewPlan view in editdoc.GetViews<ViewPlan>(ViewType.FloorPlan))
					{
						List<Curve> curves = new FilteredElementCollector(editdoc, view.Id)
							.WherePasses(new ElementClassFilter(typeof(CurveElement)))
							.OfType<CurveElement>()
							.Where(x => x is SymbolicCurve)
							.Select(x => x.GeometryCurve)
							.Where(x => x.IsBound)
							.ToList();

						// The first floor plan with at least one bound symbolic curve wins; the
						// break below stops searching the other plans.
						if (curves.Count > 0)
						{
							FootPrint footprint = new FootPrint
							{
								Curves = curves,
								View = view
							};

							footprint.Planes = new FilteredElementCollector(editdoc, view.Id)
								.WherePasses(new ElementClassFilter(typeof(ReferencePlane)))
								.OfType<ReferencePlane>()
								.ToList();

							foreach (ReferencePlane referencePlane in footprint.Planes)
							{
								Parameter p = referencePlane.get_Parameter(BuiltInParameter.GENERIC_REFERENCE_TYPE);
								if (p != null && p.HasValue)
								{
									// Parameter value 0 sets Left and 2 sets Right; other values
									// are ignored, and a later plane with the same value replaces
									// an earlier one.
									if (p.AsInteger() == 0)
									{
										footprint.Left = referencePlane;
									}
									else if (p.AsInteger() == 2)
									{
										footprint.Right = referencePlane;
									}
								}
							}

							// Keyed by family ID, so several types of one family overwrite each
							// other with footprints taken from the same family.
							footprintByDoorFamilyId[family.Id.IntegerValue] = footprint;
							break;
						}
					}
				}
				catch
				{
				}
			}
			return footprintByDoorFamilyId;
		}

		/// <summary>
		/// Returns null when no door was written; exceptionCount reports how many door instances
		/// threw and were left out.
		/// </summary>
		public static DbeFloorPlanInfoReference ExportFloorPlanElements(Autodesk.Revit.DB.Document document, byte[] guidsalt, string outputpath, Element2ModelID elementId2ModelId, View currentView, Double3 offset, Dictionary<int, FootPrint> doorFootprintsByFamilyId, out int exceptionCount)
		{
			exceptionCount = 0;

			XElement total = new XElement("elements");
			// Only door instances collected for currentView and not marked Invisible are
			// considered.
			var floorplanelements = new FilteredElementCollector(document, currentView.Id)
				.OfCategory(BuiltInCategory.OST_Doors)
				.WhereElementIsNotElementType()
				.ToElements()
				.OfType<FamilyInstance>()
				.Where(x => !x.Invisible)
				.ToList();

			foreach (var faminst in floorplanelements)
			{
				try
				{
					int modelid;
					// Doors with no model ID, no family or no stored footprint are skipped
					// silently and not counted as exceptions.
					if (elementId2ModelId.TryGetModelID(faminst, out modelid))
					{
						int? famid = faminst.Symbol?.Family?.Id.IntegerValue;
						if (famid == null)
						{
							continue;
						}

						FootPrint footprint;
						if (!doorFootprintsByFamilyId.TryGetValue(famid.Value, out footprint))
						{
							continue;
						}

						BoundingBoxXYZ bbox = faminst.get_BoundingBox(null);

						XElement element = new XElement("door");

						element.Add(new XAttribute("mid", modelid));
						element.Add(new XAttribute("guid", faminst.UniqueId));
						// Heights are bounding box Z values converted to metres minus offset.Y, so
						// offset.Y acts as the vertical shift; e.g. a converted Z of 3.0 with
						// offset.Y 1.2 gives "1.8", with at most three decimals.
						element.Add(new XAttribute("minheight", (MathUtils.ToMeter(bbox.Min.Z) - offset.Y).ToString("0.###", MathUtils.nfi)));
						element.Add(new XAttribute("maxheight", (MathUtils.ToMeter(bbox.Max.Z) - offset.Y).ToString("0.###", MathUtils.nfi)));

						Transform faminstTransformation = faminst.GetTransform();

						// The plan offset is built as (offset.Z, offset.X) and added to the
						// converted X and Y of every point.
						Double2 xzOffset = new Double2(offset.Z, offset.X);

						XElement footprintElement = new XElement("footprint");
						// Without both side planes or a positive width, the curves keep the
						// family's own size.
						if (footprint.Left != null && footprint.Right != null)
						{
							double targetwidth = faminst.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)?.AsDouble() ?? 0;
							if (targetwidth > 0)
							{
								// Moves the midpoint between the two planes' bubble-end X values
								// to X = 0.
								Transform setCenterX = Transform.CreateTranslation(new XYZ(-0.5 * (footprint.Left.BubbleEnd.X + footprint.Right.BubbleEnd.X), 0, 0));

								// The family's width is the distance between the planes measured
								// along Left's normal; e.g. bubble ends at X -1.5 and 1.5 with
								// normal (1,0,0) give 3, and a target of 4 gives a scale of 1.333.
								double currentwidth = Math.Abs(footprint.Left.BubbleEnd.DotProduct(footprint.Left.Normal) - footprint.Right.BubbleEnd.DotProduct(footprint.Left.Normal));
								double scalefactor = targetwidth / currentwidth;
								Transform scaletrans =
									Transform.Identity.ScaleBasis(scalefactor);

								// Applied right to left to each point: first centred, then scaled
								// uniformly in every axis, then moved by the instance transform.
								faminstTransformation =
									faminstTransformation
									* scaletrans
									* setCenterX;
							}
						}
						// Only lines and arcs are converted; other curve types are dropped.
						foreach (Curve curve in footprint.Curves)
						{
							if (curve == null)
								continue;

							Autodesk.Revit.DB.Arc arc;
							Autodesk.Revit.DB.Line line;

							Calbedex.Shared.DWG.DWGElement dwgelement;
							if ((line = curve as Autodesk.Revit.DB.Line) != null)
							{
								dwgelement = Line2DWG(line, faminstTransformation, xzOffset, faminst.Mirrored);
							}
							else if ((arc = curve as Autodesk.Revit.DB.Arc) != null)
							{
								dwgelement = Arc2DWG(arc, faminstTransformation, xzOffset, faminst.Mirrored);
							}
							else
							{
								continue;
							}

							footprintElement.Add(dwgelement.WriteXml(false));
						}

						element.Add(footprintElement);
						total.Add(element);
					}
				}
				catch
				{
					// The half-built door element is discarded, because it is added to total only
					// after all its curves succeed.
					exceptionCount += 1;
				}
			}

			// No file is written when no door made it through.
			if (total.Elements().Any())
			{
				XDocument floorPlanXml = new XDocument();
				XElement root = new XElement("root");
				root.SetAttributeValue("version", "2");
				root.SetAttributeValue("origin", "Revit");

				floorPlanXml.Add(root);

				root.Add(total);

				string filename = "floorplaninfo.xml";

				// Any existing floorplaninfo.xml in outputpath is overwritten.
				floorPlanXml.Save(System.IO.Path.Combine(outputpath, filename));

				return new DbeFloorPlanInfoReference(filename);
			}
			return null;
		}

		/// <summary>
		/// Mirrors family coordinates when needed, puts the end points in order, transforms and
		/// converts them to metres, adds the plan offset, and rotates the result into DWG axes.
		/// </summary>
		private static Calbedex.Shared.DWG.Elements.Arc Arc2DWG(Autodesk.Revit.DB.Arc arc, Transform transformation, Double2 offset, bool mirrored)
		{
			XYZ center = arc.Center;
			XYZ end = arc.GetEndPoint(0);
			XYZ end2 = arc.GetEndPoint(1);

			if (mirrored)
			{
				end = new XYZ(end.X, -end.Y, end.Z);
				end2 = new XYZ(end2.X, -end2.Y, end2.Z);
				center = new XYZ(center.X, -center.Y, center.Z);
			}

			// Swaps the ends when a mirrored arc faces up or an unmirrored arc faces down, so the
			// start and end order stays consistent across both cases.
			if ((mirrored && arc.Normal.Z > 0) || (!mirrored && arc.Normal.Z < 0))
			{
				var endtemp = end2;
				end2 = end;
				end = endtemp;
			}

			end = MathUtils.ToMeter(transformation.OfPoint(end));
			end2 = MathUtils.ToMeter(transformation.OfPoint(end2));
			center = MathUtils.ToMeter(transformation.OfPoint(center));
			Double2 center2d = new Double2(center.X, center.Y) + offset;
			Double2 end2d = new Double2(end.X, end.Y) + offset;
			Double2 end22d = new Double2(end2.X, end2.Y) + offset;

			// Maps each point (x, y) to (y, -x); e.g. (2, 1) becomes (1, -2).
			return new Calbedex.Shared.DWG.Elements.Arc(new Double2(end2d.Y, -end2d.X), new Double2(end22d.Y, -end22d.X), new Double2(center2d.Y, -center2d.X), 0, 0);
		}

		/// <summary>
		/// Same pipeline as Arc2DWG without the end swap: mirror Y, transform, convert to metres,
		/// offset, then map (x, y) to (y, -x).
		/// </summary>
		private static Calbedex.Shared.DWG.Elements.Line Line2DWG(Autodesk.Revit.DB.Line line, Transform transformation, Double2 offset, bool mirrored)
		{
			XYZ start = line.GetEndPoint(0);
			XYZ end = line.GetEndPoint(1);

			if (mirrored)
			{
				start = new XYZ(start.X, -start.Y, start.Z);
				end = new XYZ(end.X, -end.Y, end.Z);
			}

			start = MathUtils.ToMeter(transformation.OfPoint(start));
			end = MathUtils.ToMeter(transformation.OfPoint(end));
			Double2 start2d = new Double2(start.X, start.Y) + offset;
			Double2 end2d = new Double2(end.X, end.Y) + offset;

			return new Calbedex.Shared.DWG.Elements.Line(new Double2(start2d.Y, -start2d.X), new Double2(end2d.Y, -end2d.X), 0, 0);
		}

		/// <summary>
		/// Filled by GetDoorFootprintsByFamilyId; Left and Right stay null when the family has no
		/// matching reference planes.
		/// </summary>
		public class FootPrint
		{
			internal List<Curve> Curves;
			internal List<ReferencePlane> Planes;
			internal ReferencePlane Left;
			internal ReferencePlane Right;
			internal View View;
		}
	}
}
