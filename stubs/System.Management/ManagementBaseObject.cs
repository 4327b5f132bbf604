// Stand-in for System.Management's ManagementBaseObject, PropertyDataCollection and PropertyData on
// hosts other than Windows: a WMI object as a class name and its named property values.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// A WMI object: an instance of a class such as Win32_Process, or an event.
    /// </summary>
    public class ManagementBaseObject
    {
        private readonly PropertyDataCollection properties = new PropertyDataCollection();

        internal ManagementBaseObject(string className)
        {
            ClassName = className;
        }

        /// <summary>
        /// The WMI class the object belongs to.
        /// </summary>
        internal string ClassName { get; private set; }

        /// <summary>
        /// The object's properties.
        /// </summary>
        public virtual PropertyDataCollection Properties
        {
            get
            {
                return properties;
            }
        }

        /// <summary>
        /// The value of the named property (a method's in-parameters are set this way).
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                return properties[propertyName].Value;
            }
            set
            {
                properties[propertyName].Value = value;
            }
        }
    }

    /// <summary>
    /// The properties of a WMI object, in the class's order.
    /// </summary>
    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> list = new List<PropertyData>();

        internal PropertyDataCollection()
        {
        }

        /// <summary>
        /// The named property; ManagementException when the object has none by that name.
        /// </summary>
        public virtual PropertyData this[string propertyName]
        {
            get
            {
                foreach (PropertyData property in list)
                {
                    if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return property;
                    }
                }
                throw new ManagementException("Not found");
            }
        }

        internal void Add(string propertyName, object propertyValue)
        {
            list.Add(new PropertyData(propertyName, propertyValue));
        }

        public PropertyDataEnumerator GetEnumerator()
        {
            return new PropertyDataEnumerator(list);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Walks the properties of a PropertyDataCollection.
        /// </summary>
        public class PropertyDataEnumerator : IEnumerator
        {
            private readonly List<PropertyData> list;
            private int index = -1;

            internal PropertyDataEnumerator(List<PropertyData> list)
            {
                this.list = list;
            }

            public PropertyData Current
            {
                get
                {
                    return list[index];
                }
            }

            object IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }

            public bool MoveNext()
            {
                return ++index < list.Count;
            }

            public void Reset()
            {
                index = -1;
            }
        }
    }

    /// <summary>
    /// One property of a WMI object.
    /// </summary>
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// A WMI failure, such as a property or query that does not exist.
    /// </summary>
    public class ManagementException : SystemException
    {
        internal ManagementException(string message)
            : base(message)
        {
        }
    }
}
