// Stand-in for the Configuration Manager SDK: the result objects that the service reads. An
// instance is an element of the site file (see WqlConnectionManager.cs); it holds every property,
// so Get() has nothing to fetch.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.ConfigurationManagement.ManagementProvider
{
    /// <summary>
    /// One instance, or the rows of a query when enumerated.
    /// </summary>
    public interface IResultObject : IEnumerable, IDisposable
    {
        PropertyValue this[string name] { get; }

        List<IResultObject> GetArrayItems(string name);

        void Get();
    }

    /// <summary>
    /// The value of one property: an attribute of the instance, or its child elements of that name.
    /// </summary>
    public class PropertyValue
    {
        public PropertyValue(string[] values)
        {
            StringArrayValue = values;
        }

        public string StringValue
        {
            get { return StringArrayValue.FirstOrDefault(); }
        }

        public string[] StringArrayValue { get; private set; }
    }

    public class ResultObject : IResultObject
    {
        private readonly XElement instance;
        private readonly ICollection<string> selected;
        private readonly List<IResultObject> rows;

        /// <param name="selected">The properties a query selected, or null for all of them.</param>
        public ResultObject(XElement instance, ICollection<string> selected)
        {
            this.instance = instance;
            this.selected = selected;
        }

        public ResultObject(List<IResultObject> rows)
        {
            this.rows = rows;
        }

        public static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public PropertyValue this[string name]
        {
            get
            {
                if (instance == null || (selected != null && !selected.Any(s => SameName(s, name))))
                {
                    throw new ArgumentException("Property not selected: " + name);
                }
                XAttribute attribute = instance.Attributes().FirstOrDefault(a => SameName(a.Name.LocalName, name));
                if (attribute != null)
                {
                    return new PropertyValue(new[] { attribute.Value });
                }
                return new PropertyValue(Children(name).Select(e => e.Value).ToArray());
            }
        }

        public List<IResultObject> GetArrayItems(string name)
        {
            return Children(name).Select(e => (IResultObject)new ResultObject(e, null)).ToList();
        }

        private IEnumerable<XElement> Children(string name)
        {
            return instance.Elements().Where(e => SameName(e.Name.LocalName, name));
        }

        public void Get()
        {
        }

        public IEnumerator GetEnumerator()
        {
            return (rows ?? new List<IResultObject>()).GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
