namespace CDFControl
{
    /// <summary>
    /// The log file modes of a trace session, with the values of EVENT_TRACE_FILE_MODE_*.
    /// </summary>
    public enum LogFileModes : uint
    {
        EVENT_TRACE_FILE_MODE_SEQUENTIAL = 1,
        EVENT_TRACE_FILE_MODE_CIRCULAR = 2,
        EVENT_TRACE_FILE_MODE_APPEND = 4,
        EVENT_TRACE_FILE_MODE_NEWFILE = 8
    }
}
