// Stand-in for System.Management's ManagementClass and InvokeMethodOptions on hosts other than
// Windows: the class Win32_Process and its method Create, which starts a process on this machine.

namespace System.Management
{
    /// <summary>
    /// A WMI class, for calling its methods. Only Win32_Process and its Create method are known.
    /// </summary>
    public class ManagementClass : ManagementBaseObject
    {
        /// <summary>
        /// The class at a WMI path such as \\machine\root\cimv2:Win32_Process; the stand-in acts on
        /// this machine. ManagementException for another class.
        /// </summary>
        public ManagementClass(string path)
            : base(Win32Process.ClassName)
        {
            if (!path.Substring(path.LastIndexOf(':') + 1).Equals(Win32Process.ClassName, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Not found: " + path);
            }
        }

        /// <summary>
        /// The in-parameters of Create (CommandLine, CurrentDirectory), to be set before InvokeMethod.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            CheckMethod(methodName);
            ManagementBaseObject inParameters = new ManagementBaseObject("__PARAMETERS");
            inParameters.Properties.Add("CommandLine", null);
            inParameters.Properties.Add("CurrentDirectory", null);
            return inParameters;
        }

        /// <summary>
        /// Runs Create: starts the command line and returns the out-parameters ReturnValue (0, or
        /// 9 when the program cannot be started) and ProcessId. It does not wait for the process.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            CheckMethod(methodName);
            uint processId;
            uint returnValue = Win32Process.Create((string)inParameters["CommandLine"], (string)inParameters["CurrentDirectory"], out processId);
            ManagementBaseObject outParameters = new ManagementBaseObject("__PARAMETERS");
            outParameters.Properties.Add("ProcessId", processId);
            outParameters.Properties.Add("ReturnValue", returnValue);
            return outParameters;
        }

        private static void CheckMethod(string methodName)
        {
            if (!methodName.Equals("Create", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Method not found: " + methodName);
            }
        }
    }

    /// <summary>
    /// Options of a method call; the stand-in has none.
    /// </summary>
    public class InvokeMethodOptions
    {
    }
}
