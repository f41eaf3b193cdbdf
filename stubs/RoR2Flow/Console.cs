// Stand-in for the game's developer console and its settings (RoR2.Console, RoR2.ConVar.BaseConVar,
// ConVarFlags): convars registered by name, read and written as text, and typed commands that set them.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RoR2.ConVar
{
    [Flags]
    public enum ConVarFlags { None = 0, ExecuteOnServer = 1, SenderMustBeServer = 2, Cheat = 4, Engine = 8, Archive = 16 }

    public abstract partial class BaseConVar
    {
        public string name;
        public ConVarFlags flags;
        public string defaultValue;
        public string helpText;

        protected BaseConVar(string name, ConVarFlags flags, string defaultValue, string helpText)
        {
            this.name = name ?? throw new ArgumentNullException(nameof(name));
            this.flags = flags;
            this.defaultValue = defaultValue;
            this.helpText = helpText;
        }

        public abstract void SetString(string newValue);
        public abstract string GetString();
    }
}

namespace RoR2
{
    using RoR2.ConVar;

    public partial class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }

        private readonly Dictionary<string, BaseConVar> allConVars = new Dictionary<string, BaseConVar>(StringComparer.OrdinalIgnoreCase);

        private void Awake() { instance = this; RegisterGameConVars(); }
        private void OnDestroy() { if (instance == this) instance = null; }

        private void RegisterConVarInternal(BaseConVar conVar)
        {
            if (conVar == null) return;
            allConVars[conVar.name] = conVar;
        }

        public BaseConVar FindConVar(string name) =>
            name != null && allConVars.TryGetValue(name, out var conVar) ? conVar : null;

        // Runs one or more ';'-separated commands. "name value" sets a convar; other commands are
        // the game's (those ConsoleGame.cs lists run, the rest do nothing here).
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            foreach (var tokens in Split(cmd ?? ""))
            {
                if (tokens.Count == 0) continue;
                var conVar = FindConVar(tokens[0]);
                // A name typed alone with no value does nothing here, unlike the game's console,
                // which logs that convar's current value.
                if (conVar != null && tokens.Count > 1) conVar.SetString(tokens[1]);
                else if (conVar == null) RunGameCommand(sender, tokens);
            }
        }

        private static List<List<string>> Split(string text)
        {
            var commands = new List<List<string>>();
            var current = new List<string>();
            var token = new StringBuilder();
            bool quoted = false, hasToken = false;
            void EndToken() { if (hasToken) current.Add(token.ToString()); token.Clear(); hasToken = false; }
            foreach (char c in text)
            {
                if (c == '"') { quoted = !quoted; hasToken = true; continue; }
                if (!quoted && c == ';') { EndToken(); commands.Add(current); current = new List<string>(); continue; }
                if (!quoted && char.IsWhiteSpace(c)) { EndToken(); continue; }
                token.Append(c); hasToken = true;
            }
            EndToken();
            commands.Add(current);
            return commands;
        }
    }
}
