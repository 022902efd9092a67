using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace Calbedex.Shared.Xml
{
    /// <summary>
    /// Writes values as XML elements and reads them back by type. Simple values are the element's
    /// text (invariant culture, enums by name, byte arrays in Base64), a null value is an empty
    /// element with Null="true", a list holds one Item element per entry, and any other class
    /// holds one element per public field or property, named after the member.
    /// </summary>
    public class Serializer
    {
        public const string NullAttribute = "Null";
        public const string ItemName = "Item";

        /// <summary>
        /// What GetValue returns for an element that is not there at all (an element marked as
        /// null reads as null).
        /// </summary>
        public static object GetDBNull()
        {
            return DBNull.Value;
        }

        /// <summary>
        /// Reads the child <paramref name="name"/> of <paramref name="xml"/> (or of its child
        /// <paramref name="parent"/>) as <paramref name="type"/>. Returns dbNull when either
        /// element is missing.
        /// </summary>
        public object GetValue(Type type, string name, object dbNull, XElement xml, string parent)
        {
            XElement container = xml == null || parent == null || xml.Name.LocalName == parent ? xml : xml.Element(parent);
            XElement element = container?.Element(name);
            return element == null ? dbNull : Read(type, element);
        }

        public XElement Write(string name, object value)
        {
            var element = new XElement(name);
            if (value == null)
            {
                element.SetAttributeValue(NullAttribute, "true");
                return element;
            }
            Type type = value.GetType();
            if (value is bool)
                element.Value = (bool)value ? "true" : "false";
            else if (value is double || value is float)
                element.Value = ((IFormattable)value).ToString("R", CultureInfo.InvariantCulture);
            else if (value is string || type.IsPrimitive || type.IsEnum || value is decimal)
                element.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            else if (value is DateTime)
                element.Value = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            else if (value is byte[])
                element.Value = Convert.ToBase64String((byte[])value);
            else if (value is IEnumerable)
            {
                foreach (object item in (IEnumerable)value)
                    element.Add(Write(ItemName, item));
            }
            else
            {
                foreach (MemberInfo member in Members(type))
                {
                    var field = member as FieldInfo;
                    var property = member as PropertyInfo;
                    element.Add(Write(member.Name, field != null ? field.GetValue(value) : property.GetValue(value, null)));
                }
            }
            return element;
        }

        public object Read(Type type, XElement element)
        {
            if ((string)element.Attribute(NullAttribute) == "true")
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            string text = element.Value;
            if (type == typeof(string))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type.IsPrimitive || type == typeof(decimal))
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (type == typeof(byte[]))
                return Convert.FromBase64String(text);
            object result = Activator.CreateInstance(type);
            if (result is IList)
            {
                foreach (XElement item in element.Elements(ItemName))
                    ((IList)result).Add(Read(ItemType(type), item));
                return result;
            }
            foreach (MemberInfo member in Members(type))
            {
                XElement child = element.Element(member.Name);
                if (child == null)
                    continue;
                var field = member as FieldInfo;
                if (field != null)
                    field.SetValue(result, Read(field.FieldType, child));
                else
                    ((PropertyInfo)member).SetValue(result, Read(((PropertyInfo)member).PropertyType, child), null);
            }
            return result;
        }

        private static Type ItemType(Type listType)
        {
            foreach (Type i in listType.GetInterfaces())
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    return i.GetGenericArguments()[0];
            return typeof(object);
        }

        private static IEnumerable<MemberInfo> Members(Type type)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                yield return field;
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                    yield return property;
        }
    }
}
