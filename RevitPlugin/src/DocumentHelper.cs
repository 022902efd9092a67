/*
 * Static helpers over a Revit Document. They collect printable views, 3D views, sheets, sheet sets
 * and open linked documents, read parameter values as text, manage project, project-information
 * and family parameter bindings, and hash element unique ids with a salt. GetAllViews, HasAnyViews
 * and GetFloorPlans all go through GetViews<T>, which drops templates and views that cannot be
 * printed. GetParameterValue turns each storage type into a string and trims unit text off
 * formatted doubles. The GetOrCreate methods call RawCreateParameter, which writes a definition to
 * a shared parameter file and binds it; changing bindings needs an open transaction on the
 * document. HashGuid and HashGuidIfNotHashed share one MD5 instance and rely on hashed ids having
 * no hyphen.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using RevitPlugin.BuildingExplorer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace RevitPlugin
{
    public static class DocumentHelper
    {
        /// <summary>
        /// Plan, ceiling, elevation and section view types that GetAllViews and HasAnyViews count
        /// as ordinary views, as opposed to sheets.
        /// </summary>
        private static List<ViewType> viewViewTypes = new List<ViewType>
        {
            ViewType.FloorPlan,
            ViewType.EngineeringPlan,
            ViewType.CeilingPlan,
            ViewType.Elevation,
            ViewType.Section
        };
        /// <summary>
        /// Characters counted as part of a number when GetParameterValue trims unit text off a
        /// formatted double. '/' is matched when the first and last numeric characters are found,
        /// but not when the end is extended.
        /// </summary>
        static char[] Numbers = new char[] { '1', '2', '3', '4', '5', '6', '7', '8', '9', '0', '.', ',', '/', '"' };
        /// <summary>
        /// One MD5 instance shared by every HashGuid call.
        /// </summary>
        private static MD5 md5 = MD5.Create();

        /// <summary>
        /// The result is deferred LINQ, so each enumeration queries the document again. With both
        /// flags false it is an empty list. Distinct and Union keep any view from appearing twice.
        /// </summary>
        public static IEnumerable<View> GetAllViews(this Document document, bool sheets, bool views)
        {
            IEnumerable<View> result = new List<View>();
            if (views)
            {
                result = viewViewTypes.SelectMany(x => GetViews<View>(document, x)).Distinct();
            }

            if (sheets)
            {
                result = result.Union(GetViews<View>(document, ViewType.DrawingSheet));
            }

            return result;
        }

        /// <summary>
        /// Checks one view type at a time and stops at the first type that has a printable,
        /// non-template view. When no types are selected it returns false.
        /// </summary>
        public static bool HasAnyViews(Document document, bool sheets, bool views)
        {
            List<ViewType> viewTypes = new List<ViewType>();
            if (views)
            {
                viewTypes.AddRange(viewViewTypes);
            }
            if (sheets)
            {
                viewTypes.Add(ViewType.DrawingSheet);
            }

            return viewTypes.Any(x => GetViews<View>(document, x).Any());
        }

        /// <summary>
        /// Only printable, non-template floor plans.
        /// </summary>
        public static List<View> GetFloorPlans(Document doc) => GetViews<View>(doc, ViewType.FloorPlan).ToList();

        /// <summary>
        /// Non-generic wrapper. A null viewType returns printable, non-template views of every
        /// type.
        /// </summary>
        public static List<View> GetViews(Document doc, ViewType? viewType)
        {
            return GetViews<View>(doc, viewType);
        }

        /// <summary>
        /// Collects elements of class View and keeps those of type T. It then drops views of
        /// another view type (only when viewType is set), templates, and views that cannot be
        /// printed.
        /// </summary>
        public static List<T> GetViews<T>(this Document doc, ViewType? viewType) where T : View
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(View));
            List<T> views = new List<T>();
            foreach (Element elem in collector)
            {
                if (elem is T tView)
                {
                    if (viewType.HasValue && (tView.ViewType != viewType.Value))
                    {
                        continue;
                    }
                    else if ((!tView.CanBePrinted) || tView.IsTemplate)
                    {
                        continue;
                    }

                    views.Add(tView);
                }
            }
            return views;
        }

        /// <summary>
        /// Keeps only View3D instances whose ViewType is ThreeD, Walkthrough or Rendering, and
        /// drops templates. Unlike GetViews, it does not check CanBePrinted.
        /// </summary>
        public static List<View3D> Get3DViews(this Document document)
        {
            FilteredElementCollector collector = new FilteredElementCollector(document);
            collector.OfCategory(BuiltInCategory.OST_Views);
            List<View3D> views = new List<View3D>();
            foreach (Element elem in collector)
            {
                if (elem is View3D)
                {
                    View3D v = (View3D)elem;
                    ViewType view_type = v.ViewType;
                    if (view_type != ViewType.ThreeD
                        && view_type != ViewType.Walkthrough
                        && view_type != ViewType.Rendering)
                    {
                        continue;
                    }
                    if (v.IsTemplate)
                        continue;
                    views.Add(v);
                }
            }
            return views;
        }

        public static View GetCurrentView(Document doc) => doc.ActiveView;

        /// <summary>
        /// Returns a sorted unique collection of parameter names associated with the passed views.
        /// </summary>
        /// <param name="views">Collection of views.</param>
        /// <param name="skipenums">Skip enumeration parameters.</param>
        /// <param name="skipreadonlys">Skip readonly parameters.</param>
        /// <param name="skipempty">Skip empty parameters.</param>
        /// <returns>List of parameter names.</returns>
        public static List<string> GetViewParameters(IEnumerable<View> views, bool skipenums = false, bool skipreadonlys = false, bool skipempty = false)
        {
            HashSet<string> parameternames = new HashSet<string>();
            foreach (View v in views)
            {
                foreach (Parameter p in v.ParametersMap)
                {
                    // Read-only parameters are dropped only when skipreadonlys is set.
                    if (skipreadonlys && p.IsReadOnly)
                        continue;
                    // Parameters whose display string is empty are skipped here.
                    if (p.AsValueString() == String.Empty)
                        continue;

                    // Only integer, string and element-id parameters add their names. Doubles and
                    // other storage types fall into the default branch and are not listed.
                    switch (p.StorageType)
                    {
                        case StorageType.Integer:
                            // Internal (built-in) integer definitions count as enumerations, so
                            // skipenums drops them.
                            if (skipenums && p.Definition is InternalDefinition)
                                continue;
                            else
                                parameternames.Add(p.Definition.Name);
                            break;
                        case StorageType.String:
                        case StorageType.ElementId:
                            parameternames.Add(p.Definition.Name);
                            break;
                        default:
                            break;
                    }
                }
            }

            // Adds the names of every parameter bound in the first view's document, without the
            // filters above, so all views are taken to belong to that one document.
            if (views.Count() > 0)
            {
                parameternames.UnionWith(GetProjectParameter(views.First().Document));
            }
            // Names are deduplicated and then sorted; for example {"Title","Scale"} becomes
            // ["Scale","Title"].
            List<string> l = parameternames.ToList();
            l.Sort();
            return l;
        }

        /// <summary>
        /// Returns a sorted unique collection of view disciplines of the passed views.
        /// </summary>
        /// <param name="views">Collection of views.</param>
        /// <returns>List of view disciplines.</returns>
        public static List<string> GetViewDisciplines(List<View> views)
        {
            HashSet<string> disciplines = new HashSet<string>();
            foreach (var view in views)
            {
                try
                {
                    // Skips sheets and instances whose runtime type is exactly View, so only
                    // subclasses such as ViewPlan or View3D report a discipline.
                    if (!(view is ViewSheet) && view.GetType() != typeof(View))
                    {
                        disciplines.Add(view.Discipline.ToString());
                    }
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // Exception gets sometimes thrown with certain views. Should be OK to skip this view.
                }
            }
            // Deduplicated disciplines in sorted order.
            var l = disciplines.ToList();
            l.Sort();
            return l;
        }

        public static List<ViewSheetSet> GetSheetSets(Document doc)
        {
            List<ViewSheetSet> viewSheetSets = new List<ViewSheetSet>();
            FilteredElementCollector viewSheetSetCollector = new FilteredElementCollector(doc);
            // Only non-type ViewSheetSet elements are collected; the loop below copies them into
            // the returned list.
            ICollection<ViewSheetSet> collection = viewSheetSetCollector.WhereElementIsNotElementType().WherePasses(new ElementClassFilter(typeof(ViewSheetSet))).OfType<ViewSheetSet>().ToList();
            foreach (ViewSheetSet v in collection)
            {
                viewSheetSets.Add(v);
            }
            return viewSheetSets;
        }

        public static List<Document> GetLinkedDocuments(Document doc)
        {
            FilteredElementCollector linksCollector = new FilteredElementCollector(doc);
            IList<Element> RvtLinks = linksCollector.OfCategory(BuiltInCategory.OST_RvtLinks).OfClass(typeof(RevitLinkType)).ToElements();

            List<Document> linkedDocuments = new List<Document>();
            foreach (Element elem in RvtLinks)
            {
                RevitLinkType type = elem as RevitLinkType;

                // Pairs each link type with every open document whose Title equals the type's Name
                // exactly. A link type with no matching open document adds nothing, and a document
                // is added once for each link type it matches.
                foreach (Document linkedDoc in doc.Application.Documents)
                {
                    if (linkedDoc.Title.Equals(type.Name))
                    {
                        linkedDocuments.Add(linkedDoc);
                    }
                }
            }
            return linkedDocuments;
        }

        public static Element GetFamilyElement(Element e, Document doc)
        {
            // A family instance resolves to its Family. Any other element resolves to its type
            // through GetTypeElement, so the result may be an ElementType rather than a Family.
            if (e is FamilyInstance instance)
            {
                return instance.Symbol.Family;
            }
            else
            {
                return GetTypeElement(e, doc);
            }
        }

        public static ElementType GetTypeElement(Element e, Document doc)
        {
            if (e is ElementType elementType)
            {
                return elementType;
            }
            else
            {
                // The as-cast gives null when the type id does not resolve to an ElementType.
                return doc.GetElement(e.GetTypeId()) as ElementType;
            }
        }

        public static Parameter GetProjectInformationParameter(Document doc, string pname)
        {
            ProjectInfo info = doc.ProjectInformation;
            if (info == null)
            {
                return null;
            }
            // Lookup is by parameter name; a missing ProjectInfo or a missing name both give null.
            if (info.ParametersMap.Contains(pname))
            {
                return info.ParametersMap[pname];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Null passes through unchanged. Otherwise unit and group separators are removed, and
        /// XmlConvert.VerifyXmlChars returns the string as is if every remaining character is valid
        /// in XML, or throws an XmlException if one is not.
        /// </summary>
        public static string CatchChar(string str)
        {
            if (str == null) return null; // VerifyXmlChars fails with null, artf217527

            // remove the unit separator and group separator (ControlUnicodeCode.UnitSeparatorChar and UnitSeparatorChar),
            // they are NOT visible in Revit - artf247489
            str = str.Replace("\u001F", "").Replace("\u001D", "");

            //we will clean reading all unsupported characters from the character 1F "Unit separator" shown in https://www.fileformat.info/info/unicode/char/1f/index.htm
            return XmlConvert.VerifyXmlChars(str);
        }

        /// <summary>
        /// True for the listed measurable types and for any ParameterType whose numeric value is
        /// above 100. GetParameterValue uses this to decide whether a double is formatted with
        /// units.
        /// </summary>
        public static bool ParameterHasDisplayUnitType(Parameter parameter)
        {
            var ptype = parameter.Definition.ParameterType;
            return ptype == ParameterType.Number ||
                ptype == ParameterType.Length ||
                ptype == ParameterType.Area ||
                ptype == ParameterType.Volume ||
                ptype == ParameterType.Angle ||
                ptype == ParameterType.Force ||
                ptype == ParameterType.LinearForce ||
                ptype == ParameterType.AreaForce ||
                ptype == ParameterType.Moment ||
                (int)ptype > 100;
        }

        /// <summary>
        /// Converts a parameter to text according to its storage type. A null parameter gives null,
        /// and a storage type not handled below throws NotImplementedException.
        /// </summary>
        public static string GetParameterValue(Parameter p, Document doc)
        {
            if (p == null)
                return null;

            switch (p.StorageType)
            {
                case StorageType.Integer:
                    // Built-in integer parameters are returned as their display text; all others
                    // as the raw integer.
                    if (p.Definition is InternalDefinition)
                        return p.AsValueString();
                    return p.AsInteger().ToString();

                case StorageType.Double:
                    string value = "";
                    // Doubles without a display unit come back as the raw internal value in
                    // invariant culture; for example 2.5 gives "2.5".
                    if (!ParameterHasDisplayUnitType(p))
                    {
                        return p.AsDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }

                    // Metre, square-metre and cubic-metre values are formatted to 0.001 accuracy
                    // without digit grouping. A non-empty result here is returned as is and skips
                    // the trimming below.
                    switch (p.DisplayUnitType)
                    {
                        case DisplayUnitType.DUT_METERS:
                        case DisplayUnitType.DUT_SQUARE_METERS:
                        case DisplayUnitType.DUT_CUBIC_METERS:
                            value = p.AsValueString(new FormatOptions(p.DisplayUnitType, 0.001) { UseDefault = false, UseDigitGrouping = false });
                            break;
                        default:
                            break;
                    }

                    // Reached for all other units, and also when the metric formatting gave an
                    // empty string.
                    if (value == "")
                    {
                        try
                        {
                            // Uses the export's unit settings. If this call throws, Revit's
                            // default formatting is used instead.
                            value = p.AsValueString(BuildingExplorerExport.Units?.GetFormatOptions(p.Definition.UnitType));
                        }
                        catch (Exception)
                        {
                            value = p.AsValueString();
                        }

                        if (!string.IsNullOrEmpty(value))
                        {
                            // Trace for "12.50 m²": startChar is 0 and endChar is 4. The loop
                            // moves endChar to 5 and stops at the space, so Substring(0, 5) gives
                            // "12.50". For "5' 6\"" the closing quote is kept, because '"' counts
                            // as numeric.
                            int startChar = value.IndexOfAny(Numbers);
                            int endChar = value.LastIndexOfAny(Numbers);

                            // endChar ends one past the last character of the numeric run, which
                            // is the length Substring needs.
                            while (endChar < value.Length)
                            {
                                char c = value[endChar];
                                if (c != '.' && c != ',' && c != '"' && (c < '0' || c > '9'))
                                    break;

                                endChar++;
                            }

                            if (startChar >= 0 && startChar <= endChar)
                            {
                                value = value.Substring(startChar, endChar - startChar);
                            }
                        }
                    }

                    // An empty result falls back to the raw internal double in invariant culture.
                    if (string.IsNullOrEmpty(value))
                    {
                        return p.AsDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        return value;
                    }

                case StorageType.ElementId:
                    // An element id is shown as the referenced element's name; an id that resolves
                    // to no element gives null.
                    Element elem = doc.GetElement(p.AsElementId());
                    if (elem != null)
                        return elem.Name;
                    return null;

                case StorageType.None:
                    return null;

                case StorageType.String:

                    // String parameters prefer AsValueString and fall back to AsString when it
                    // returns null.
                    string pval = p.AsValueString();
                    if (pval == null)
                        pval = p.AsString();

                    return pval;

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Creates a new parameter.
        /// </summary>
        private static Definition RawCreateParameter(Document doc, UIApplication app,
            string name, ParameterType type, bool visible, CategorySet cats,
            BuiltInParameterGroup group, string groupname, bool shared, bool inst, Guid guid)
        {
            // pg is the definition group named groupname; it is created when the shared parameter
            // file does not have it.
            DefinitionGroup pg;
            string origpath = null, temppath = null;
            if (shared)
            {
                // Shared parameters go into whichever shared parameter file Revit currently has
                // set, so that file keeps the new definition.
                pg = app.Application.OpenSharedParameterFile().Groups[groupname];
                if (pg == null) pg = app.Application.OpenSharedParameterFile().Groups.Create(groupname);
            }
            else
            {
                // For a project-only parameter, the definition is created in a throwaway shared
                // parameter file. The original file name is restored, and the temporary files
                // deleted, once the definition is created, so the user's file is left untouched.
                origpath = app.Application.SharedParametersFilename;
                // GetTempFileName itself creates an empty .tmp file, so two files exist: X.tmp and
                // X.tmp.txt. The finally block deletes both, the first by stripping ".txt" with
                // ChangeExtension(temppath, null).
                temppath = System.IO.Path.GetTempFileName() + ".txt";
                // The empty file has to exist before Revit opens it as the shared parameter file.
                using (System.IO.File.Create(temppath)) ;
                app.Application.SharedParametersFilename = temppath;
                pg = app.Application.OpenSharedParameterFile().Groups[groupname];
                if (pg == null) pg = app.Application.OpenSharedParameterFile().Groups.Create(groupname);
            }

            ExternalDefinitionCreationOptions pdef_opt = new ExternalDefinitionCreationOptions(name, type);
            pdef_opt.Visible = visible;

            // With an empty Guid, Revit assigns a new one.
            if (guid != System.Guid.Empty)
            {
                pdef_opt.GUID = guid;
            }

            ExternalDefinition pdef;
            try
            {
                // Because of the finally block, the user's shared parameter file name is restored
                // even if creation throws.
                pdef = pg.Definitions.Create(pdef_opt) as ExternalDefinition;
            }
            finally
            {
                if (!shared)
                {
                    app.Application.SharedParametersFilename = origpath;
                    System.IO.File.Delete(temppath);
                    System.IO.File.Delete(System.IO.Path.ChangeExtension(temppath, null));
                }
            }
            Autodesk.Revit.DB.Binding bind;
            // inst picks an instance binding or a type binding over the given categories.
            if (inst)
            {
                bind = app.Application.Create.NewInstanceBinding(cats);
            }
            else
            {
                bind = app.Application.Create.NewTypeBinding(cats);
            }
            // Binds the definition under the given parameter group. Like every change to
            // ParameterBindings, this needs an open transaction on the document.
            doc.ParameterBindings.Insert(pdef, bind, group);
            return pdef;
        }

        /// <summary>
        /// Gets a parameter binding only if it already exists.
        /// </summary>
        public static Definition GetParameterDefinition(Document document, string pname,
            ParameterType ptype)
        {
            // Scans every binding and skips invalid internal definitions. When several definitions
            // match both name and type, the last one wins. No match gives null, and nothing is
            // created.
            Definition def = null;
            DefinitionBindingMapIterator iter = document.ParameterBindings.ForwardIterator();
            while (iter.MoveNext())
            {
                Definition testdef = iter.Key;
                ElementBinding bind = iter.Current as ElementBinding;

                if ((testdef is InternalDefinition) && !(testdef as InternalDefinition).IsValidObject) continue;

                if (pname == testdef.Name && ptype == testdef.ParameterType)
                {
                    def = testdef;
                }
            }
            return def;
        }

        /// <summary>
        /// Gets or creates a parameter binding.
        /// </summary>
        public static Definition GetOrCreateParameterDefinition(Document document, string pname,
            ParameterType ptype, bool visible, bool instanceparam, bool shared, BuiltInCategory category, Guid guid)
        {
            // Resolves the built-in category to a Category object and hands off to the overload
            // below.
            Category cat = document.Settings.Categories[category];

            return GetOrCreateParameterDefinition(document, pname, ptype, visible, instanceparam, shared, cat, guid);
        }

        public static Definition GetOrCreateParameterDefinition(Document document, string pname,
            ParameterType ptype, bool visible, bool instanceparam, bool shared, Category category, Guid guid)
        {
            // Define a category set and add the category to it
            CategorySet targetSet = document.Application.Create.NewCategorySet();
            // targetSet starts with the requested category. The categories of a matching binding
            // are merged in later, so a rebind keeps them.
            targetSet.Insert(category);

            Definition def = null;
            DefinitionBindingMapIterator iter = document.ParameterBindings.ForwardIterator();
            while (iter.MoveNext())
            {
                Definition testdef = iter.Key;
                ElementBinding bind = iter.Current as ElementBinding;

                if ((testdef is InternalDefinition) && !(testdef as InternalDefinition).IsValidObject) continue;

                if (pname == testdef.Name && ptype == testdef.ParameterType)
                {
                    // If the parameter is already bound to this category there is nothing to
                    // rebind; only the vary-across-groups flag is set for instance parameters.
                    if (bind.Categories.Contains(category))
                    {
                        if (instanceparam)
                        {
                            SetAllowVaryBetweenGroups(document, testdef, true);
                        }

                        return testdef;
                    }

                    foreach (Category cate in bind.Categories)
                    {
                        targetSet.Insert(cate);
                    }

                    // Remembers the match. For example, a parameter bound to Walls and requested
                    // for Doors leaves targetSet holding Doors and Walls.
                    def = testdef;
                }
            }

            // If we didn't have any bindings but we have the parameter add it
            if (def == null)
            {
                // Creates a new parameter in the "General" definition group, placed under PG_DATA.
                def = RawCreateParameter(document, new UIApplication(document.Application), pname, ptype, visible,
                    targetSet, BuiltInParameterGroup.PG_DATA, "General", shared, instanceparam, guid);
            }
            // Otherwise replace the current binding with a new binding with added categories
            else
            {
                // The new binding's kind follows instanceparam.
                ElementBinding bind = (!instanceparam) ?
                    (ElementBinding)document.Application.Create.NewTypeBinding(targetSet) :
                    document.Application.Create.NewInstanceBinding(targetSet);

                // Now bind the definition to the current document. First truy the insert
                // if that fails the definition was already bound, so use reinsert based on the ReInsert requirements
                if (!document.ParameterBindings.Insert(def, bind) && !document.ParameterBindings.ReInsert(def, bind))
                {
                    // Thrown only when Insert and ReInsert both report failure.
                    throw new Exception("Failed to reinsert parameter binding");
                }
            }

            // Instance parameters are always set to allow variation across groups.
            if (instanceparam)
            {
                SetAllowVaryBetweenGroups(document, def, true);
            }

            return def;
        }

        /// <summary>
        /// Get internal defintion and modify the VariesAcrossGroups parameter.
        /// </summary>
        /// <param name="document"></param>
        /// <param name="defInput"></param>
        /// <param name="varies"></param>
        public static void SetAllowVaryBetweenGroups(Document document, Definition defInput, bool varies)
        {
            // Find the internal definition
            InternalDefinition def = null;
            // An InternalDefinition is used directly. Otherwise the bindings are scanned for a
            // definition with the same name and parameter type, and the last match is kept.
            if (defInput is InternalDefinition)
            {
                def = defInput as InternalDefinition;
            }
            else
            {
                DefinitionBindingMapIterator iter = document.ParameterBindings.ForwardIterator();
                while (iter.MoveNext())
                {
                    Definition testdef = iter.Key;
                    ElementBinding bind = iter.Current as ElementBinding;

                    if (defInput.Name == testdef.Name && defInput.ParameterType == testdef.ParameterType)
                    {
                        def = testdef as InternalDefinition;
                    }
                }
            }

            // If VariesAcrossGroups differs from the requested value
            if (def.VariesAcrossGroups != varies)
            {
                def.SetAllowVaryBetweenGroups(document, varies);
            }
        }

        public static Parameter GetOrCreateProjectInformationParameter(Document document, string pname,
            ParameterType ptype, bool visible, Guid guid)
        {
            // An existing project-information parameter with this name is returned as is, whatever
            // its type.
            var param = GetProjectInformationParameter(document, pname);
            if (param == null)
            {
                var cat = document.Settings.Categories[BuiltInCategory.OST_ProjectInformation];

                CategorySet targetSet = document.Application.Create.NewCategorySet();
                targetSet.Insert(cat);

                // Creates a non-shared instance parameter bound only to Project Information, in
                // group "General". The parameter is then read back from ProjectInfo.
                RawCreateParameter(document, new UIApplication(document.Application), pname, ptype, 
                    visible, targetSet, BuiltInParameterGroup.PG_DATA, "General", false, true, guid);
                
                param = GetProjectInformationParameter(document, pname);
            }

            return param;
        }

        /// <summary>
        /// EditFamily opens a separate family document, and the parameter is added there, in a
        /// transaction of that document; nothing is loaded back into the project here.
        /// </summary>
        public static FamilyParameter GetOrCreateFamilyParameter(Document document, Family fam, string pname,
            ParameterType ptype, BuiltInParameterGroup group, bool inst)
        {
            Document familyDocument = document.EditFamily(fam);
            FamilyManager fm = familyDocument.FamilyManager;
            // An existing parameter with this name is returned without checking its type, group or
            // instance flag.
            FamilyParameter param = fm.get_Parameter(pname);
            if (param == null)
            {
                using (var t = new Transaction(familyDocument, "Add family parameter"))
                {
                    t.Start();
                    param = fm.AddParameter(pname, group, ptype, inst);
                    t.Commit();
                }
            }
            return param;
        }

        public static void RemoveProjectParameter(Document document, String pname, ParameterType? parameterType)
        {
            // The bool returned by RawEraseProjectParameter is discarded.
            RawEraseProjectParameter(document, pname, parameterType);
        }

        private static bool RawEraseProjectParameter(Document doc, string name, 
            ParameterType? type)
        {
            var pbm = doc.ParameterBindings;
            var pitor = pbm.ForwardIterator();
            pitor.Reset();
            bool found = false;
            List<Definition> defList = new List<Definition>();
            while (pitor.MoveNext())
            {
                if (pitor.Key != null)
                {
                    // Matches by name, and by parameter type only when a type is given. A null
                    // type selects every binding with that name.
                    if (pitor.Key.Name == name)
                    {
                        if (type != null)
                        {
                            if (type != pitor.Key.ParameterType)
                            {
                                continue;
                            }
                        }

                        Definition pdef = pitor.Key;
                        if (pdef != null)
                        {
                            defList.Add(pdef);
                            found = true;
                        }
                    }
                }
            }

            // Removal happens after iteration, so the binding map is not changed while its
            // iterator is in use.
            foreach (Definition defEach in defList)
            {
                pbm.Remove(defEach);
            }

            return found;
        }


        /// <summary>
        /// Hashes the salt bytes followed by the UTF-8 id with MD5. The 16-byte hash encodes to 24
        /// Base64 characters ending in "==", which are trimmed to 22. Base64 has no '-', which
        /// HashGuidIfNotHashed relies on. A null salt returns the id unchanged.
        /// </summary>
        public static string HashGuid(this string uniqueid, byte[] salt)
        {
            if (salt == null) return uniqueid;

            byte[] idBytes = Encoding.UTF8.GetBytes(uniqueid);
            var buffer = new byte[salt.Length + idBytes.Length];
            salt.CopyTo(buffer, 0);
            idBytes.CopyTo(buffer, salt.Length);
            var hash = md5.ComputeHash(buffer);

            return Convert.ToBase64String(hash).TrimEnd(new char[] { '=' });
        }

        public static string HashElementGuid(Document doc, int elementID, byte[] salt)
        {
            // An element id of 0 gives null. Any other id must resolve to an element so that its
            // UniqueId can be read.
            if (elementID == 0)
            {
                return null;
            }

            string uID = doc.GetElement(new ElementId(elementID)).UniqueId;

            return HashGuid(uID, salt);
        }

        public static string HashGuidIfNotHashed(string uniqueid, byte[] salt)
        {
            // An id without a hyphen is treated as already hashed. Revit UniqueIds contain
            // hyphens, and the Base64 hashes never do.
            if (!uniqueid.Contains("-"))
                return uniqueid; // Already hashed

            return HashGuid(uniqueid, salt);
        }

        /// <summary>
        /// Only plan views have a view range. For them the offset of the requested plane is
        /// returned; any other view gives null.
        /// </summary>
        public static double? GetZPointFromView(this View view, PlanViewPlane cutplane)
        {
            if (view is ViewPlan vp)
            {
                var range = vp.GetViewRange();

                if (range != null)
                    return range.GetOffset(cutplane);
            }

            return null;
        }

        /// <summary>
        /// GetProjectParameterDatas fills only Definition, Name and Binding; the shared-status and
        /// GUID fields keep their defaults there.
        /// </summary>
        internal class ProjectParameterData
        {
            public Autodesk.Revit.DB.Definition Definition;
            public Autodesk.Revit.DB.ElementBinding Binding;
            public string Name;
            public bool IsSharedStatusKnown;
            public bool IsShared;
            public string GUID;
        }

        /// <summary>
        /// Initializes attributes to project parameters datas.
        /// </summary>
        private static List<ProjectParameterData> GetProjectParameterDatas(Document doc)
        {
            // Family documents give null; otherwise there is one entry per bound definition.
            if (doc.IsFamilyDocument)
            {
                return null;
            }
            if (doc == null)
            {
                return null;
            }
            var datas = new List<ProjectParameterData>();
            Autodesk.Revit.DB.DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                ProjectParameterData data = new ProjectParameterData();
                data.Definition = iterator.Key;
                data.Name = iterator.Key.Name;
                // Binding is null when the map's value is not an ElementBinding.
                data.Binding = iterator.Current as Autodesk.Revit.DB.ElementBinding;
                datas.Add(data);
            }
            return datas;
        }

        private static HashSet<string> GetProjectParameter(Autodesk.Revit.DB.Document doc)
        {
            // Null or empty data gives an empty set, never null.
            List<ProjectParameterData> parameters = GetProjectParameterDatas(doc);

            HashSet<string> projectNames = new HashSet<string>();

            if (parameters != null && parameters.Count > 0)
            {
                foreach (ProjectParameterData parameter in parameters)
                {
                    projectNames.Add(parameter.Name);
                }
            }

            return projectNames;
        }

    }
}
