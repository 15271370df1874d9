// Stand-in for the DVR, the screen-recording host program that starts SinaWeiboWrapper: it is not
// the DVR, only a window titled DVRShared.DVR_WINDOW_NAME that prints and keeps the messages the
// wrapper sends it, and a Main that starts the wrapper as the DVR does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DVR
{
    public class DVRWindow : Form
    {
        private const Int32 WM_COPYDATA = 0x004A;

        /// <summary>
        /// What the window received, a line a message, for a test to read.
        /// </summary>
        public readonly List<string> Received = new List<string>();

        public DVRWindow()
        {
            Text = DVRShared.DVR_WINDOW_NAME;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 33928)
            {
                Receive($"stream connection ready on channel {m.WParam}");
            }
            else if (m.Msg == WM_COPYDATA && m.WParam == 33936)
            {
                DVRShared.COPYDATASTRUCT cds = Marshal.PtrToStructure<DVRShared.COPYDATASTRUCT>(m.LParam);
                DVRShared.CHATCOPYSTRUCT report = Marshal.PtrToStructure<DVRShared.CHATCOPYSTRUCT>(cds.lpData);
                Receive($"viewers {report.Viewers}, chats {report.NumOfChats}");
                m.Result = 1;
                return;
            }
            base.WndProc(ref m);
        }

        private void Receive(string line)
        {
            Console.WriteLine(line);
            lock (Received)
            {
                Received.Add(line);
            }
        }

        /// <summary>
        /// Shows the window, starts args[0] with the remaining arguments, and closes when that
        /// process exits.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            DVRWindow window = new DVRWindow();
            Process wrapper = new Process();
            wrapper.StartInfo = new ProcessStartInfo(args[0], args.Skip(1));
            wrapper.EnableRaisingEvents = true;
            wrapper.SynchronizingObject = window;
            wrapper.Exited += (sender, e) => window.Close();
            window.Shown += (sender, e) => wrapper.Start();
            Application.Run(window);
        }
    }
}
