using System;

namespace CDFControl
{
    /// <summary>
    /// Single-bit flags combined into a trace header's Flags field, such as the pointer-style MOF
    /// data used by CDFMarkerUtil.
    /// </summary>
    public class WnodeFlags
    {
        //additional flags hand in (public to API if/when needed)
        public const uint WnodeFlagTracedGuid = 0x00020000;     // denotes a trace
        public const uint WnodeFlagLogWnode = 0x00040000;       // request to log Wnode
        public const uint WnodeFlagUseGuidPointer = 0x00080000; // Guid field is pointer (internal use only)
        public const uint WnodeFlagUseMofPointer = 0x00100000;  // MOF data are pointers (internal use only)
        public const uint WnodeFlagUseNoHeader = 0x00200000;    // use wnode header, but no trace headers (internal use only)
    }
}
