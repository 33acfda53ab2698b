// Stand-in for the race add-on's HTTP client (the race add-on the plug-in builds on): JSON requests to
// the race server through UnityWebRequest, so that the plug-in's relay rewrite of the base URL applies.
using System;
using System.Collections;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;

namespace RankedPeak.Services
{
    public static class RaceBackend
    {
        /// <summary>The race server's public base; every path below it starts with /api/.</summary>
        public const string BaseUrl = "https://relay-origin.example";

        private const int TimeoutSeconds = 10;

        /// <summary>GET BaseUrl+path; onOk gets the JSON body, onError a readable message.</summary>
        public static IEnumerator Get(string path, Action<JObject> onOk, Action<string> onError)
        {
            using (UnityWebRequest req = UnityWebRequest.Get(BaseUrl + path))
            {
                req.timeout = TimeoutSeconds;
                yield return req.SendWebRequest();
                Finish(req, onOk, onError);
            }
        }

        /// <summary>POST a JSON body to BaseUrl+path.</summary>
        public static IEnumerator Post(string path, object body, Action<JObject> onOk, Action<string> onError)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body ?? new object()));
            using (UnityWebRequest req = new UnityWebRequest(BaseUrl + path, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(bytes);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = TimeoutSeconds;
                yield return req.SendWebRequest();
                Finish(req, onOk, onError);
            }
        }

        private static void Finish(UnityWebRequest req, Action<JObject> onOk, Action<string> onError)
        {
            string text = req.downloadHandler != null ? req.downloadHandler.text : null;
            JObject json = null;
            try { if (!string.IsNullOrEmpty(text)) json = JObject.Parse(text); } catch { json = null; }

            if (req.result != UnityWebRequest.Result.Success)
            {
                // The server answers refusals as {"error": "..."}; transport failures carry req.error.
                string msg = json != null && json["error"] != null ? (string)json["error"] : null;
                if (string.IsNullOrEmpty(msg)) msg = string.IsNullOrEmpty(req.error) ? "request failed" : req.error;
                if (req.responseCode > 0) msg += " (HTTP " + req.responseCode + ")";
                SafeInvoke(onError, msg);
                return;
            }
            if (json == null) json = new JObject();
            try { onOk?.Invoke(json); }
            catch (Exception e) { RankedPeakPlugin.Log?.LogError("race server reply handler failed: " + e); }
        }

        internal static void SafeInvoke(Action<string> cb, string msg)
        {
            if (cb == null) return;
            try { cb(msg); }
            catch (Exception e) { RankedPeakPlugin.Log?.LogError("race error handler failed: " + e); }
        }
    }
}
