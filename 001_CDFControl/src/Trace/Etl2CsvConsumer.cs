using System;

namespace CDFControl.Trace
{
    /// <summary>
    /// Decodes .etl files into a CSV file. Placeholder until the decoding issue (#6) lands.
    /// </summary>
    public class Etl2CsvConsumer : TraceConsumer
    {
        public Etl2CsvConsumer(string[] files, string csvFile, uint fileCount)
        {
            throw new NotImplementedException("issue #6: decoding");
        }
    }
}
