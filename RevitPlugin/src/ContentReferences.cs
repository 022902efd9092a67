/*
 * Describes the files that make up an export and turns each into an XML manifest element. Each
 * class overrides xTypeName and CreateManifest, which starts from the base element and adds that
 * file's own attributes. Drawing views and sheets also map Revit coordinates into a view's UV
 * plane and record links placed at UV points. Project2Dbe shifts positions into the output frame:
 * the origin by the whole vector and the elevation by its Y part, while direction vectors and UV
 * values stay as they are.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Calbedex.Shared.Geometry3D;
using System.Xml.Linq;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Util;
using System.Globalization;

namespace RevitPlugin {
    /// <summary>
    /// Drawing view file. It keeps the view's plane as an origin and two axis vectors, plus a UV
    /// bounding box, so Revit points can be mapped onto the drawing.
    /// </summary>
    public class DbeDwgFile : DbeContentReference {
        public int ViewScale = 1;
        public bool Include = false;
        public bool Colors = false;
        public string ViewName = null;
        public string CalbedexName = null;
        public string ViewType = null;
        
        /// <summary>
        /// A point on the view in UV coordinates, tied to a target element's unique id.
        /// CreateManifest writes each one as a Link child element.
        /// </summary>
        public class ViewLink {
            public double U, V;
            public string TargetUniqueID;
            public string Type;
        }
        public List<ViewLink> Links = new List<ViewLink>();
        
		public override string xTypeName {
			get { return "dwgfile"; }
		}
		
        /// <summary>
        /// Set only by the constructor. It is exposed read-only through BoundingBox and written out
        /// as uvmin and uvmax.
        /// </summary>
        BoundingBoxUV BoundingBoxDWG;
        public XYZ XVec, YVec, Origin;
        public double? ProjectElevation;
        public string UniqueID, Discipline, SubDiscipline;
        public string AppMetaDataPath;
        public DbeDwgFile(string FileName, string UniqueID, BoundingBoxUV bb, XYZ origin, XYZ x, XYZ y, double? projectElevation)
            : base(FileName) {
            this.BoundingBoxDWG = bb;
            this.Origin = origin;
            this.XVec = x;
            this.YVec = y;
            this.ProjectElevation = projectElevation;
            this.UniqueID = UniqueID;
        }

        public BoundingBoxUV BoundingBox {
            get {
                return this.BoundingBoxDWG;
            }
        }

        /// <summary>
        /// Converts to meters, reorders the axes, subtracts Origin, then projects onto each axis
        /// vector divided by its squared length. The result is in multiples of that vector's
        /// length. For example, with XVec = (2,0,0) and p - Origin = (4,1,0), U = 8 / 4 = 2. Each
        /// axis is projected on its own, so this is a true inverse only when XVec and YVec are
        /// perpendicular.
        /// </summary>
        public Double2 Revit2UV(XYZ revitcoords) {
            var p = MathUtils.ToMeter(revitcoords);
            // The new X, Y and Z take the old Y, Z and X. Origin, XVec and YVec must already be in
            // this reordered frame, or the subtraction and dot products mix axes.
            p = new XYZ(p.Y, p.Z, p.X);
            p -= this.Origin;
            return new Double2(
                this.XVec.DotProduct(p) / this.XVec.DotProduct(this.XVec),
                this.YVec.DotProduct(p) / this.YVec.DotProduct(this.YVec)
                );
        }

        public override XElement CreateManifest(Double3 project2Dbe) {
            XElement xel = base.CreateManifest(project2Dbe);
            xel.SetAttributeValue("viewname", XmlUtilities.MakeXmlSafe(ViewName));
            xel.SetAttributeValue("daluxname", XmlUtilities.MakeXmlSafe(CalbedexName));
            xel.SetAttributeValue("viewtype", XmlUtilities.MakeXmlSafe(ViewType));
            // ViewScale defaults to 1, and that default is left out of the manifest.
            if (this.ViewScale != 1) {
                xel.SetAttributeValue("viewscale", this.ViewScale);
            }
            xel.SetAttributeValue("uniqueid", XmlUtilities.MakeXmlSafe(UniqueID));
            xel.SetAttributeValue("discipline", XmlUtilities.MakeXmlSafe(Discipline));
            xel.SetAttributeValue("subdiscipline", XmlUtilities.MakeXmlSafe(SubDiscipline));
            xel.SetAttributeValue("colors", this.Colors.ToString());
            // Uses invariant culture so the decimal separator is always '.', and keeps at most
            // three decimals. For example, 1.23456 becomes "1.235" and 2.0 becomes "2".
            xel.SetAttributeValue("uvmin", string.Format("{0} {1}",
                this.BoundingBoxDWG.Min.U.ToString("0.###", CultureInfo.InvariantCulture),
                this.BoundingBoxDWG.Min.V.ToString("0.###", CultureInfo.InvariantCulture)
                ));
            xel.SetAttributeValue("uvmax", string.Format("{0} {1}",
                this.BoundingBoxDWG.Max.U.ToString("0.###", CultureInfo.InvariantCulture),
                this.BoundingBoxDWG.Max.V.ToString("0.###", CultureInfo.InvariantCulture)));

            // Only the origin is shifted by the project offset. XVec and YVec are directions and
            // are written unshifted.
            var o = this.Origin + project2Dbe.ToXYZ();
            xel.SetAttributeValue("xvec", string.Format("{0} {1} {2}",
                XVec.X.ToString("0.####", CultureInfo.InvariantCulture),
                XVec.Y.ToString("0.####", CultureInfo.InvariantCulture),
                XVec.Z.ToString("0.####", CultureInfo.InvariantCulture)
                ));
            xel.SetAttributeValue("yvec", string.Format("{0} {1} {2}",
                YVec.X.ToString("0.####", CultureInfo.InvariantCulture),
                YVec.Y.ToString("0.####", CultureInfo.InvariantCulture),
                YVec.Z.ToString("0.####", CultureInfo.InvariantCulture)
                ));
            xel.SetAttributeValue("origin", string.Format("{0} {1} {2}",
                o.X.ToString("0.####", CultureInfo.InvariantCulture),
                o.Y.ToString("0.####", CultureInfo.InvariantCulture),
                o.Z.ToString("0.####", CultureInfo.InvariantCulture)));
            // Adds only the offset's Y component, the axis that Revit's Z maps to in Revit2UV. The
            // attribute is omitted entirely when there is no elevation.
            if(this.ProjectElevation.HasValue) {
                xel.SetAttributeValue("projectelevation", (this.ProjectElevation.Value + project2Dbe.Y).ToString(CultureInfo.InvariantCulture));
            }

            xel.SetAttributeValue("include", this.Include.ToString());
            if (!string.IsNullOrWhiteSpace(AppMetaDataPath)) {
                xel.SetAttributeValue("boxMetaDataPath", this.AppMetaDataPath);
            }

            // SetAttributeValue formats the double U and V through XML conversion, so they do not
            // depend on the current culture. A link with a null Type gets no type attribute.
            foreach (var l in this.Links) {
                XElement linkxel = new XElement("Link");
                linkxel.SetAttributeValue("u", l.U);
                linkxel.SetAttributeValue("v", l.V);
                linkxel.SetAttributeValue("uniqueid", l.TargetUniqueID);
                if(l.Type != null) {
                    linkxel.SetAttributeValue("type", XmlUtilities.MakeXmlSafe(l.Type));
                }
                xel.Add(linkxel);
            }
            return xel;
        }
    }


    /// <summary>
    /// Sheet view. It reuses the drawing-file manifest under the same "dwgfile" type name and adds
    /// paper mode, the sheet number and one child element per viewport.
    /// </summary>
    public class DbeSheetFile : DbeDwgFile {
        /// <summary>
        /// Handed to every viewport's GetXml when the manifest is built.
        /// </summary>
        byte[] GuidSalt;
        public string Number;
        public List<SheetHelper.ViewportInfo> Viewports = new List<SheetHelper.ViewportInfo>();
        public BoundingBoxUV TitleBlocksBoundingBoxMeters;
		
        public override string xTypeName {
            get { return "dwgfile"; }
        }
		
        public DbeSheetFile(string FileName, string UniqueID, BoundingBoxUV bb, XYZ origin, XYZ x, XYZ y, double? projectElevation, byte[] guidsalt, string number)
            : base(FileName, UniqueID, bb, origin, x, y, projectElevation) {
            this.GuidSalt = guidsalt;
            this.Number = number;
            // Overrides the base defaults (ViewType null, Include false), so sheets are included
            // unless a caller changes it afterwards.
            this.ViewType = "Sheet";
            this.Include = true;
        }

        /// <summary>
        /// Same projection as the base Revit2UV, but in the given viewport's frame: it uses
        /// vp.Origin, vp.UVec and vp.VVec instead of the sheet's own origin and axes.
        /// </summary>
        public Double2 Revit2UV(XYZ revitcoords, SheetHelper.ViewportInfo vp) {
            var p = MathUtils.ToMeter(revitcoords);
            p = new XYZ(p.Y, p.Z, p.X);
            p -= vp.Origin;
            return new Double2(
                vp.UVec.DotProduct(p) / vp.UVec.DotProduct(vp.UVec),
                vp.VVec.DotProduct(p) / vp.VVec.DotProduct(vp.VVec)
                );
        }

        public override XElement CreateManifest(Double3 project2Dbe) {
            XElement xel = base.CreateManifest(project2Dbe);
            xel.SetAttributeValue("papermode", "True");
            xel.SetAttributeValue("number", XmlUtilities.MakeXmlSafe(this.Number));
            // Viewport elements come after the base attributes and Link children, because
            // base.CreateManifest has already added those.
            foreach (var vp in this.Viewports) {
                xel.Add(vp.GetXml(this.GuidSalt, project2Dbe));
            }

            return xel;
        }
    }

	/// <summary>
	/// Room file. Its manifest adds only maxid.
	/// </summary>
	public class DbeRoomFile : DbeContentReference {
		private int maxId;
		
		public DbeRoomFile(string FileName, int maxId) : base(FileName) {
			this.maxId = maxId;
		}
		
		public override string xTypeName {
			get { return "roomfile"; }
		}

        public override XElement CreateManifest(Double3 project2Dbe) {
            var xel = base.CreateManifest(project2Dbe);
            xel.SetAttributeValue("maxid", this.maxId);
            return xel;
        }
	}

    class DbeDc3File : DbeContentReference {
        int maxId, polycount;
        double transparentArea;
        /// <summary>
        /// Holds XML text that is parsed when the manifest is built. XElement.Parse throws on
        /// malformed text, so a bad value fails CreateManifest rather than the constructor.
        /// </summary>
        string boundingVolume;
        public string AppMetaDataPath;

        public DbeDc3File(string FileName, int maxId, int polycount, double transparentarea, string boundingvolume = null)
            : base(FileName) {
            this.maxId = maxId;
            this.polycount = polycount;
            this.transparentArea = transparentarea;
            this.boundingVolume = boundingvolume;
        }

        public override string xTypeName {
			get { return "dc3file"; }
		}

        public override XElement CreateManifest(Double3 project2Dbe) {
            var xel = base.CreateManifest(project2Dbe);
            xel.SetAttributeValue("maxid", this.maxId);
            xel.SetAttributeValue("polycount", this.polycount);
            // Written with at most three decimals in invariant culture, the same as the UV bounds.
            xel.SetAttributeValue("transparentarea", this.transparentArea.ToString("0.###", CultureInfo.InvariantCulture));
            if (this.boundingVolume != null) {
                xel.Add(XElement.Parse(this.boundingVolume));
            }
            // Written only when the path is non-blank, as in DbeDwgFile.
            if (!string.IsNullOrWhiteSpace(AppMetaDataPath)) {
                xel.SetAttributeValue("boxMetaDataPath", this.AppMetaDataPath);
            }
            return xel;
        }
    }

    /// <summary>
    /// Like the grid and floor plan info references below, it adds nothing beyond the base manifest
    /// except its type name.
    /// </summary>
    public class DbePropertiesReference : DbeContentReference {
        public DbePropertiesReference(string Name) : base(Name) { }

        public override string xTypeName {
            get { return "propertiesreference"; }
        }
    }

    class DbeGridReference : DbeContentReference {
        public DbeGridReference(string Name) : base(Name) { }
        public override string xTypeName {
            get { return "gridfile"; }
        }
    }

    public class DbeFloorPlanInfoReference : DbeContentReference {
        public DbeFloorPlanInfoReference(string Name) : base(Name) { }

        public override string xTypeName {
            get { return "floorplaninforeference"; }
        }
    }
}
