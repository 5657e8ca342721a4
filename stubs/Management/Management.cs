// Stand-in for System.Management, the WMI client of .NET Framework, which Mono ships only as shells
// that throw NotImplementedException. Only the members 013's memory check (EVMERIALanguageService.
// LoseMemory, Configuration.GetSystemInfo) calls: ManagementClass(name).GetInstances(), the collection
// enumerated with foreach, and an instance's property by name. The one class served is
// Win32_ComputerSystem with TotalPhysicalMemory, read from this machine's /proc/meminfo; no other
// class is served. HDidkey's disk query (Win32_DiskDrive, read through Properties, which is not here)
// still fails, so machine-bound .jml chip files stay unreadable.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    /// <summary>An instance of a WMI class: its properties by name.</summary>
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal ManagementBaseObject() { }

        public object this[string propertyName]
        {
            get
            {
                object v;
                if (!properties.TryGetValue(propertyName, out v)) throw new ArgumentException("no property " + propertyName);
                return v;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject() { }
    }

    /// <summary>A WMI class by its name, whose instances are asked for.</summary>
    public class ManagementClass : ManagementObject
    {
        readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            if (className != "Win32_ComputerSystem")
                throw new NotSupportedException("WMI class " + className + " is not served here");
            var system = new ManagementObject();
            system.properties["TotalPhysicalMemory"] = TotalPhysicalMemory();
            return new ManagementObjectCollection(new List<ManagementBaseObject> { system });
        }

        /// <summary>The machine's memory in bytes: MemTotal (kB) of /proc/meminfo.</summary>
        static ulong TotalPhysicalMemory()
        {
            foreach (string line in File.ReadAllLines("/proc/meminfo"))
                if (line.StartsWith("MemTotal:"))
                    return ulong.Parse(line.Substring(9).Trim().Split(' ')[0]) * 1024;
            throw new InvalidOperationException("/proc/meminfo has no MemTotal");
        }
    }

    /// <summary>The instances a query gave, as foreach takes them.</summary>
    public class ManagementObjectCollection
    {
        readonly List<ManagementBaseObject> instances;

        internal ManagementObjectCollection(List<ManagementBaseObject> instances)
        {
            this.instances = instances;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(instances);
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementBaseObject> instances;
            int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> instances)
            {
                this.instances = instances;
            }

            public ManagementBaseObject Current { get { return instances[index]; } }

            object IEnumerator.Current { get { return Current; } }

            public bool MoveNext() { return ++index < instances.Count; }

            public void Reset() { index = -1; }

            public void Dispose() { }
        }
    }
}
