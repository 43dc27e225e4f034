// Stand-in for WMI (System.Management; Mono's throws NotImplementedException): the members Win7Helper
// calls. It answers "SELECT ... FROM Win32_QuickFixEngineering" from the stand-in machine's installed
// updates, the space-separated HotFixIDs in STANDIN_HOTFIXES; any other class has no instances.
// Built unsigned as version 4.0.0.0, so Mono loads it in place of its own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var found = new List<ManagementBaseObject>();
            // A query with a WHERE clause, or anything else after the class name, fails this match
            // and gets no instances here, whereas WMI would filter the class.
            var wql = Regex.Match(query, @"^\s*SELECT\s+.+\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (wql.Success && string.Equals(wql.Groups[1].Value, "Win32_QuickFixEngineering", StringComparison.OrdinalIgnoreCase))
            {
                var installed = Environment.GetEnvironmentVariable("STANDIN_HOTFIXES") ?? string.Empty;
                foreach (var hotFixId in installed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    found.Add(new ManagementBaseObject(new Dictionary<string, object> { { "HotFixID", hotFixId } }));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            // A property that is absent throws KeyNotFoundException here, whereas the real class
            // throws ManagementException.
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects.GetEnumerator());
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementBaseObject>.Enumerator inner;

            internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator inner)
            {
                this.inner = inner;
            }

            public ManagementBaseObject Current
            {
                get { return inner.Current; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return inner.MoveNext();
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }

            public void Dispose()
            {
            }
        }
    }
}
