using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using log4net;

namespace CDFControl
{
    internal static class Program
    {
        private const int ATTACH_PARENT_PROCESS = -1;

        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// the main entry of CDF trace
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                Logger.Instance.Debug(string.Format("Main Entry: args = '{0}'", string.Join(" ", args)));

                XmlSetting.CreateConfigurationFileIfNotExist(); // Create XML file if it does not exist

                // User provides FeatureName as commandline options - CDFControl runs as a Console app
                if (args.Length != 0)
                {
                    CommandLine.Instance.ParseOption(args);
                    CommandLine.Instance.InitCdfMarker();
#if DEBUG
#else
                    AttachConsole(ATTACH_PARENT_PROCESS);
#endif
                    CommandLine.Instance.InitOption();

                    CommandLine.Instance.DisplayHeader();

                    try
                    {
                        if (CommandLine.Instance.Process())
                        {
                            CommandLine.Instance.DisplayFooter();
                            OptionUtil.Instance.SaveAll();
                            return 0;
                        }
                        else
                        {
                            CommandLine.Instance.DisplayFooter();
                        }
                    }
                    catch (Exception e)
                    {
                        CommandLine.Instance.DisplayError(e);
                        return -1;
                    }
                }

                // The user will go through GUI 
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new FormMain());
                OptionUtil.Instance.SaveAll();
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Fatal Error!", e);
                throw e;
            }
            return 0;

        }
    }
}
