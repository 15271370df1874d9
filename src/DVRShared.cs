using System;
using System.Runtime.InteropServices;

/// <summary>
/// What the wrappers and the DVR share: the DVR window's title, the channels and the structures
/// of the messages that the wrappers send to that window.
/// </summary>
public class DVRShared
{
    /// <summary>
    /// The title of the DVR's main window, which the senders find with FindWindow.
    /// </summary>
    public const string DVR_WINDOW_NAME = "DVR";

    private const Int32 WM_COPYDATA = 0x004A;

    public enum Channel
    {
        CH_WEIBO,
    }

    /// <summary>
    /// Win32's COPYDATASTRUCT, which WM_COPYDATA carries in its lParam.
    /// </summary>
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public Int32 cbData;
        public IntPtr lpData;
    }

    /// <summary>
    /// The header of a chat report; NumOfChats CHATSTRUCTs follow it.
    /// </summary>
    public struct CHATCOPYSTRUCT
    {
        public Int32 NumOfChats;
        public Int32 Viewers;
    }

    /// <summary>
    /// One chat entry of a report.
    /// </summary>
    public struct CHATSTRUCT
    {
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, Int32 Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, Int32 Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

    public static IntPtr SendMessageToDVR(Int32 msg, IntPtr wParam, IntPtr lParam)
    {
        return SendMessage(FindWindow(null, DVR_WINDOW_NAME), msg, wParam, lParam);
    }

    /// <summary>
    /// Sends WM_COPYDATA to the DVR's window and returns the DVR's answer.
    /// </summary>
    public static IntPtr SendMessageCopyDataToDVR(IntPtr wParam, COPYDATASTRUCT cds)
    {
        return SendMessage(FindWindow(null, DVR_WINDOW_NAME), WM_COPYDATA, wParam, ref cds);
    }
}
