namespace CDFControl.HPC
{
    /// <summary>
    /// One predefined HPC trace message: the row of the pTraceMessages table it came from.
    /// </summary>
    public class TraceMessage
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor.
        /// </summary>
        public TraceMessage()
        {
        }

        public TraceMessage(string name, string guid, string source, string controlCode, string level, string format)
        {
            Name = name;
            Guid = guid;
            Source = source;
            ControlCode = controlCode;
            Level = level;
            Format = format;
        }

        public string Name { get; set; }
        public string Guid { get; set; }
        public string Source { get; set; }
        public string ControlCode { get; set; }
        public string Level { get; set; }
        public string Format { get; set; }
    }
}
