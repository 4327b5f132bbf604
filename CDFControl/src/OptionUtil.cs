/*
 * Keeps one shared set of option objects for the program, loading each from XML settings when the
 * class is first used and falling back to a new default object when loading returns null. Callers
 * read or replace them through the shared Instance, and SaveAll writes all five back.
 * ConsumerThreadContext groups the values handed to a consumer worker thread.
 */
using System.Windows.Forms;
using CDFControl;


namespace CDFControl
{
    public class OptionUtil
    {
        /// <summary>
        /// Private so that the static Instance is the only object. Each load is followed by a null
        /// check, so every field is non-null once construction ends.
        /// </summary>
        private OptionUtil()
        {
            Logger.Instance.Debug("Load Controller Option");
            mControllerOption = XmlSetting.Load<ControllerOption>();
            if (mControllerOption == null)
            {
                mControllerOption = new ControllerOption();
            }

            Logger.Instance.Debug("Load Consumer Option");
            mConsumerOption = XmlSetting.Load<ConsumerOption>();
            if (mConsumerOption == null)
            {
                mConsumerOption = new ConsumerOption();
            }

            Logger.Instance.Debug("Load filter Option");
            mFilterOption = XmlSetting.Load<FilterRules.ParsingFilterOption>();
            if (mFilterOption == null)
            {
                mFilterOption = new FilterRules.ParsingFilterOption();
            }

            Logger.Instance.Debug("Load HPC default format Option");
            mHPCFormatOption = XmlSetting.Load<HPCFormatOption>();
            if (mHPCFormatOption == null)
            {
                mHPCFormatOption = new HPCFormatOption();
            }
                
            Logger.Instance.Debug("Load other Option");
            mMiscOption = XmlSetting.Load<MiscOption>();
            if (mMiscOption == null)
            {
                mMiscOption = new MiscOption();
            }
            Logger.Instance.Debug("End of Load option");
        }

        /// <summary>
        /// Calls Save on each field without a null check. The constructor fills every field, but
        /// the setters accept any value, so a null passed to a setter makes this throw.
        /// </summary>
        public void SaveAll()
        {
            mControllerOption.Save();
            mConsumerOption.Save();
            mFilterOption.Save();
            mHPCFormatOption.Save();
            mMiscOption.Save();
        }

        public ControllerOption GetControllerOption()
        {
            return mControllerOption;
        }


        /// <summary>
        /// Replaces the object every caller of Instance sees from now on. Nothing is written to
        /// disk until SaveAll runs.
        /// </summary>
        public void SetControllerOption(ControllerOption option)
        {
            mControllerOption = option;
        }

        public ConsumerOption GetConsumerOption()
        {
            return mConsumerOption;
        }


        public void SetConsumerOption(ConsumerOption option)
        {
            mConsumerOption = option;
        }

        public FilterRules.ParsingFilterOption GetParsingFilterOption()
        {
            return mFilterOption;
        }

        public HPCFormatOption GetHPCFormatOption()
        {
            return mHPCFormatOption;
        }


        public MiscOption GetMiscOption()
        {
            return mMiscOption;
        }

        private ControllerOption mControllerOption = null;
        private ConsumerOption mConsumerOption = null;
        private FilterRules.ParsingFilterOption mFilterOption = null;
        private MiscOption mMiscOption = null;
        private HPCFormatOption mHPCFormatOption = null;
        /// <summary>
        /// Created by the static initializer, so all five options load when OptionUtil is first
        /// accessed.
        /// </summary>
        public static readonly OptionUtil Instance = new OptionUtil();
    }

    /// <summary>
    /// Carries no logic of its own; every field is public and starts at its default value.
    /// </summary>
    public class ConsumerThreadContext
    {
        public ConsumerThreadContext()
        {
        }

        /// <summary>
        /// CSV file name.
        /// </summary>
        public string csvFileName
        {
            get;
            set;
        }

        public uint threadNum;
        public uint fileCount;
        public System.Threading.ManualResetEvent doneEvent;
        public string[] FileName;
        public Trace.Etl2CsvConsumer consumer;
        public System.Threading.Thread th;
    }
}
