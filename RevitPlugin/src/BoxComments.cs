/*
 * Revit command that opens the box comments window, but only on Windows 10 or newer. The major
 * version is read through a P/Invoke call to ntdll's RtlGetVersion, and the platform must be
 * Win32NT. On older systems a message box is shown and Revit gets Cancelled. Otherwise the window
 * is opened inside a transaction, and any exception becomes Failed with message and stack trace.
 */
using System;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitPlugin {
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Manual)]
    public class BoxComments : IExternalCommand {
        /// <summary>
        /// Field order and types must match the native version structure, because the struct is
        /// filled in place by reference; reordering fields would shift every value read back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct OSVERSIONINFOEX {
            internal int OSVersionInfoSize;
            internal int MajorVersion;
            internal int MinorVersion;
            internal int BuildNumber;
            internal int PlatformId;
            /// <summary>
            /// 128 UTF-16 characters are marshalled inline, so the struct size that Marshal.SizeOf
            /// reports includes this buffer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string CSDVersion;
            internal ushort ServicePackMajor;
            internal ushort ServicePackMinor;
            internal Int16 SuiteMask;
            internal byte ProductType;
            internal byte Reserved;
        }


        [DllImport("ntdll.dll", SetLastError = true)]
        internal static extern bool RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        /// <summary>
        /// The size field is set before the call so the native side knows which structure it gets.
        /// If the call leaves the struct unfilled, MajorVersion stays 0 and the result is false.
        /// </summary>
        internal bool IsWindows10OrNewer() {
            OperatingSystem os = Environment.OSVersion;
            OSVERSIONINFOEX versionInfo = new OSVERSIONINFOEX {
                OSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX))
            };

            RtlGetVersion(ref versionInfo);

            if (os.Platform != PlatformID.Win32NT) {
                return false;
            }

            if (versionInfo.MajorVersion < 10) {
                return false;
            }

            return true;
        }
        public Result Execute(ExternalCommandData cmdData, ref string msg, ElementSet elems) {
            Result result;
            Document doc = cmdData.Application.ActiveUIDocument.Document;
            if (IsWindows10OrNewer()) {
                try {
                    using (var t = new Transaction(doc,"CalbedexBoxComments")) {
                        t.Start();
                        BoxComment.BoxComments.OpenBoxComments(cmdData.Application);
                        result = Result.Succeeded;
                        t.Commit();
                    }
                    
                }
                catch (Exception ex) {
                    msg = ex.Message + "\n\n" + ex.StackTrace;
                    result = Result.Failed;
                }
            }
            else {
                // The first argument is the message text and the second the caption.
                MessageBox.Show("Invalid operating system","You need windows 10");
                result = Result.Cancelled;
            }

            return result;
        }
    }
}
