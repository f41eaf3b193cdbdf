// Stand-in for the engine's web requests (UnityEngine.Networking.UnityWebRequest, UnityWebRequestMultimedia,
// DownloadHandler*) and TextMeshPro (TMPro: TMP_Text, TextMeshProUGUI, TMP_FontAsset): a request reads a
// local file:// file that exists (an audio clip request gives a plain clip of the file's length) and reaches
// nothing else; text components hold their text and settings.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation { }

    public partial class DownloadHandler
    {
        // The bytes of the file the request read.
        internal virtual void Receive(string path, byte[] data) { }
    }

    public partial class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool streamAudio { get; set; }
        AudioClip clip;

        // A plain clip named after the file, as long as a WAV header says (channels, rate, data size); other
        // files give a clip with no length.
        internal override void Receive(string path, byte[] data)
        {
            int channels = 0, rate = 0, block = 0, samples = 0;
            bool wav = data.Length >= 12 && Encoding.ASCII.GetString(data, 0, 4) == "RIFF" && Encoding.ASCII.GetString(data, 8, 4) == "WAVE";
            for (int at = 12; wav && at >= 12 && at + 8 <= data.Length; at += 8 + BitConverter.ToInt32(data, at + 4))
            {
                string chunk = Encoding.ASCII.GetString(data, at, 4);
                if (chunk == "fmt " && at + 24 <= data.Length)
                {
                    channels = BitConverter.ToInt16(data, at + 10);
                    rate = BitConverter.ToInt32(data, at + 12);
                    block = BitConverter.ToInt16(data, at + 20);
                }
                if (chunk == "data" && block > 0) samples = BitConverter.ToInt32(data, at + 4) / block;
            }
            clip = AudioClip.Read(Path.GetFileNameWithoutExtension(path), samples, channels, rate);
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        internal UnityWebRequest(string url, DownloadHandler downloadHandler) { this.url = url; this.downloadHandler = downloadHandler; }
        internal readonly string url;
        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        // A local file that exists is read at once; nothing else can be reached: the request ends in a connection error.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile && File.Exists(uri.LocalPath))
            {
                downloadHandler?.Receive(uri.LocalPath, File.ReadAllBytes(uri.LocalPath));
                result = Result.Success;
            }
            else { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            return new UnityWebRequestAsyncOperation();
        }
        public void Dispose() { }
    }

    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, new DownloadHandlerAudioClip());
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BaselineLeft = 2049, Baseline = 2050, MidlineLeft = 4097, Midline = 4098,
        CaplineLeft = 8193, Capline = 8194, Converted = 65535
    }

    public partial class TMP_FontAsset : UnityEngine.ScriptableObject { }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
