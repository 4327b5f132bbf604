/*
 * Writes a user-configured marker string as an ETW trace event on demand, from one lazily created
 * instance. Construction subscribes to the keyboard hook and registers TraceGuid as the control
 * GUID, with a native notification callback. When a trace controller enables the provider, the
 * callback stores the logger handle and sets the enabled flag; disabling clears both. TraceLog,
 * called directly or from the hotkey, sends an event only while the provider is enabled. The
 * marker text is read from the stored options, and setting it saves those options right away.
 */
using System;
using System.Windows.Forms;
using CDFControl.Properties;
using System.Runtime.InteropServices;
using CDFControl.Trace;

namespace CDFControl
{
    public class CDFMarkerUtil
    {
        public static Guid TraceGuid = CDFControl.Utility.ParseGuid(Resources.Magic_TMF_Guid_2);
        public static Guid ProviderGuid = CDFControl.Utility.ParseGuid(Resources.CDF_Provider_Guid);

        /// <summary>
        /// Read and written under the double-checked lock in Instance; volatile makes the published
        /// instance visible to threads that skip the lock.
        /// </summary>
        private static volatile CDFMarkerUtil instance = null;
        private static object syncRoot = new Object();

        EtwHandle registrationHandle;
        /// <summary>
        /// Kept in a field so the delegate handed to native registration stays reachable for as
        /// long as the provider can be called back.
        /// </summary>
        EtwNativeMethods.EtwTraceCallback etwProc;
        /// <summary>
        /// Logger handle from the enable notification, zero while disabled; it is passed to
        /// TraceEvent for every marker.
        /// </summary>
        UInt64 traceHandle;

        private bool IsTraceGuidEnabled { get; set; }

        public static CDFMarkerUtil Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new CDFMarkerUtil();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Registers one trace GUID entry pointing at eventClassGuid under controlGuid;
        /// registrationHandle stays null if the native call reports failure.
        /// </summary>
        unsafe void Initialize(Guid controlGuid, Guid eventClassGuid)
        {
            unsafe
            {
                EtwNativeMethods.TraceGuidRegistration registration = new EtwNativeMethods.TraceGuidRegistration();

                etwProc = new EtwNativeMethods.EtwTraceCallback(EtwNotificationCallback);

                registration.Guid = &eventClassGuid;
                registration.RegHandle = null;

                registrationHandle = EtwHandle.RegisterTraceGuids(
                                                etwProc,
                                                controlGuid,
                                                registration);
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the hook exists by the time the
        /// constructor subscribes to it.
        /// </summary>
        private MiscOption mMiscOption = OptionUtil.Instance.GetMiscOption();
        private KeyboardHook mKeyboardHook = new KeyboardHook();

        private CDFMarkerUtil()
        {
            mKeyboardHook.KeyPressed += new EventHandler<KeyPressedEventArgs>(TraceLog);
            Initialize(TraceGuid, ProviderGuid);
        }

        /// <summary>
        /// Ctrl+M; until this is called, markers are only written by calling TraceLog directly.
        /// </summary>
        public void RegisterHotKey()
        {
            mKeyboardHook.RegisterHotKey(ModifierKeys.Control, Keys.M);
        }

        public string CDFMarkerTraceStatements
        {
            get
            {
                return mMiscOption.CDFMarkerText;
            }

            set
            {
                mMiscOption.CDFMarkerText = value;
                mMiscOption.Save();
            }
        }

        /// <summary>
        /// Builds a header plus two MOF items that are pointers, which is what the UseMofPointer
        /// flag declares: one to a type value and one to the marker text. Returns the TraceEvent
        /// status.
        /// </summary>
        unsafe UInt32 TraceInternal()
        {
            MofEvent evtInfo = new MofEvent();

            evtInfo.Header.Guid = TraceGuid;
            evtInfo.Header.Type = 0xff;
            evtInfo.Header.ClientContext = 0;
            evtInfo.Header.Flags = WnodeFlags.WnodeFlagUseMofPointer;
            evtInfo.Header.BufferSize = (UInt32)sizeof(MofEvent);

            // Add user message as Unicode.
            Int32 typeId1 = 15;
            evtInfo.Mof1.Length = (UInt32)sizeof(Int16);
            evtInfo.Mof1.Data = (IntPtr)(&typeId1);

            // Counts the terminating null character, so a 3-character text gives (3+1)*2 = 8
            // bytes.
            UInt32 noOfBytes = (UInt32)((CDFMarkerTraceStatements.Length + 1) * sizeof(Char));
            // Pinning keeps the text pointer valid, so the event must be sent inside this block.
            fixed (char* ptr = CDFMarkerTraceStatements)
            {
                evtInfo.Mof2.Data = (IntPtr)ptr;
                evtInfo.Mof2.Length = noOfBytes;

                return Trace(&evtInfo);
            }
        }

        void TraceLog(Object sender, KeyPressedEventArgs e)
        {
            TraceLog();
        }

        public void TraceLog()
        {
            if (IsTraceGuidEnabled)
            {
                TraceInternal();
            }
        }

        unsafe UInt32 Trace(MofEvent* evt)
        {
            return EtwNativeMethods.TraceEvent(traceHandle, (char*)evt);
        }

        /// <summary>
        /// A null buffer returns 0xFFFFFFFF. On enable, the header's HistoricalContext becomes the
        /// logger handle; the flags and level are fetched but their values are not kept. Other
        /// request codes change nothing and return 0.
        /// </summary>
        unsafe uint EtwNotificationCallback(
            uint requestCode,
            System.IntPtr context,
            System.IntPtr bufferSize,
            byte* buffer)
        {
            if (null == buffer)
                return unchecked((UInt32)(-1));

            EventTraceHeader* etwHeader = (EventTraceHeader*)buffer;

            switch (requestCode)
            {
                case EtwNativeMethods.EtwConstants.WMI_ENABLE_EVENTS:
                    // Enable the event notifications.
                    traceHandle = etwHeader->HistoricalContext;
                    EtwNativeMethods.GetTraceEnableFlags(traceHandle);
                    EtwNativeMethods.GetTraceEnableLevel(traceHandle);
                    IsTraceGuidEnabled = true;
                    break;

                case EtwNativeMethods.EtwConstants.WMI_DISABLE_EVENTS:
                    // Disable the event notifications.
                    traceHandle = 0;
                    IsTraceGuidEnabled = false;
                    break;
            }
            return 0;
        }
    }
}
