using System.Globalization;
using Autodesk.Revit.DB;

namespace RevitPlugin
{
    /// <summary>
    /// Unit conversion and number formatting for the export files. Revit keeps lengths in feet;
    /// the export files are written in meters.
    /// </summary>
    public static class MathUtils
    {
        public const double FeetToMeter = 0.3048;

        /// <summary>
        /// Numbers in the export files always use a '.' decimal point, whatever the user's culture.
        /// </summary>
        public static NumberFormatInfo nfi = new CultureInfo("en-US", false).NumberFormat;

        public static double ToMeter(double feet)
        {
            return feet * FeetToMeter;
        }

        public static XYZ ToMeter(XYZ feet)
        {
            return feet * FeetToMeter;
        }

        public static BoundingBoxUV ToMeter(BoundingBoxUV feet)
        {
            return new BoundingBoxUV(ToMeter(feet.Min.U), ToMeter(feet.Min.V), ToMeter(feet.Max.U), ToMeter(feet.Max.V));
        }

        /// <summary>
        /// "u v", for example "1.5 -2".
        /// </summary>
        public static string GetPoint(UV p)
        {
            return string.Format(nfi, "{0} {1}", p.U, p.V);
        }

        /// <summary>
        /// "x y z" in the point's own units, without reordering the axes.
        /// </summary>
        public static string GetPoint(XYZ p)
        {
            return string.Format(nfi, "{0} {1} {2}", p.X, p.Y, p.Z);
        }

        /// <summary>
        /// "x y z" of a point given in feet, written in meters.
        /// </summary>
        public static string GetPointMeters(XYZ p)
        {
            return GetPoint(ToMeter(p));
        }
    }
}
