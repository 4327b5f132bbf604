using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CDFControl.Trace
{
    /// <summary>
    /// Decodes .etl files into a CSV file: one row per event that passes the applied parsing
    /// filter, under Constants.csvFileHeader. With ConsumerOption.SeparateCsvOutput a new file
    /// starts after every SeparateCsvLine rows; later parts insert _2, _3, ... before the extension.
    /// </summary>
    public class Etl2CsvConsumer : TraceConsumer
    {
        private ConsumerOption mOption = OptionUtil.Instance.GetConsumerOption();
        private string mCsvFile;
        private StreamWriter mWriter;
        private int mPart;
        private uint mRows;

        public Etl2CsvConsumer(string[] files, string csvFile, uint fileCount)
            : base(files, fileCount)
        {
            mCsvFile = csvFile;
        }

        /// <summary>
        /// Writes the event as a row when it passes the filter.
        /// </summary>
        protected override void OnMessage(LogMessageEventArg e)
        {
            base.OnMessage(e);
            DecodedEvent d = e.DecodedEvent;
            if (!FormParsingFilterMain.PassesFilter(d))
            {
                return;
            }

            if (mWriter == null || (mOption.SeparateCsvOutput && mRows == mOption.SeparateCsvLine))
            {
                NextPart();
            }
            string[] fields =
            {
                d.Index.ToString(), d.CPU.ToString(), d.Time.ToString("MM/dd/yyyy-HH:mm:ss.ffffff", CultureInfo.InvariantCulture),
                d.ThreadId.ToString(), d.ProcessId.ToString(), d.Module, d.Source, d.Line.ToString(), d.Function, d.Level, d.Class, d.Message
            };
            mWriter.WriteLine(string.Join(",", fields.Select(Quote)));
            mRows++;
        }

        /// <summary>
        /// Closes the file; writes the header alone when no row passed.
        /// </summary>
        protected override void OnComplete()
        {
            if (mWriter == null)
            {
                NextPart();
            }
            mWriter.Dispose();
            mWriter = null;
        }

        /// <summary>
        /// Closes the current file and starts the next part with the header, in a folder created
        /// when missing.
        /// </summary>
        private void NextPart()
        {
            if (mWriter != null)
            {
                mWriter.Dispose();
            }
            mPart++;
            string file = mPart == 1 ? mCsvFile : mCsvFile.Insert(mCsvFile.Length - Path.GetExtension(mCsvFile).Length, "_" + mPart);
            Logger.Instance.Info("Etl2CsvConsumer: writing " + file);
            FileUtil.TryCreateFolder(Path.GetDirectoryName(Path.GetFullPath(file)));
            mWriter = new StreamWriter(file, false);
            mWriter.WriteLine(Constants.csvFileHeader);
            mRows = 0;
        }

        /// <summary>
        /// The field as CSV: quoted, with quotes doubled, when it holds a comma, quote or line break.
        /// </summary>
        private static string Quote(string field)
        {
            if (field == null)
            {
                return string.Empty;
            }
            if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return field;
            }
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
