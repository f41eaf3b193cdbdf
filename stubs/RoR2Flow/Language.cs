// Stand-in for the game's text and application shell (RoR2.Language, CommonLanguageTokens, Chat,
// RoR2Application): tokens translate through the strings R2API's LanguageAPI adds; chat keeps the
// lines sent; the application raises onLoad when it starts.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public partial class Language
    {
        // The strings of the current language by token. R2API's LanguageAPI.Add writes here.
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // The translation of a token, or the token itself when there is none (as the game does).
        public static string GetString(string token)
        {
            if (token == null) return "";
            return strings.TryGetValue(token, out var value) ? value : token;
        }
    }

    public static partial class CommonLanguageTokens
    {
        public static readonly string ok = "OK";
    }

    public static partial class Chat
    {
        public abstract partial class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public partial class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;

            public override string ConstructChatString()
            {
                string text = Language.GetString(baseToken);
                if (paramTokens == null || paramTokens.Length == 0) return text;
                var args = new object[paramTokens.Length];
                for (int i = 0; i < args.Length; i++) args[i] = Language.GetString(paramTokens[i]);
                try { return string.Format(text, args); }
                catch (FormatException) { return text; }
            }
        }

        private static readonly List<string> log = new List<string>();
        public static readonly ReadOnlyCollection<string> readOnlyLog = log.AsReadOnly();

        // This one process is server and client: a broadcast lands in the local chat log.
        public static void SendBroadcastChat(ChatMessageBase message)
        {
            if (message == null) return;
            AddMessage(message.ConstructChatString());
        }

        public static void AddMessage(string message) => log.Add(message);
    }

    public partial class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        public static bool loadFinished { get; private set; }
        public static event Action onLoad;

        private void Awake() { instance = this; }

        // Content is ready once the application has started: raise onLoad once.
        private void Start()
        {
            if (loadFinished) return;
            loadFinished = true;
            onLoad?.Invoke();
        }

        private void OnDestroy() { if (instance == this) instance = null; }
    }
}
