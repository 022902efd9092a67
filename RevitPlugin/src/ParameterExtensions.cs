/*
 * Sorts a Revit ParameterSet in descending order by a caller-supplied key, and returns null for a
 * null or empty set.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitPlugin
{
    public static class ParameterExtensions
    {
        public static IEnumerable<Parameter> OrderParametersSet<TKey>(this ParameterSet parameters, Func<Parameter, TKey> selector)
        {
            if (parameters == null || parameters.IsEmpty)
                return null;

            // ToList fixes the sorted order once.
            return parameters.Cast<Parameter>().OrderByDescending(selector).ToList();
        }
    }
}
