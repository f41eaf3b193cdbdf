// Stand-in for the engine's web requests (UnityEngine.Networking.UnityWebRequest, UnityWebRequestMultimedia,
// DownloadHandler*) and TextMeshPro (TMPro: TMP_Text, TextMeshProUGUI, TMP_FontAsset): a request reaches
// nothing and ends in a connection error; text components hold their text and settings.
using System;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation { }

    public partial class DownloadHandler { }

    public partial class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool streamAudio { get; set; }
        // Nothing was downloaded, so there is no clip.
        public static AudioClip GetContent(UnityWebRequest www) => null;
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        internal UnityWebRequest(string url, DownloadHandler downloadHandler) { this.url = url; this.downloadHandler = downloadHandler; }
        internal readonly string url;
        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        // Nothing can be reached: the request ends at once in a connection error.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.ConnectionError; error = "Cannot connect to destination host";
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
