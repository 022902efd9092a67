/*
 * Describes a file referenced from a manifest and writes it as an XML element named by the
 * subclass's xTypeName. A payload is written with a fragment-file marker as its path and its own
 * file name in overridefilename. Any other file is written with its stored path. DbeDependencyFile
 * is the dependencyfile kind.
 */
using System.Xml.Linq;
using Calbedex.Shared.Geometry3D;

namespace RevitPlugin {
    public abstract class DbeContentReference {
        public abstract string xTypeName { get; }
        public string FilePath;
        public bool IsPayload;

        public DbeContentReference(string FilePath) {
            this.FilePath = FilePath;
        }

        public virtual XElement CreateManifest(Double3 project2Dbe) {
            var el = new XElement(xTypeName);
            el.SetAttributeValue("filepath", IsPayload ? "<fragmentfile>" : this.FilePath);
            if (IsPayload) {
                el.SetAttributeValue("overridefilename", System.IO.Path.GetFileName(FilePath));
            }

            return el;
        }
    }

    public class DbeDependencyFile : DbeContentReference {
        public DbeDependencyFile(string FileName) : base(FileName) { }
        public override string xTypeName { get { return "dependencyfile"; } }
    }
}
