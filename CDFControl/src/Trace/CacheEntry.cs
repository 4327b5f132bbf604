using System.Collections.Generic;

namespace CDFControl.Trace
{
    /// <summary>
    /// The TMFs found for one GUID and how far their search has gone.
    /// </summary>
    public class CacheEntry
    {
        public CacheState State = CacheState.NotSearched;
        public List<TMF> FoundTMFs = new List<TMF>();
    }
}
