using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

namespace Shell
{
    /// <summary>
    /// Startup check: derives a code from the HAL device ID and shows a notice unless the first
    /// line of the license file matches that code's hash.
    /// </summary>
    public sealed class Module1
    {
        private const int ERROR_NOT_SUPPORTED = 50;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        [DllImport("Coredll", EntryPoint = "Sleep", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void Sleep(long dwMilliseconds);

        [DllImport("CoreDll.dll", EntryPoint = "KernelIoControl", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool KernelIoControl(int dwIoControlCode,
            IntPtr lpInBuf,
            int nInBufSize,
            byte[] lpOutBuf,
            int nOutBufSize,
            ref int lpBytesReturned);
        [DllImport("CoreDll.dll", EntryPoint = "CreateProcess", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int CreateProcess([MarshalAs(UnmanagedType.VBByRefStr)]ref String imageName, [MarshalAs(UnmanagedType.VBByRefStr)]ref String cmdLine, IntPtr lpProcessAttributes,
                                        IntPtr lpThreadAttributes, int boolInheritHandles, int dwCreationFlags,
                                        IntPtr lpEnvironment, IntPtr lpszCurrentDir, byte[] si, ProcessInfo pi);
        [DllImport("CoreDll.dll", EntryPoint = "WaitForSingleObject", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int WaitForSingleObject(IntPtr Handle, int Wait);
        [DllImport("CoreDll.dll", EntryPoint = "GetLastError", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int GetLastError();
        [DllImport("CoreDll.dll", EntryPoint = "CloseHandle", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int CloseHandle(IntPtr Handle);

        private static int METHOD_BUFFERED = 0;
        private static int FILE_ANY_ACCESS = 0;
        private static int FILE_DEVICE_HAL = 0x00000101;

        /// <summary>
        /// Static fields are initialized in text order, so the three constants above must stay
        /// declared first. Computed: (0x101 &lt;&lt; 16) | (21 &lt;&lt; 2) = 0x01010054.
        /// </summary>
        private static int IOCTL_HAL_GET_DEVICEID = ((FILE_DEVICE_HAL << 16) |
                                                     (FILE_ANY_ACCESS << 14) |
                                                     (21 << 2) |
                                                     METHOD_BUFFERED);
        /// <summary>
        /// ProcessInfo is a class with sequential layout, so it is passed by reference and the
        /// native call fills its fields in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class ProcessInfo
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int ProcessId;
            public int ThreadId;
        }

        private static string progPath = @"\windows\hibernate.exe";
        private static ProcessInfo pi = new ProcessInfo();
      
        /// <summary>
        /// Blocks until the started process exits. It returns false if creation fails or the wait
        /// does not end with WAIT_OBJECT_0. A null pi is replaced by a local instance the caller
        /// never sees.
        /// </summary>
        public static bool CreateProcess(string ExeName, string CmdLine, ProcessInfo pi)
        {
            int WAIT_FOREVER = -1;
            int Ret;
            int create_flags = 0;
            byte[] si = null; // STARTUPINFO;

            if (pi == null)
            {
                pi = new ProcessInfo();
            }

            // A zero-filled 129-byte block is passed as the startup info.
            si = new byte[129];

            Ret = CreateProcess(ref ExeName, ref CmdLine, IntPtr.Zero, IntPtr.Zero, 0,
                                create_flags, IntPtr.Zero, IntPtr.Zero, si, pi);

            if (0 == Ret)
            {
                return false;
            }

            // -1 is INFINITE, so this returns only when the process ends.
            Ret = WaitForSingleObject(pi.hProcess, WAIT_FOREVER);

            // Both handles are closed whether or not the wait succeeded.
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);

            if (0 != Ret) // 0 is WAIT_OBJECT_0
            {
                return false;
            }

            return true;
        } // CreateProcess

        /// <summary>
        /// Each character code is XORed with 9 and written as a decimal, with "-" after every 4th
        /// character. For example "1234" gives 56, 59, 58, 61, that is "56595861-". An empty input
        /// gives "".
        /// </summary>
        public static string calcolahash(string s)
        {
            string result = "";
            string parte = "";
            int i;

            for (i = 1; i <= s.Length; i++)
            {
                parte = s.Substring(i - 1, 1);
                int val = Strings.Asc(parte);

                val ^= 9; 

                parte = val.ToString();
                if (i % 4 == 0)
                {
                    parte += "-";
                }

                result += parte;
            }

            return result;
        }

        public static bool verifica(string cod,string ser)
        {
            string s;
            
            // Only the first line of the file is compared, case-sensitively and byte for byte.
            if (File.Exists(@"\my documents\RomLicense"))
            {
                StreamReader sr = new StreamReader(@"\my documents\RomLicense");
                s = sr.ReadLine();
            }
            else
            {
                return false;
            }

            if (Strings.StrComp(ser, s, CompareMethod.Binary) == 0)
            {
               return true;
            }

            return false;
        }

        public static void Main()
        {
            
            
            System.Object result;
            bool ok;

            // When GetDeviceID throws, this text is processed the same way as a real ID.
            string deviceID = "impossibile recuperare in ID!!!";

            try
            {
                deviceID = GetDeviceID();
            }
            catch (Exception e)
            {
                
            }

            string fileid = "";
            string parte="";
            string so="";

            // Zeros and hyphens are removed before every 4th character is kept. For example
            // "0A1B2C3D-4E5F" becomes "A1B2C3D4E5F", which gives "24". Its hash is "5961".
            deviceID=deviceID.Replace("0","");
            deviceID=deviceID.Replace("-","");

            for (int i = 1; i <= deviceID.Length; i++)
            {
                parte = deviceID.Substring(i - 1, 1);
                if (i % 4 == 0)
                {
                    so += parte;
                }
            }
            fileid = so;
            // The form shows fileid, while the file must hold its hash.
            string hash = calcolahash(fileid);
            ok = verifica(fileid, hash);
            if (!ok)
            {
                Form mybox =new Form();
                mybox.MinimizeBox=false;
                
                Label mylabel = new Label();
                mylabel.Parent = mybox;
                mylabel.Text = "Questa rom è stata assemblata da velnovik!!!";
                mylabel.Top = 10;

                mylabel.Left = 1;
                mylabel.Width = 238;
                mylabel.TextAlign = ContentAlignment.MiddleCenter;

                Label mylabel1 = new Label();
                mylabel1.Parent = mybox;
                mylabel1.Text = "Per disabilitare questo avvertimento";
                mylabel1.Top = mylabel.Top + mylabel.Height;
                mylabel1.Left = 5;
                mylabel1.Width = 230;
                mylabel1.TextAlign = ContentAlignment.MiddleCenter;

                Label mylabel2 = new Label();
                mylabel2.Parent = mybox;
                mylabel2.Text = "inserisci un serial valido!";
                mylabel2.Top = ERROR_NOT_SUPPORTED;
                mylabel2.Left = 5;
                mylabel2.Width = 230;
                mylabel2.TextAlign = ContentAlignment.MiddleCenter;

                Label mylabel3 = new Label();
                mylabel3.Parent = mybox;
                mylabel3.Text = "mandami un mp su xda con il codice";
                mylabel3.Top = 70;
                mylabel3.Left = 5;
                mylabel3.Width = 230;
                mylabel3.TextAlign = ContentAlignment.MiddleCenter;

                Label mylabel4 = new Label();
                mylabel4.Parent = mybox;
                mylabel4.Text = "univoco riportato di sotto ed io";
                mylabel4.Top = 90;
                mylabel4.Left = 5;
                mylabel4.Width = 230;
                mylabel4.TextAlign = ContentAlignment.MiddleCenter;

                Label mylabel5 = new Label();
                mylabel5.Parent = mybox;
                mylabel5.Text = "ti inviero' il codice di sblocco";
                mylabel5.Top = 110;
                mylabel5.Left = 5;
                mylabel5.Width = 230;
                mylabel5.TextAlign = ContentAlignment.MiddleCenter;

                Label mylabel6 = new Label();
                mylabel6.Parent = mybox;
                mylabel6.Text = "il tutto ovviamente a titolo";
                mylabel6.Top = 130;
                mylabel6.Left = 5;
                mylabel6.Width = 230;
                mylabel6.TextAlign = ContentAlignment.MiddleCenter;

                Label mylabel7 = new Label();
                mylabel7.Parent = mybox;
                mylabel7.Text = "*** G R A T U I T O ***";
                mylabel7.Top = 150;
                mylabel7.Left = 5;
                mylabel7.Width = 230; 
                mylabel7.TextAlign = ContentAlignment.MiddleCenter;

                Label mylabel8 = new Label();
                mylabel8.Parent = mybox;
                mylabel8.Top = 170;
                mylabel8.Left = 5;
                mylabel8.Width = 230;
                mylabel8.BackColor = Color.Gray;
                mylabel8.Visible = true;
                mylabel8.Text = fileid;
                mylabel8.TextAlign = ContentAlignment.MiddleCenter;
                // ShowDialog blocks until the form is closed, and Main then returns.
                result=mybox.ShowDialog();
            }
        }

        /// <summary>
        /// The output buffer starts with its size, followed by offset/length pairs at 4, 8, 12 and
        /// 16, so it needs at least 20 bytes. The result is the preset ID bytes in hex, a "-", and
        /// then the platform ID bytes in hex.
        /// </summary>
        private static string GetDeviceID()
        {
            bool done;
            int nBytesReturned;
            int ndwPresetIDOffset, ncbPresetIDOffset;
            int ndwPlatformIDOffset, ncbPlatformIDOffset;
            byte[] outBuff = new byte[20];     // arbitrary
            done = false;
            int bufSize = outBuff.Length;

            // The first 4 bytes tell the driver how large the buffer is.
            BitConverter.GetBytes(bufSize).CopyTo(outBuff, 0);

            nBytesReturned = 0;
            while (!done)
            {
                if (!KernelIoControl(IOCTL_HAL_GET_DEVICEID,
                                     IntPtr.Zero, 0, outBuff, bufSize, ref nBytesReturned))
                {
                    int lastWin32Error = Marshal.GetLastWin32Error();
                    if (lastWin32Error == ERROR_NOT_SUPPORTED)
                    {
                        throw new NotSupportedException("IOCTL_HAL_GET_DEVICEID non è supportato per questo device",new System.ComponentModel.Win32Exception(lastWin32Error));
                    }
                    else if (lastWin32Error == ERROR_INSUFFICIENT_BUFFER)
                    {
                        // On this error the first dword holds the required size. The buffer is
                        // reallocated and the call repeats until it succeeds or fails some other
                        // way.
                        bufSize = BitConverter.ToInt32(outBuff, 0);
                        // Alloca nuovo buffer
                        outBuff = new byte[bufSize + 1];
                        BitConverter.GetBytes(bufSize).CopyTo(outBuff, 0);
                    }
                    else
                    {
                        throw new System.ComponentModel.Win32Exception(lastWin32Error, "Errore nel rilevamento dato ");
                    }
                }
                else
                {
                    done = true;
                }
            }

            // Ritorna stringa
            ndwPresetIDOffset = BitConverter.ToInt32(outBuff, 4);
            ncbPresetIDOffset = BitConverter.ToInt32(outBuff, 8);
            ndwPlatformIDOffset = BitConverter.ToInt32(outBuff, 12);
            ncbPlatformIDOffset = BitConverter.ToInt32(outBuff, 16);

            // crea e restituisce la stringa
            StringBuilder sb = new StringBuilder();
            // The bounds are inclusive, so exactly the stated number of bytes is read. Each byte
            // becomes two hex digits (10 becomes "0A"), and a zero length adds nothing.
            for (int i = ndwPresetIDOffset; i <= ndwPresetIDOffset + ncbPresetIDOffset - 1; ++i)
            {
                sb.Append(String.Format("{0:X2}", outBuff[i]));
            }
            sb.Append("-");
            for (int i = ndwPlatformIDOffset; i <= ndwPlatformIDOffset +
                 ncbPlatformIDOffset - 1; ++i)
            {
                sb.Append(String.Format("{0:X2}", outBuff[i]));
            }

            return sb.ToString();
        }

    }
}
