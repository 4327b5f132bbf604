// Stand-in for System.Management's ManagementObjectSearcher and ManagementObjectCollection on hosts
// other than Windows: answers the WQL queries "SELECT * FROM Win32_Process" and "SELECT * FROM
// Win32_Process WHERE ProcessId = N" from /proc, on this machine whatever the scope.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Runs a WQL query for instances of a class.
    /// </summary>
    public class ManagementObjectSearcher : Component
    {
        private static readonly Regex SelectAll = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+ProcessId\s*=\s*(\d+))?\s*$", RegexOptions.IgnoreCase);

        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>
        /// A query in a namespace such as \\machine\root\cimv2; the stand-in answers from this
        /// machine.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
            : this(queryString)
        {
        }

        /// <summary>
        /// The instances the query selects; ManagementException for a query this stand-in does not
        /// know.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match match = SelectAll.Match(queryString);
            if (!match.Success || !match.Groups[1].Value.Equals(Win32Process.ClassName, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid query: " + queryString);
            }
            if (!match.Groups[2].Success)
            {
                return new ManagementObjectCollection(Win32Process.GetAll());
            }
            List<ManagementBaseObject> found = new List<ManagementBaseObject>();
            ManagementBaseObject process = Win32Process.Read(int.Parse(match.Groups[2].Value));
            if (process != null)
            {
                found.Add(process);
            }
            return new ManagementObjectCollection(found);
        }
    }

    /// <summary>
    /// The objects a query returned.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> list;

        internal ManagementObjectCollection(List<ManagementBaseObject> list)
        {
            this.list = list;
        }

        /// <summary>
        /// The number of objects.
        /// </summary>
        public int Count
        {
            get
            {
                return list.Count;
            }
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(list);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Nothing to release here; WMI releases its COM objects.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Walks the objects of a ManagementObjectCollection.
        /// </summary>
        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> list;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> list)
            {
                this.list = list;
            }

            public ManagementBaseObject Current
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

            public void Dispose()
            {
            }
        }
    }
}
