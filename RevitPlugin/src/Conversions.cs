/*
 * Helpers around the Revit API, chiefly for working out the colour an element shows in a view.
 * GetElementOverrideColor looks at the element's own overrides, then the matching view filters,
 * then the category overrides. At each step it lets ExtractColor fill in a colour or transparency
 * not yet found. ChooseColor then merges that OverrideColor with a material into a DC3Writer.Int4
 * of red, green, blue and transparency. Other methods wrap save-as, mirroring and material lookup
 * for faces and meshes.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using RevitPlugin.DC3;
using Color = Autodesk.Revit.DB.Color;

namespace RevitPlugin {
    internal class Conversions {
        public const ViewDetailLevel FineDetailLevel = ViewDetailLevel.Fine;
        public const ViewDetailLevel CoarseDetailLevel = ViewDetailLevel.Coarse;

        public static IEnumerable<string> GetLibraryPaths(Document document)
        {
            return document.Application.GetLibraryPaths().Keys;
        }

        /// <summary>
        /// An existing file at filename is overwritten; the rename flag plays no part.
        /// </summary>
        public static void SaveDocumentAs(Document doc, string filename, bool rename)
        {
            doc.SaveAs(filename, new SaveAsOptions { OverwriteExistingFile = true });
        }

        /// <summary>
        /// The plane passes through the line's origin with the line's direction as normal, so the
        /// element is reflected across the plane perpendicular to the line. The result is true
        /// whenever no exception is thrown.
        /// </summary>
        public static bool MirrorElement(Document doc, FamilyInstance familyInstance, Line line)
        {
            ElementTransformUtils.MirrorElement(doc, familyInstance.Id, Plane.CreateByNormalAndOrigin(line.Direction, line.Origin));
            return true;
        }

        public static Material GetFaceMaterial(Document doc, Face face) {
            return doc.GetElement(face.MaterialElementId) as Material;
        }

        public static Material GetMeshMaterial(Document doc, Mesh mesh)
        {
            return doc.GetElement(mesh.MaterialElementId) as Material;
        }

        /// <summary>
        /// The material comes from the graphics style category, not from the
        /// face; the result is null when there is no style, category or material.
        /// </summary>
        public static Material GetGraphicsStyleMaterial(Document doc, GeometryObject obj) {
            var style = doc.GetElement(obj.GraphicsStyleId) as GraphicsStyle;
            if (style?.GraphicsStyleCategory != null) {
                var category = style.GraphicsStyleCategory;
                if (category.Material != null) {
                    return category.Material;
                } else {
                    return null;
                }
            }
            return null;
        }

        public static void SetRaiseWithoutDelay(IdlingEventArgs args)
        {
            args.SetRaiseWithoutDelay();
        }

        /// <summary>
        /// Colour and transparency are filled separately, so a transparency from the element
        /// override can combine with a colour from a later filter. Any exception, such as an
        /// element without a category, gives null.
        /// </summary>
        public static OverrideColor GetElementOverrideColor(Document doc, View currentView, List<ParameterFilterElement> pfilters, Element e) {
            try {
                OverrideColor color = null;
                OverrideGraphicSettings overrides = currentView.GetElementOverrides(e.Id);
                color = ExtractColor(doc, overrides, color);
                if (IsColorPropertiesFilled(color)) {
                    return color;
                }
            
                // Filters are taken in list order; the first one that supplies a colour wins,
                // because ExtractColor never replaces a colour already set.
                foreach (ParameterFilterElement pe in pfilters) {
                    if (IsColorPropertiesFilled(color)) {
                        return color;
                    }
                    if (pe.GetCategories().Contains(e.Category.Id)) {
                        overrides = currentView.GetFilterOverrides(pe.Id);
                        
                        // A filter with no rules matches every element in its categories; otherwise
                        // the element must pass all of its rules.
                        if (pe.GetRules().Count > 0) {
                            if (pe.GetRules().All(r => r.ElementPasses(e))) {
                                if (IsColorPropertiesFilled(color)) {
                                    return color;
                                }
                                color = ExtractColor(doc, overrides, color);
                            }
                        } else {
                            color = ExtractColor(doc, overrides, color);
                        }
                    }
                }
                if (IsColorPropertiesFilled(color)) {
                    return color;
                }
                overrides = currentView.GetCategoryOverrides(e.Category.Id);
                color = ExtractColor(doc, overrides, color);

                return color;
            }
            catch (System.Exception) {
                return null;
            }
        }

        /// <summary>
        /// A projection fill colour counts only when the fill pattern is visible; ExtractColor also
        /// requires the pattern to be a solid fill.
        /// </summary>
        private static bool IsGraphicsValid(OverrideGraphicSettings graphics) {
            return graphics.IsValidObject 
                   && graphics.ProjectionFillColor != null 
                   && graphics.IsProjectionFillPatternVisible; 
        }

        /// <summary>
        /// Merges one override source into the running result: a colour is taken only if none is
        /// set yet, and a transparency only if the current one is 0. Example: an element override
        /// with transparency 40 and no solid fill gives Transparency 40 with a null Color; a later
        /// filter with a solid red fill then sets Color to red and keeps 40.
        /// </summary>
        private static OverrideColor ExtractColor(Document doc, OverrideGraphicSettings overrideSettings, OverrideColor overrideColor) {
            if (overrideSettings?.IsValidObject != true) {
                return null;
            }

            if (IsGraphicsValid(overrideSettings)) {
                var solidFillPattern = doc.GetElement(overrideSettings.ProjectionFillPatternId) as FillPatternElement;
                if (solidFillPattern != null && solidFillPattern.GetFillPattern().IsSolidFill) {
                    if (overrideColor == null) {
                        overrideColor = new OverrideColor { Color = overrideSettings.ProjectionFillColor };
                    }
                    else if (overrideColor.Color == null) {
                        overrideColor.Color = overrideSettings.ProjectionFillColor;
                    }
                }
            }
            // A transparency above 0 is recorded even without a colour, which yields an
            // OverrideColor with a null Color; one set by an earlier source is kept.
            if (overrideSettings.Transparency > 0 && overrideColor != null) {
                if (overrideColor.Transparency == 0) {
                    overrideColor.Transparency = overrideSettings.Transparency;
                }
            } else if (overrideSettings.Transparency > 0) {
                overrideColor = new OverrideColor { Transparency = overrideSettings.Transparency };
            }

            return overrideColor;
        }

        /// <summary>
        /// Used by ChooseColor when neither the override nor the material has a valid colour, so
        /// such a case gives black rather than Invalid.
        /// </summary>
        private static readonly Color InvalidRevitColor = new Color(0,0,0);

        private static bool IsColorPropertiesFilled(OverrideColor color) {
            return color != null && color.Color != null;
        }

        /// <summary>
        /// The result is Invalid only when both inputs are null. Transparency combines both values
        /// when both exist and otherwise comes from whichever one exists. An override colour wins
        /// over the material colour, and an override with a null Color falls back to the material.
        /// </summary>
        public static DC3Writer.Int4 ChooseColor(Material material, OverrideColor overrideColor) {
            if (material == null && overrideColor == null) {
                return DC3Writer.Int4.Invalid;
            }

            int transparency;
            if (material != null && overrideColor != null) {
                transparency = CombineTransparencies(material.Transparency, overrideColor.Transparency);
            }
            else {
                transparency = material?.Transparency ?? overrideColor.Transparency;
            }
            var revitColor = overrideColor?.Color ?? (material?.Color != null && material.Color.IsValid ? material.Color : InvalidRevitColor);

            if (revitColor != null) {
                return new DC3Writer.Int4(revitColor.Red, revitColor.Green, revitColor.Blue, transparency);
            }
            return DC3Writer.Int4.Invalid;
        }

        /// <summary>
        /// Each value is read as a percentage and the opacities are multiplied. Example: 20 and 50
        /// give 0.8 × 0.5 = 0.4 opacity, so 60. Math.Round rounds exact halves to the even integer.
        /// </summary>
        private static int CombineTransparencies(int transparencyA, int transparencyB)
        {
            var factor1 = (double)(100 - transparencyA) / 100;
            var factor2 = (double)(100 - transparencyB) / 100;

            double combinedFactor = factor1 * factor2;

            return (int) System.Math.Round((1 - combinedFactor)*100);
        }
    }

    /// <summary>
    /// Partial override result: Color is null when no solid fill colour was found, and Transparency
    /// is 0 when none was set.
    /// </summary>
    public class OverrideColor {
        public int Transparency { get; set; }
        public Color Color { get; set; }

        /// <summary>
        /// Two null colours count as equal whatever their transparency. When both colours are
        /// invalid only the transparency is compared; otherwise RGB and transparency must all
        /// match.
        /// </summary>
        public static bool Equals(OverrideColor a, OverrideColor b) {
            if (a?.Color == null && b?.Color == null) {
                return true;
            }
            if (a?.Color == null || b?.Color == null ||a.Color.IsValid != b.Color.IsValid) {
                return false;
            }
            bool colorValueEquals = !a.Color.IsValid || a.Color.Red == b.Color.Red && a.Color.Green == b.Color.Green && a.Color.Blue == b.Color.Blue;
            bool transparencyEquals = a.Transparency == b.Transparency;

            return colorValueEquals && transparencyEquals;
        }

        /// <summary>
        /// Prints -1 for each channel when the colour is null or invalid; transparency is not
        /// shown.
        /// </summary>
        public override string ToString() {
            var r = Color != null && Color.IsValid ? Color.Red : -1;
            var g = Color != null && Color.IsValid ? Color.Green : -1;
            var b = Color != null && Color.IsValid ? Color.Blue : -1;
            return $"({r}, {g}, {b})";
        }
    }
}
