// Stand-in for the Unity engine (UnityEngine.Networking): web requests, here reading local "file://" audio.
using System;
using System.Collections.Generic;
using System.IO;
using NVorbis;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        public string url;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;

        public UnityWebRequest(string url) { this.url = url; }

        // Done at once: the file is read and handed to the download handler.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = url.StartsWith("file://") ? url.Substring("file://".Length) : url;
            if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host: no file " + path; }
            else if ((error = downloadHandler?.Receive(path)) != null) result = Result.DataProcessingError;
            else result = Result.Success;
            return new UnityWebRequestAsyncOperation(this);
        }

        /// <summary>
        /// Empty here, while Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public bool isDone => webRequest.isDone;
    }

    public class DownloadHandler
    {
        // Takes the downloaded file; returns an error message, or null.
        internal virtual string Receive(string path) => null;
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool streamAudio;
        public AudioClip audioClip { get; private set; }
        /// <summary>
        /// This stub ignores uri and audioType, and Receive always decodes Ogg Vorbis, unlike
        /// Unity, which decodes by the given audio type.
        /// </summary>
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;

        // Decodes Ogg Vorbis into a clip of interleaved float samples.
        internal override string Receive(string path)
        {
            try
            {
                using var reader = new VorbisReader(path);
                var all = new List<float>();
                var buf = new float[4096 * reader.Channels];
                int n;
                while ((n = reader.ReadSamples(buf, 0, buf.Length)) > 0)
                    for (int i = 0; i < n; i++) all.Add(buf[i]);
                if (all.Count == 0) return "Error decoding audio: no samples in " + path;
                audioClip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), all.Count / reader.Channels,
                    reader.Channels, reader.SampleRate, streamAudio);
                audioClip.SetData(all.ToArray(), 0);
                return null;
            }
            catch (Exception e) { return "Error decoding audio: " + e.Message; }
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
