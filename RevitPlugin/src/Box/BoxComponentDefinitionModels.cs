/*
 * Two plain holders, each pairing a key with a string value through public fields: one keyed by
 * string, one by int, both with an empty parameterless constructor.
 */
namespace RevitPlugin.Box
{
    using System.Reflection;

    [Obfuscation(ApplyToMembers = true, Exclude = true, Feature = "renaming")]
    public class KeyValueStringString
    {
        public string Key;
        public string Value;

        public KeyValueStringString()
        {
        }
    }

    [Obfuscation(ApplyToMembers = true, Exclude = true, Feature = "renaming")]
    public class KeyValueIntString
    {
        public int Key;
        public string Value;

        public KeyValueIntString()
        {
        }
    }
}
