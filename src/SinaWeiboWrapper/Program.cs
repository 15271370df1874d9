/*
 * Command-line entry point that runs one Sina Weibo action, chosen by the type argument. Main
 * first hardens the process and starts DLL load notifications. It then parses type and job and
 * dispatches to the matching helper on the static SinaWeibo instance. It unregisters the
 * notifications at the end, whether or not an exception was caught. For get_chat it polls the
 * viewer count every five minutes and sends it through SendMessageCopyDataToDVR until the host
 * replies with a nonzero value.
 */
using System;
using System.Threading;

using System.Net.Http;

using Newtonsoft.Json.Linq;

namespace SinaWeiboWrapper
{
    class Program
    {
        static SinaWeibo weibo = new SinaWeibo();

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                Mitigations.HardenProcess();
                SignatureVerification.RegisterForLdrDllNotification();

                // Both stay null when absent. A missing or unknown type matches no branch, so the
                // program only unregisters and exits.
                string type = null, job = null;
                
                CommandArgs parsedArgs = CommandLine.Parse(args);

                if (parsedArgs.ArgPairs.ContainsKey("type"))
                {
                    type = parsedArgs.ArgPairs["type"];
                }

                if(parsedArgs.ArgPairs.ContainsKey("job"))
                {
                    job = parsedArgs.ArgPairs["job"];
                }

                if ("upload_image" == type)
                {
                    SinaWeiboImagePost(job);
                }
                else if ("get_stream_connection" == type)
                {
                    // The host is notified only when the stream connection was obtained.
                    if (GetSinaWeiboLiveStreamDetails())
                    {
                        DVRShared.SendMessageToDVR(33928, (IntPtr)DVRShared.Channel.CH_WEIBO, IntPtr.Zero);
                    }
                }
                else if ("delete_stream_connection" == type)
                {
                    DeleteSinaWeiboLiveStream();
                }
                else if("get_chat" == type)
                {
                    ShowStreamingInfo();
                }
            }
            catch (Exception e)
            {
                // Any failure, including one from hardening or registration, is reported only by
                // its message, and execution continues to the unregister call.
                Console.WriteLine(e.Message);
            }

            SignatureVerification.UnregisterDllNotification();
        }

        static private bool SinaWeiboImagePost(string jobID)
        {
            return weibo.PostImage(jobID);
        }

        static bool GetSinaWeiboLiveStreamDetails()
        {
            return weibo.GetStreamConnection();
        }

        static bool DeleteSinaWeiboLiveStream()
        {
            return weibo.DeleteStreamConnection();
        }

        /// <summary>
        /// Loops until the host returns a nonzero result, and the first send comes after the first
        /// wait. With NumOfChats at 0, the packet size is sizeof(CHATCOPYSTRUCT) + 0 *
        /// sizeof(CHATSTRUCT), which is just the header struct.
        /// </summary>
        static bool ShowStreamingInfo()
        {
            bool bExiting = false;
            while (!bExiting)
            {
                // 5 * 60 * 1000 = 300000 ms, which is five minutes between polls.
                Thread.Sleep(5 * (60 * 1000));

                DVRShared.CHATCOPYSTRUCT copyStruct = new DVRShared.CHATCOPYSTRUCT();
                copyStruct.NumOfChats = 0;

                copyStruct.Viewers = weibo.GetViewerCount();

                Int32 dwSizeofPacket = System.Runtime.InteropServices.Marshal.SizeOf(typeof(DVRShared.CHATCOPYSTRUCT)) +
                    (copyStruct.NumOfChats * System.Runtime.InteropServices.Marshal.SizeOf(typeof(DVRShared.CHATSTRUCT)));
                // The buffer is freed once SendMessage has returned, since the host copies the data
                // before it replies.
                IntPtr pCopyStruct = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(dwSizeofPacket);
                System.Runtime.InteropServices.Marshal.StructureToPtr(copyStruct, pCopyStruct, false);

                DVRShared.COPYDATASTRUCT cpsSetChat = new DVRShared.COPYDATASTRUCT();
                cpsSetChat.dwData = IntPtr.Zero;
                cpsSetChat.cbData = dwSizeofPacket;
                cpsSetChat.lpData = pCopyStruct;
                IntPtr result = DVRShared.SendMessageCopyDataToDVR((IntPtr)33936, cpsSetChat);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pCopyStruct);
                // A nonzero reply from the host ends the loop.
                if (result != IntPtr.Zero)
                {
                    bExiting = true;
                }
            }
            return true;
        }

        static bool GetSinaWeiboLiveChat()
        {
            weibo.GetStreamChat();
            return false;
        }
    }
}
