// Stand-in for System.Management (WMI), off Windows only: the instances of a WMI class are the files of
// $WINDOWS_STANDIN/<class>, their properties the Key=Value lines (Win32_Product: Name, Version,
// InstallLocation; Win32_Service: Name, State, StartMode). Win32_Service's ChangeStartMode writes StartMode.
using System.Collections.Generic;
using System.Linq;
using WindowsStandIn;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public IEnumerable<ManagementObject> GetInstances()
        {
            return StandInStore.GetNames(className).Select(name => new ManagementObject(className, name)).ToList();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly string className;
        private readonly string name;

        internal ManagementObject(string className, string name)
        {
            this.className = className;
            this.name = name;
        }

        public object this[string propertyName]
        {
            get
            {
                string value;
                return StandInStore.Read(className, name).TryGetValue(propertyName, out value) ? value : null;
            }
        }

        /// <returns>0 on success, as WMI's methods return</returns>
        public object InvokeMethod(string methodName, object[] args)
        {
            // Only ChangeStartMode on Win32_Service works here; WMI would run any method the class
            // defines.
            if (className != "Win32_Service" || methodName != "ChangeStartMode")
            {
                throw new NotSupportedException(className + "." + methodName);
            }
            StandInStore.Write(className, name, "StartMode", (string)args[0]);
            return 0u;
        }
    }
}
