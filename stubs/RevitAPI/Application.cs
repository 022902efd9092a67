// Stand-in for the Revit API (Autodesk.Revit.ApplicationServices, .Creation, .Attributes, .Exceptions, DB.Architecture/.Structure/.Mechanical): plain types.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public DocumentSet Documents { get; } = new DocumentSet();
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        public ProductType Product { get; set; } = ProductType.Revit;
        public string SharedParametersFilename { get; set; } = "";
        public IDictionary<string, string> LibraryPaths { get; } = new Dictionary<string, string>();
        public IDictionary<string, string> GetLibraryPaths() => LibraryPaths;
        readonly Dictionary<string, DefinitionFile> sharedFiles = new Dictionary<string, DefinitionFile>();
        /// <summary>
        /// Any filename, even an empty one, gives a DefinitionFile that lives only in memory and is
        /// kept per name, so later calls with that name get the same one. Revit reads the file from
        /// disk and gives null when no file is set.
        /// </summary>
        public DefinitionFile OpenSharedParameterFile()
            => sharedFiles.TryGetValue(SharedParametersFilename, out var f) ? f : sharedFiles[SharedParametersFilename] = new DefinitionFile();
    }

    public class ControlledApplication
    {
        public ProductType Product { get; set; } = ProductType.Revit;
    }

    public class DocumentSet : APIObjectSet<Document> { }

    public enum ProductType { Unknown, Revit, Insight, AutoCAD }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
        public Options NewGeometryOptions() => new Options();
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum RegenerationOption { Manual }
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message = null) : base(message) { }
    }

    public class ArgumentException : ApplicationException { public ArgumentException(string message = null) : base(message) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string message = null) : base(message) { } }
    public class InternalException : ApplicationException { public InternalException(string message = null) : base(message) { } }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement { }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class MechanicalSystemType : MEPSystemType { }
}
