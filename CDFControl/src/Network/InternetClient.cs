using System;

namespace CDFControl.Network
{
    /// <summary>
    /// The download client of the TMF cache, bound to the window that owns its prompts.
    /// </summary>
    public class InternetClient : IDisposable
    {
        private IntPtr mOwner;

        public InternetClient(IntPtr owner)
        {
            mOwner = owner;
        }

        public void Dispose()
        {
            mOwner = IntPtr.Zero;
        }
    }
}
