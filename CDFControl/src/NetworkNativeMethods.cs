using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace CDFControl
{
    /// <summary>
    /// Connects to and disconnects from a remote machine's admin share through the mpr.dll
    /// networking API.
    /// </summary>
    public class NetworkNativeMethods
    {
        private static string mAdminShare = CDFControl.Properties.Resources.RemoteTrace_AdminShare;
        /// <summary>
        /// -1 means the connect attempt is still pending; any other value is the result code of
        /// WNetAddConnection3, with 0 meaning success. Because it is shared static state, only one
        /// connect can run at a time.
        /// </summary>
        private static int RemoteFinished = -1;
        /// <summary>
        /// Set from another thread to abandon the wait in ConnectTarget.
        /// </summary>
        public static bool CancelFlag = false;
        private static Thread _connectThread = null;

        #region Native Methods

        internal enum ConnectionFlags
        {
            CONNECT_INTERACTIVE = 0x00000008,
            CONNECT_PROMPT = 0x00000010,
            CONNECT_CMD_SAVECRED = 0x00001000,
        }

        #region Connection

        [DllImport("mpr.dll")]
        internal static extern int WNetAddConnection3(IntPtr hWndOwner, ref NetResource lpNetResource, string lpPassword, string lpUserName, int dwFlags);

        [DllImport("mpr.dll")]
        internal static extern int WNetCancelConnection2(string lpName, int dwFlags, bool bForce);

        #endregion Connection

        #region General Declarations

        internal enum ResourceScope : uint
        {
            Connected = 0x00000001,
            GlobalNet = 0x00000002,
            Remembered = 0x00000003,
            Recent = 0x00000004,
            Context = 0x00000005
        }
        internal enum ResourceType : uint
        {
            Any = 0x00000000,
            Disk = 0x00000001,
            Print = 0x00000002,
            Reserved = 0x00000008,
            Unknown = 0xFFFFFFFF
        }

        internal enum ResourceUsage : uint
        {
            Connectable = 0x00000001,
            Container = 0x00000002,
            NoLocalDevice = 0x00000004,
            Sibling = 0x00000008,
            Attached = 0x00000010,
            All = (Connectable | Container | Attached),
            Reserved = 0x80000000,
        }

        internal enum ResourceDisplayType : uint
        {
            Generic = 0x00000000,
            Domain = 0x00000001,
            Server = 0x00000002,
            Share = 0x00000003,
            File = 0x00000004,
            Group = 0x00000005,
            Network = 0x00000006,
            Root = 0x00000007,
            ShareAdmin = 0x00000008,
            Directory = 0x00000009,
            Tree = 0x0000000A,
            NDSContainer = 0x0000000B
        }

        /// <summary>
        /// Passed by ref to native code, so the field order must stay as declared.
        /// </summary>
        internal struct NetResource
        {
            public ResourceScope dwScope;
            public ResourceType dwType;
            public ResourceDisplayType dwDisplayType;
            public ResourceUsage dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        #endregion General Declarations
        /// <summary>Contains information about a shared resource.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct SHARE_INFO_2
        {
            /// <summary>
            /// The network name of the share.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi2_netname;
            /// <summary>
            /// The type of the share.
            /// </summary>
            public uint shi2_type;
            /// <summary>
            /// The comment of the share.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi2_remark;
            /// <summary>
            /// The permissions of the share.
            /// </summary>
            public uint shi2_permissions;
            /// <summary>
            /// The maximum number of concurrent connections to the share.
            /// </summary>
            public uint shi2_max_uses;
            /// <summary>
            /// The number of current connections to the share.
            /// </summary>
            public uint shi2_current_uses;
            /// <summary>
            /// The local path of the share.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi2_path;
            /// <summary>
            /// The password of the share.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi2_passwd;
        }

        /// <summary>
        /// Native method declaration
        /// </summary>
        [DllImport("Netapi32", CharSet = CharSet.Auto)]
        internal static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Retrieves information about a particular shared resource on the server.
        /// </summary>
        /// <param name="serverName">String that specifies the DNS or NetBIOS name of the remote server on which the function is to execute. If this parameter is NULL, the local computer is used. </param>
        /// <param name="netName">Share name for which to return information. </param>
        /// <param name="level">Information level of the data. </param>
        /// <param name="bufPtr">Receives a pointer to the buffer that contains the information. The format of this data depends on the value of the Level parameter. </param>
        /// <returns>If the function succeeds, the return value is NERR_Success.</returns>
        [DllImport("Netapi32.dll", SetLastError = true)]
        internal static extern int NetShareGetInfo(
                    [MarshalAs(UnmanagedType.LPWStr)] string serverName,
                    [MarshalAs(UnmanagedType.LPWStr)] string netName,
                    int level,
                    out IntPtr bufPtr);

        #endregion Native Methods

        /// <summary>
        /// Runs on the worker thread and publishes its result through RemoteFinished for the
        /// polling loop.
        /// </summary>
        private static void RemoteConnect(IntPtr hWndOwner,
            ref NetResource lpNetResource, string lpPassword, string lpUserName, int dwFlags)
        {
            RemoteFinished = WNetAddConnection3(hWndOwner, ref lpNetResource, lpPassword, lpUserName, dwFlags);
        }

        #region Utility Methods

        /// <summary>
        /// The connect runs on its own thread, so the caller can observe CancelFlag while an
        /// interactive credential prompt owned by hWnd is open. The caller blocks until the connect
        /// succeeds, fails or is cancelled.
        /// </summary>
        internal static void ConnectTarget(string server, IntPtr hWnd)
        {
            // Reset before starting, so a result from an earlier call is not read as this one.
            RemoteFinished = -1;
            CancelFlag = false;
            string sharePath = string.Format(@"\\{0}\{1}", server, mAdminShare);
            NetResource netResource = new NetResource();
            netResource.dwType = ResourceType.Any;
            // No local name is set, so the share is connected without a drive letter.
            netResource.lpRemoteName = sharePath;

            _connectThread = new Thread(() => RemoteConnect(hWnd, ref netResource, null, null,
                (int)ConnectionFlags.CONNECT_INTERACTIVE));
            _connectThread.Start();

            // Each pass checks for cancel, sleeps one second and then reads the result, so a result
            // that comes during a pass is read after about a second.
            while (RemoteFinished < 0)
            {
                if (CancelFlag)
                {
                    if (_connectThread != null)
                    {
                        _connectThread.Abort();
                    }
                    throw new Exception("the operation was canceled by the user");
                }

                ///thread wait
                Thread.Sleep(1000);

                if (RemoteFinished > 0)
                {
                    // A positive value is a Win32 error code, and Win32Exception supplies its
                    // message.
                    throw new Win32Exception(RemoteFinished);
                }
                if (RemoteFinished == 0)
                {
                    return;
                }
            }

            // A connect that ends before the first pass skips the loop, so its failure is
            // reported here.
            if (RemoteFinished > 0)
            {
                throw new Win32Exception(RemoteFinished);
            }
        }

        internal static void DisconnectTarget(string server)
        {
            string sharePath = string.Format(@"\\{0}\{1}", server, mAdminShare);
            int dwFlags = 0x00000000;
            // bForce true closes the connection even if files on it are still open.
            WNetCancelConnection2(sharePath, dwFlags, true);
        }

        #endregion Utility Methods
    }
}
