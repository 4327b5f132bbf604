using System;
using System.Windows.Forms;

namespace CDFControl
{
    /// <summary>
    /// The main window. Placeholder until the window issue (#8) lands.
    /// </summary>
    public class FormMain : Form
    {
        public static string mTraceStartTime;
        public static string mTraceStopTime;

        public FormMain()
        {
            throw new NotImplementedException("issue #8: the main window");
        }
    }
}
