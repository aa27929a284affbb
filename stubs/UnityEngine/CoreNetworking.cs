// Stand-in for the Unity engine's web requests (UnityEngine.Networking). Plain: only file:// URLs are
// served; an existing file succeeds (an audio request hands out a blank AudioClip named after it).
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        public string url { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; set; }

        public UnityWebRequest(string url) { this.url = url; }

        internal static string LocalPath(string url)
        {
            if (url == null) return null;
            if (url.StartsWith("file://")) { var p = url.Substring(7); if (p.StartsWith("/") && p.Length > 2 && p[2] == ':') p = p.Substring(1); return p; }
            return url.Contains("://") ? null : url;
        }

        /// <summary>
        /// Finishes before it returns, unlike Unity, where the request runs in the background and
        /// isDone turns true later.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var path = LocalPath(url);
            if (path != null && File.Exists(path))
            {
                var bytes = File.ReadAllBytes(path);
                downloadHandler?.Receive(bytes, path);
                result = Result.Success; responseCode = 200;
            }
            else
            {
                result = Result.ConnectionError;
                error = path == null ? "Cannot connect to destination host" : "Cannot open " + path;
            }
            isDone = true;
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }
        /// <summary>
        /// Frees nothing, unlike Unity's, which releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { public UnityWebRequest webRequest { get; internal set; } }

    public class DownloadHandler
    {
        public byte[] data { get; protected set; }
        internal virtual void Receive(byte[] bytes, string path) { data = bytes; }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        AudioClip m_clip;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { }
        internal override void Receive(byte[] bytes, string path)
        {
            base.Receive(bytes, path);
            // A blank one-second mono clip, not the file's decoded audio as in Unity.
            m_clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), 44100, 1, 44100, false);
        }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.m_clip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
