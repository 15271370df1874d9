using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

using LANLETRA.OpenAuth;
using Newtonsoft.Json.Linq;

namespace SinaWeiboWrapper
{
    /// <summary>
    /// Calls Sina Weibo's API with the settings in SinaWeibo.json beside the exe, which the DVR
    /// writes before it starts the wrapper. The file is read on every call, because one instance
    /// lives for the whole run.
    /// </summary>
    class SinaWeibo
    {
        static private readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "SinaWeibo.json");
        static private readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Posts the job's image with its text; false for an unknown job, and nothing is sent.
        /// </summary>
        public bool PostImage(string jobID)
        {
            JObject settings = ReadSettings();
            JObject job = jobID == null ? null : settings["Jobs"]?[jobID] as JObject;
            if (job == null)
            {
                return false;
            }

            string fileName = (string)job["FileName"];
            MemoryFileContent picture = new MemoryFileContent();
            picture.FileName = Path.GetFileName(fileName);
            picture.Content = File.ReadAllBytes(fileName);

            MultipartFormDataContent form = new MultipartFormDataContent();
            form.Add(new StringContent((string)settings["AccessToken"]), "access_token");
            form.Add(new StringContent((string)job["Status"]), "status");
            form.Add(new ByteArrayContent(picture.Content), "pic", picture.FileName);

            JObject status = Post(settings, "statuses/share.json", form);
            return status != null && status["id"] != null;
        }

        /// <summary>
        /// Opens a live stream and saves its id and push address for the DVR.
        /// </summary>
        public bool GetStreamConnection()
        {
            JObject settings = ReadSettings();
            JObject live = Post(settings, "proxy/live/create", Form(settings, "title", (string)settings["LiveTitle"]));
            if (live == null)
            {
                return false;
            }

            settings["LiveId"] = live["id"];
            settings["StreamUrl"] = live["rtmp_url"];
            WriteSettings(settings);
            return true;
        }

        /// <summary>
        /// Closes the live stream and clears what GetStreamConnection saved.
        /// </summary>
        public bool DeleteStreamConnection()
        {
            JObject settings = ReadSettings();
            if (Post(settings, "proxy/live/delete", Form(settings, "id", (string)settings["LiveId"])) == null)
            {
                return false;
            }

            settings["LiveId"] = "";
            settings["StreamUrl"] = "";
            WriteSettings(settings);
            return true;
        }

        public Int32 GetViewerCount()
        {
            JObject live = ShowLive();
            return live == null ? 0 : (Int32)live["online"];
        }

        public JArray GetStreamChat()
        {
            JObject live = ShowLive();
            return live == null ? null : (JArray)live["comments"];
        }

        static private JObject ShowLive()
        {
            JObject settings = ReadSettings();
            return Post(settings, "proxy/live/show", Form(settings, "id", (string)settings["LiveId"]));
        }

        static private FormUrlEncodedContent Form(JObject settings, string name, string value)
        {
            return new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "access_token", (string)settings["AccessToken"] },
                { name, value },
            });
        }

        /// <summary>
        /// Returns the JSON answer, or null for an error answer; a connection that fails throws.
        /// </summary>
        static private JObject Post(JObject settings, string method, HttpContent content)
        {
            HttpResponseMessage response = client.PostAsync((string)settings["ApiUrl"] + method, content).GetAwaiter().GetResult();
            string answer = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine(answer);
                return null;
            }
            return JObject.Parse(answer);
        }

        static private JObject ReadSettings()
        {
            return JObject.Parse(File.ReadAllText(SettingsFile));
        }

        static private void WriteSettings(JObject settings)
        {
            File.WriteAllText(SettingsFile, settings.ToString());
        }
    }
}
