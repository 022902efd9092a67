/*
 * Converts between Revit XYZ and Double3 component by component, with no change of units or axes,
 * and adds a DistinctBy helper.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitPlugin {
    internal static class ExtensionMethods {
        public static Calbedex.Shared.Geometry3D.Double3 ToDouble3(this XYZ v3) {
            return new Calbedex.Shared.Geometry3D.Double3(v3.X, v3.Y, v3.Z);
        }

        public static XYZ ToXYZ(this Calbedex.Shared.Geometry3D.Double3 d3) {
            return new XYZ(d3.X,d3.Y,d3.Z);
        }

        /// <summary>
        /// Lazily yields each element whose key is new, keeping the first of each key in source
        /// order; keys are compared with the default equality comparer.
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>
            (this IEnumerable<TSource> source,
                Func<TSource, TKey> keySelector) {
            var seenKeys = new HashSet<TKey>();

            foreach (var element in source)
                if (seenKeys.Add(keySelector(element)))
                    yield return element;
        }
    }
}
