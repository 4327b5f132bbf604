using System;
using System.Windows.Forms;

namespace CDFControl
{
    /// <summary>
    /// Placeholder until the decoding issue (#6) lands.
    /// </summary>
    public class FormParsingFilterMain : Form
    {
        public static void ApplyFilter()
        {
            throw new NotImplementedException("issue #6: parsing filters");
        }
    }
}
