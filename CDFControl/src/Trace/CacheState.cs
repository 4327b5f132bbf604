namespace CDFControl.Trace
{
    /// <summary>
    /// How far the search for a GUID's TMF has gone; the sources are tried in this order.
    /// </summary>
    public enum CacheState
    {
        NotSearched,
        DiskCacheSearchCompleted,
        PathSearchCompleted,
        ClassicServerSearchCompleted,
        AllSearchCompleted
    }
}
