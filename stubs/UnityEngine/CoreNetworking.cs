// Stand-in for the Unity engine's web requests (UnityEngine.Networking). Plain: only file:// URLs are
// served; an existing file succeeds (an audio request hands out a blank AudioClip named after it).
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerBuffer() };

        internal static string LocalPath(string url)
        {
            if (url == null) return null;
            if (url.StartsWith("file://")) { var p = url.Substring(7); if (p.StartsWith("/") && p.Length > 2 && p[2] == ':') p = p.Substring(1); return p; }
            return url.Contains("://") ? null : url;
        }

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
        public void Abort() { }
        public void Dispose() { }
        public void SetRequestHeader(string name, string value) { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { public UnityWebRequest webRequest { get; internal set; } }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string text => data != null ? System.Text.Encoding.UTF8.GetString(data) : null;
        public bool isDone => data != null;
        internal virtual void Receive(byte[] bytes, string path) { data = bytes; }
        public void Dispose() { }
    }
    public class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        AudioClip m_clip;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { }
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip => m_clip;
        internal override void Receive(byte[] bytes, string path)
        {
            base.Receive(bytes, path);
            m_clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), 44100, 1, 44100, false);
        }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.m_clip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => UnityWebRequest.Get(uri);
    }
}
