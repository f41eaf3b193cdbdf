// Stand-in for the engine's web requests (UnityEngine.Networking.UnityWebRequest, UnityWebRequestMultimedia,
// DownloadHandler*) and TextMeshPro (TMPro: TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset): a request
// reaches nothing and ends in a connection error; text components hold their text and settings.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public partial class DownloadHandler : IDisposable
    {
        public virtual byte[] data => null;
        public virtual string text => null;
        public bool isDone { get; internal set; }
        public virtual string error => null;
        public void Dispose() { }
    }
    public partial class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => null;
    }
    public partial class DownloadHandlerAudioClip : DownloadHandler
    {
        public DownloadHandlerAudioClip(string url, AudioType audioType) { this.url = url; this.audioType = audioType; }
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) : this(uri?.AbsoluteUri, audioType) { }
        internal readonly string url;
        internal readonly AudioType audioType;
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip => null;
        // Nothing was downloaded, so there is no clip.
        public static AudioClip GetContent(UnityWebRequest www) => null;
    }
    public partial class DownloadHandlerTexture : DownloadHandler
    {
        public DownloadHandlerTexture() { }
        public DownloadHandlerTexture(bool readable) { }
        public Texture2D texture => null;
        public static Texture2D GetContent(UnityWebRequest www) => null;
    }
    public partial class UploadHandler : IDisposable { public void Dispose() { } }
    public partial class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { } }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbHEAD = "HEAD", kHttpVerbDELETE = "DELETE";

        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }
        public UnityWebRequest(Uri uri) : this(uri?.AbsoluteUri) { }

        public string url { get; set; }
        public Uri uri { get => url == null ? null : new Uri(url); set => url = value?.AbsoluteUri; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        public long responseCode { get; private set; }
        public float downloadProgress => isDone ? 1f : 0f;
        public float uploadProgress => isDone ? 1f : 0f;
        public ulong downloadedBytes => 0;

        public void SetRequestHeader(string name, string value) => headers[name] = value;
        public string GetRequestHeader(string name) => headers.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => null;
        public Dictionary<string, string> GetResponseHeaders() => null;

        // Nothing can be reached: the request ends at once in a connection error.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.ConnectionError; error = "Cannot connect to destination host"; isDone = true; responseCode = 0;
            if (downloadHandler != null) downloadHandler.isDone = true;
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }
        public void Abort() { if (!isDone) { result = Result.ConnectionError; error = "Request aborted"; isDone = true; } }
        public void Dispose()
        {
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s ?? "");
    }

    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => GetAudioClip(uri?.AbsoluteUri, audioType);
    }

    public static partial class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(), null);
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BaselineLeft = 2049, Baseline = 2050, MidlineLeft = 4097, Midline = 4098,
        CaplineLeft = 8193, Capline = 8194, Converted = 65535
    }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextureMappingOptions { Character = 0, Line = 1, Paragraph = 2, MatchAspect = 3 }

    public abstract partial class TMP_Asset : ScriptableObject
    {
        public int hashCode { get; set; }
        public Material material { get; set; }
    }

    public partial class TMP_FontAsset : TMP_Asset
    {
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public Texture2D atlasTexture => atlasTextures.Length > 0 ? atlasTextures[0] : null;
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public Font sourceFontFile { get; set; }
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            var a = (TMP_FontAsset)Activator.CreateInstance(typeof(TMP_FontAsset));
            a.name = font ? font.name : "";
            a.sourceFontFile = font;
            return a;
        }
        public bool HasCharacter(char character) => true;
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public Vector4 margin { get; set; }
        public bool isRightToLeftText { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color outlineColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        public float outlineWidth { get; set; }
        public bool enableVertexGradient { get; set; }
        public float preferredWidth => m_text.Length * fontSize * 0.5f;
        public float preferredHeight => fontSize;
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0);
        public void SetText(string sourceText, float arg0, float arg1) => text = Format(sourceText, arg0, arg1);
        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = Format(sourceText, arg0, arg1, arg2);
        // The package's "{0:2}" means two decimals.
        static string Format(string s, params float[] args)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '{')
                {
                    int end = s.IndexOf('}', i);
                    if (end > i)
                    {
                        var parts = s.Substring(i + 1, end - i - 1).Split(':');
                        if (int.TryParse(parts[0], out int idx) && idx < args.Length)
                        {
                            int dec = parts.Length > 1 && int.TryParse(parts[1], out int d) ? d : 0;
                            sb.Append(args[idx].ToString("F" + dec, System.Globalization.CultureInfo.InvariantCulture));
                            i = end;
                            continue;
                        }
                    }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
        public string GetParsedText() => System.Text.RegularExpressions.Regex.Replace(m_text, "<[^>]*>", "");
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) => new Vector2((text ?? "").Length * fontSize * 0.5f, fontSize);
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
