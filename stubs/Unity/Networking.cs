// Stand-in for the engine's web requests: file URIs only; an audio clip request decodes the MP3 with NLayer.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal virtual void Receive(string path)
        {
        }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        /// <summary>
        /// Never read: the whole file is always decoded into memory, while in Unity setting this to
        /// true makes the clip stream.
        /// </summary>
        public bool streamAudio;
        AudioClip clip;

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).clip;

        internal override void Receive(string path)
        {
            using var mp3 = new NLayer.MpegFile(path);
            var all = new List<float>();
            var buf = new float[16384];
            int n;
            while ((n = mp3.ReadSamples(buf, 0, buf.Length)) > 0)
                all.AddRange(new ArraySegment<float>(buf, 0, n));
            if (all.Count == 0)
                throw new InvalidDataException("no MPEG audio frames in " + path);
            clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), all.Count / mp3.Channels, mp3.Channels, mp3.SampleRate, false);
            clip.SetData(all.ToArray(), 0);
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url;
        public DownloadHandler downloadHandler;

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public Result result { get; private set; }
        public string error { get; private set; }

        // Reads and decodes at once, so the operation is already done when returned.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var uri = new Uri(url);
            if (!uri.IsFile || !File.Exists(uri.LocalPath))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                try
                {
                    downloadHandler?.Receive(uri.LocalPath);
                    result = Result.Success;
                }
                catch (Exception e)
                {
                    result = Result.DataProcessingError;
                    error = "Error decoding audio: " + e.Message;
                }
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        // Every file is decoded as MPEG, so other types fail as undecodable data.
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip() };
        }
    }
}
