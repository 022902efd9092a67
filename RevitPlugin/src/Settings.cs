using System;
using System.Collections.Generic;
using Calbedex.Shared.Geometry3D;
using Calbedex.Shared.Util;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Reflection;

namespace RevitPlugin
{
    /// <summary>
    /// Process-wide settings. Loading prefers a subclass found in the executing assembly, so that
    /// subclass's extra fields are read from and written to the same file.
    /// </summary>
    public class Settings
    {
        private static Settings _Instance;

        /// <summary>
        /// If the value changes, then store permanently to file
        /// </summary>
        public bool WriteRFA;
        /// <summary>
        /// If the value changes, then store permanently to file
        /// </summary>
        public bool WriteUnknownInstances = true;
        /// <summary>
        /// If the value changes, then store permanently to file
        /// </summary>
        public bool WriteDC3 = true;

        /// <summary>
        /// If the value changes, then store permanently to file
        /// </summary>
        public bool ExternalRFA = true;

        /// <summary>
        /// If the value changes, then store permanently to file
        /// </summary>
        public bool AllowTwoSidedPolygons = true;

        /// <summary>
        /// If the value changes, then store permanently to file
        /// </summary>
        public bool RfaHttpService;

        public string tempDir;

        /// <summary>
        /// Base address of a server on this machine that EndPoints uses instead of its own
        /// addresses, e.g. http://127.0.0.1:8080/; empty keeps them.
        /// </summary>
        public string LocalServer;

        protected Settings()
        {
        }

        ~Settings()
        {
            // Only the object currently held by Instance writes back. Any other finalized instance
            // never touches the file.
            if (this == Instance)
            {
                // Check if the settings in memory are equal to the ones on disk.
                // If not write them.  Important to only write when different
                // because otherwise we might accidentally spot a different config
                // when several instances of software are running concurrently.
                var baseSettings = Load();
                if (!AllSettingsEqual(baseSettings, Instance)) Save();
            }
        }

        public static Settings Instance
        {
            get
            {
                // Load returns null when the settings type cannot be built, which leaves _Instance
                // null, so the next access tries again.
                if (_Instance == null)
                {
                    _Instance = Load();
                }
                return _Instance;
            }
            set { _Instance = value; }
        }

        protected static string BaseFile
        {
            // Read-only default beside the assembly, e.g. Plugin.dll gives Plugin.xml. Save never
            // writes here.
            get { return Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, "xml"); }
        }

        protected static string CustomFile
        {
            get
            {
                var newName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
                // Names containing this token are cut at the first '-', e.g.
                // "CalbedexBPPlugin2014-x" reads and writes "CalbedexBPPlugin2014.xml".
                if (newName.Contains("CalbedexBPPlugin2014")) // runs on recent Revit version dll but old settings file!!!
                {
                    newName = newName.Split('-')[0];
                }

                // Per-user file under roaming AppData. Save always targets this one.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), newName + ".xml");
            }
        }

        public static string RFATemplateFile
        {
            get { return Path.Combine(Path.GetDirectoryName(BaseFile), "template.rft"); }
        }

        private static Settings Load()
        {
            try
            {
                // The type is resolved first so XmlSerializer reads the subclass's fields, not
                // just the base ones.
                var type = GetTypeFromAssembly();
                var settings = type.GetConstructor(new Type[] { }).Invoke(new object[] { }) as Settings;

                // The per-user file wins whenever it exists. The base file is only read when it
                // does not.
                var settingsfilename = File.Exists(CustomFile) ? CustomFile : BaseFile;
                if (File.Exists(settingsfilename))
                {
                    try
                    {
                        var reader = new XmlSerializer(type);
                        using (StreamReader file = new StreamReader(settingsfilename))
                        {
                            // An empty file, or one that fails to deserialize, yields the freshly
                            // built instance with field-initializer defaults. The other file is not
                            // tried.
                            if (file != null && !file.EndOfStream)
                            {
                                var conf = reader.Deserialize(file) as Settings;
                                file.Close();
                                if (conf != null)
                                {
                                    return conf;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // always just get default file!!!
                    }
                }

                return settings;
            }
            catch
            {
                // Null here means the type or its parameterless constructor failed.
                return null;
            }
        }

        /// <summary>
        /// With several subclasses, the last one enumerated is used. The constructor is invoked
        /// only as a probe and its result is discarded.
        /// </summary>
        private static Type GetTypeFromAssembly()
        {
            Type type = typeof(Settings);
            foreach (var o in GetTypesSafely(System.Reflection.Assembly.GetExecutingAssembly()))
            {
                try
                {
                    if (o.IsSubclassOf(typeof(Settings)) && o != typeof(Settings))
                    {
                        type = o;
                        o.GetConstructor(new Type[] { }).Invoke(new object[] { });
                    }
                }
                catch (Exception)
                {

                }
            }

            return type;
        }

        private static IEnumerable<Type> GetTypesSafely(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // On a partial load failure, the types that did load are still scanned.
                return e.Types.Where(x => x != null);
            }
        }

        public void Save()
        {
            try
            {
                // Overwrites the per-user file. Any error is swallowed, and the caller gets no
                // signal.
                TextWriter file = new StreamWriter(CustomFile);
                var ser = new XmlSerializer(GetType());
                ser.Serialize(file, this);
                file.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Compares every public and non-public instance field of the resolved type by name, and
        /// stops at the first difference.
        /// </summary>
        private bool AllSettingsEqual(Settings baseSettings, Settings settings)
        {
            Type type = GetTypeFromAssembly();
            var fields = GetFields(type);
            foreach (var fi in fields)
            {
                var key = fi.Name;
                var value = fi.GetValue(settings);
                if (!SettingEqual(type, baseSettings, key, value)) return false;
            }
            return true;
        }

        private static System.Reflection.FieldInfo[] GetFields(Type type)
        {
            return type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        }

        private bool SettingEqual(Type type, Settings settings, string inputKey, object inputValue)
        {
            var fields = GetFields(type);
            foreach (var fi in fields)
            {
                var key = fi.Name;
                var value = fi.GetValue(settings);
                // Boxed values are separate objects, so == alone fails for equal bools. Equals
                // catches those, and two nulls count as equal via ==.
                if (key == inputKey && (inputValue == value || (value != null && value.Equals(inputValue)))) return true;
            }
            return false;
        }
    }
}
