namespace RevitPlugin
{
    /// <summary>
    /// A name and value written as an attribute of a room, for example Name or Number.
    /// </summary>
    public class AttributeX
    {
        public string Name;
        public string Value;

        public AttributeX(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// A parameter of a room or area. Type is the measurement type (the display unit), or null
    /// for a value without unit; StorageType is how Revit stores the value.
    /// </summary>
    public class PropertyX
    {
        public string Name;
        public string Value;
        public string Type;
        public string StorageType;

        public PropertyX(string name, string value, string measurementType, string storageType)
        {
            Name = name;
            Value = value;
            Type = measurementType;
            StorageType = storageType;
        }
    }

    /// <summary>
    /// A triangle of a room's floor in the drawing's UV coordinates.
    /// </summary>
    public class TriangleX
    {
        public struct UVCoord
        {
            public double U;
            public double V;
        }

        public UVCoord[] Coords = new UVCoord[3];
    }
}
