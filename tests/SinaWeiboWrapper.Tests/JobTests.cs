/*
 * Runs the wrapper's jobs end to end inside the test process. A static constructor starts the
 * Weibo stub on a free loopback port, runs a DVRWindow on its own STA thread and writes a small
 * PNG. Each test rewrites SinaWeibo.json and calls the wrapper's entry point with DVR-style
 * arguments. It then checks the stub's static state, the rewritten settings file or the last line
 * the window received.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using DVR;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using WeiboStub;
using Xunit;

// The tests share SinaWeibo.json beside the test exe and one DVR window, so they run one after
// another.
[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace SinaWeiboWrapper.Tests
{
    /// <summary>
    /// The jobs, started through Program.Main as the DVR starts them, against the Weibo stand-in,
    /// with the DVR stand-in's window in this process.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// This is the very file SinaWeibo reads, because the wrapper runs in this process and
        /// shares its AppContext.BaseDirectory.
        /// </summary>
        static private readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "SinaWeibo.json");
        static private readonly string ImageFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "shot.png");
        static private readonly string ApiUrl;
        static private readonly DVRWindow dvr;

        static JobTests()
        {
            WebApplication weibo = WeiboApi.Build(new[] { "--urls", "http://127.0.0.1:0" });
            weibo.StartAsync().GetAwaiter().GetResult();
            ApiUrl = weibo.Urls.First() + "/2/";

            // The window thread must not touch this class's static fields while this constructor
            // runs, so it gets the window as a local.
            DVRWindow window = new DVRWindow();
            ManualResetEventSlim shown = new ManualResetEventSlim();
            window.Shown += (sender, e) => shown.Set();
            // Application.Run needs an STA thread for the form, and a background thread never
            // keeps the test process alive. Waiting on shown means the titled window exists before
            // any test starts the wrapper.
            Thread windowThread = new Thread(() => Application.Run(window));
            windowThread.SetApartmentState(ApartmentState.STA);
            windowThread.IsBackground = true;
            windowThread.Start();
            shown.Wait();
            dvr = window;

            new Bitmap(8, 8).Save(ImageFile, ImageFormat.Png);
        }

        static private void Run(params string[] args)
        {
            // Main's string[] is wrapped in an object array so that it arrives as one argument;
            // Invoke runs Main on this thread, so Run returns only when Main does.
            Assembly.Load("SinaWeiboWrapper").EntryPoint.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Job 7 is the only job and LiveId defaults to empty, so a test that needs a live must
        /// first run get_stream_connection.
        /// </summary>
        static private void WriteSettings(string accessToken, string liveId = "")
        {
            JObject job = new JObject { ["FileName"] = ImageFile, ["Status"] = "First shot" };
            JObject settings = new JObject
            {
                ["ApiUrl"] = ApiUrl, ["AccessToken"] = accessToken, ["LiveTitle"] = "Finals", ["LiveId"] = liveId,
                ["StreamUrl"] = "", ["Jobs"] = new JObject { ["7"] = job },
            };
            File.WriteAllText(SettingsFile, settings.ToString());
        }

        static private JObject ReadSettings()
        {
            return JObject.Parse(File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void UploadImagePostsTheJobsImageWithItsText()
        {
            WeiboApi.Statuses.Clear();
            WriteSettings("token");

            Run("--type", "upload_image", "--job", "7");

            Status status = Assert.Single(WeiboApi.Statuses.Values);
            Assert.Equal("First shot", status.Text);
            Assert.Equal("shot.png", status.PicName);
            Assert.Equal(File.ReadAllBytes(ImageFile), status.Pic);
        }

        [Fact]
        public void NothingIsPostedForAnUnknownJobOrTypeOrAnEmptyAccessToken()
        {
            WeiboApi.Statuses.Clear();
            WriteSettings("token");
            // Job 8 is not under Jobs and the stub answers the empty token with 403; with upload
            // as the type, none of the three runs is expected to add a status.
            Run("--type", "upload_image", "--job", "8");
            Run("--type", "upload", "--job", "7");
            WriteSettings("");
            Run("--type", "upload_image", "--job", "7");

            Assert.Empty(WeiboApi.Statuses);
        }

        [Fact]
        public void GetStreamConnectionOpensALiveAndTellsTheDVR()
        {
            WriteSettings("token");

            Run("--type", "get_stream_connection");

            JObject settings = ReadSettings();
            Assert.Equal(WeiboApi.Lives[(string)settings["LiveId"]].RtmpUrl, (string)settings["StreamUrl"]);
            // Received keeps every line since the window started, so Last depends on the tests
            // running one after another.
            Assert.Equal("stream connection ready on channel 0", dvr.Received.Last());
        }

        [Fact]
        public void DeleteStreamConnectionClosesTheLive()
        {
            WriteSettings("token");
            Run("--type", "get_stream_connection");
            string liveId = (string)ReadSettings()["LiveId"];

            Run("--type", "delete_stream_connection");

            Assert.False(WeiboApi.Lives.ContainsKey(liveId));
            Assert.Equal("", (string)ReadSettings()["LiveId"]);
        }

        [Fact]
        public void GetChatReportsTheViewersUntilTheDVRAnswers()
        {
            WriteSettings("token");
            Run("--type", "get_stream_connection");
            Live live = WeiboApi.Lives[(string)ReadSettings()["LiveId"]];
            HttpClient viewer = new HttpClient();
            // Each GET of the live's page raises its Online count by one, so after these two reads
            // live/show reports 2 online and no comments, which the DVR's line should carry.
            viewer.GetStringAsync(live.Url).Wait();
            viewer.GetStringAsync(live.Url).Wait();

            // Waits the program's own five minutes before the first report.
            Run("--type", "get_chat");

            Assert.Equal("viewers 2, chats 0", dvr.Received.Last());
        }
    }
}
