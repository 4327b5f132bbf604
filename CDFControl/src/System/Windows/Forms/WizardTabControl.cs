using System;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    /// <summary>
    /// Extension of the WinForms TabControl which hides the tab headers,
    /// thereby giving you a Wizard style user interface.
    /// </summary>
    public class WizardTabControl : TabControl
    {
        private const int TCM_ADJUSTRECT = 0x1328;

        /// <summary>
        /// Low level handler for all of the windows messages that are sent to a form.
        /// Overridden so that we can check out the message before the TabControl handles it.
        /// </summary>
        /// <param name="m">The Win32 message that has just been sent.</param>
        protected override void WndProc(ref Message m)
        {
            //Hide the TabControl's tab headers by intercepting the windows message which would
            //usually display them. Returning 0 at this point indicates that we have handled
            //the message and that the TabControl should take no further action.
            if( m.Msg == TCM_ADJUSTRECT && !DesignMode )
            {
                m.Result=IntPtr.Zero;
                return;
            }
            // Every other message, and this one at design time, goes to the TabControl as usual,
            // so the headers stay visible in the designer and pages can still be switched there.
            base.WndProc(ref m);
        }
    }
}
