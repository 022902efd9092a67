/*
 * Settings subclass with a user name, auth and QA limits. Instance casts the base singleton, so it
 * is null when that singleton is not a SettingsBIM. The constructor sets both limits high.
 */
namespace RevitPlugin
{
    public class SettingsBIM : Settings
    {
        public static new SettingsBIM Instance
        {
            get
            {
                return Settings.Instance as SettingsBIM;
            }
        }

        public SettingsBIM()
        {
            QA_MaxSquareMeters = 10000000; // Allow all
            QA_MaxPolys = 20000000; // Allow all
        }

        public string UserName { get; set; }
        public string Auth { get; set; }
        public int QA_MaxSquareMeters { get; set; }
        public int QA_MaxPolys { get; set; }
    }
}
