// Stand-in for the game's JSON library (SimpleJSON: JSON.Parse, JSONNode and its kinds): a tree of
// nodes read from and printed to text by Newtonsoft.Json's JToken. A missing key or index gives a
// node that reads as empty ("" / 0 / false) and compares equal to null.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public enum JSONNodeType { Array = 1, Object = 2, String = 3, Number = 4, NullValue = 5, Boolean = 6, None = 7 }

    public static partial class JSON
    {
        public static JSONNode Parse(string aJSON)
        {
            // Empty or null text throws here, because JToken.ReadFrom finds no token, whereas
            // SimpleJSON's own parser returns null for it.
            var settings = new JsonLoadSettings { CommentHandling = CommentHandling.Ignore };
            using (var reader = new JsonTextReader(new System.IO.StringReader(aJSON ?? "")) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
                return JSONNode.FromToken(JToken.ReadFrom(reader, settings));
        }
    }

    public abstract partial class JSONNode
    {
        public abstract JSONNodeType Tag { get; }
        /// <summary>
        /// On a node with no children these indexers give an empty node that compares equal to
        /// null. SimpleJSON's base JSONNode gives null itself, so reading Value from the result
        /// throws there but gives "" here.
        /// </summary>
        public virtual JSONNode this[int aIndex] { get => new JSONLazyCreator(); set { } }
        public virtual JSONNode this[string aKey] { get => new JSONLazyCreator(); set { } }
        public virtual string Value { get => ""; set { } }
        public virtual int Count => 0;

        public bool IsArray => Tag == JSONNodeType.Array;
        public bool IsObject => Tag == JSONNodeType.Object;
        public bool IsString => Tag == JSONNodeType.String;
        public bool IsNumber => Tag == JSONNodeType.Number;
        public bool IsBoolean => Tag == JSONNodeType.Boolean;
        public bool IsNull => Tag == JSONNodeType.NullValue || Tag == JSONNodeType.None;

        public virtual IEnumerable<JSONNode> Children { get { yield break; } }
        public virtual IEnumerable<string> Keys { get { yield break; } }
        public virtual void Add(string aKey, JSONNode aItem) { }
        public virtual void Add(JSONNode aItem) => Add(null, aItem);
        public virtual JSONNode Remove(string aKey) => null;
        public virtual bool HasKey(string aKey) => false;

        public virtual double AsDouble
        {
            get => double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0.0;
            set => Value = value.ToString("R", CultureInfo.InvariantCulture);
        }
        public virtual float AsFloat { get => (float)AsDouble; set => AsDouble = value; }
        public virtual int AsInt { get => (int)AsDouble; set => AsDouble = value; }
        public virtual long AsLong
        {
            get => long.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : (long)AsDouble;
            set => Value = value.ToString(CultureInfo.InvariantCulture);
        }
        public virtual bool AsBool
        {
            get => bool.TryParse(Value, out var b) ? b : !string.IsNullOrEmpty(Value);
            set => Value = value ? "true" : "false";
        }
        public JSONArray AsArray => this as JSONArray;
        public JSONObject AsObject => this as JSONObject;

        internal abstract JToken ToToken();

        internal static JSONNode FromToken(JToken t)
        {
            switch (t?.Type)
            {
                case JTokenType.Object:
                    var o = new JSONObject();
                    foreach (var p in ((JObject)t).Properties()) o[p.Name] = FromToken(p.Value);
                    return o;
                case JTokenType.Array:
                    var a = new JSONArray();
                    foreach (var item in (JArray)t) a.Add(FromToken(item));
                    return a;
                case JTokenType.Integer:
                case JTokenType.Float:
                    return new JSONNumber(Convert.ToDouble(((JValue)t).Value, CultureInfo.InvariantCulture));
                case JTokenType.Boolean:
                    return new JSONBool((bool)((JValue)t).Value);
                case JTokenType.Null:
                case JTokenType.Undefined:
                case null:
                    return new JSONNull();
                default:
                    return new JSONString(t.ToString());
            }
        }

        public override string ToString() => ToToken().ToString(Formatting.None);
        public virtual string ToString(int aIndent) => aIndent <= 0 ? ToString() : ToToken().ToString(Formatting.Indented);

        public static implicit operator JSONNode(string s) => s == null ? (JSONNode)new JSONNull() : new JSONString(s);
        public static implicit operator string(JSONNode d) => d == null ? null : d.Value;
        public static implicit operator JSONNode(double n) => new JSONNumber(n);
        public static implicit operator double(JSONNode d) => d == null ? 0 : d.AsDouble;
        public static implicit operator JSONNode(float n) => new JSONNumber(n);
        public static implicit operator float(JSONNode d) => d == null ? 0 : d.AsFloat;
        public static implicit operator JSONNode(int n) => new JSONNumber(n);
        public static implicit operator int(JSONNode d) => d == null ? 0 : d.AsInt;
        public static implicit operator JSONNode(bool b) => new JSONBool(b);
        public static implicit operator bool(JSONNode d) => d != null && d.AsBool;

        public static bool operator ==(JSONNode a, object b)
        {
            if (ReferenceEquals(a, b)) return true;
            bool aNull = a is null || a.IsNull;
            bool bNull = b is null || (b is JSONNode bn && bn.IsNull);
            if (aNull || bNull) return aNull && bNull;
            return a.Equals(b);
        }
        public static bool operator !=(JSONNode a, object b) => !(a == b);
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => base.GetHashCode();
    }

    public partial class JSONObject : JSONNode
    {
        readonly List<KeyValuePair<string, JSONNode>> items = new List<KeyValuePair<string, JSONNode>>();

        public override JSONNodeType Tag => JSONNodeType.Object;
        public override int Count => items.Count;
        int IndexOf(string key) => items.FindIndex(kv => kv.Key == key);

        public override JSONNode this[string aKey]
        {
            get { int i = IndexOf(aKey); return i >= 0 ? items[i].Value : new JSONLazyCreator(this, aKey); }
            set
            {
                value = value ?? new JSONNull();
                int i = IndexOf(aKey);
                if (i >= 0) items[i] = new KeyValuePair<string, JSONNode>(aKey, value);
                else items.Add(new KeyValuePair<string, JSONNode>(aKey, value));
            }
        }
        public override JSONNode this[int aIndex]
        {
            get => aIndex >= 0 && aIndex < items.Count ? items[aIndex].Value : new JSONLazyCreator();
            set { if (aIndex >= 0 && aIndex < items.Count) items[aIndex] = new KeyValuePair<string, JSONNode>(items[aIndex].Key, value ?? new JSONNull()); }
        }
        public override void Add(string aKey, JSONNode aItem)
        {
            if (aKey == null) aKey = Guid.NewGuid().ToString();
            this[aKey] = aItem;
        }
        public override JSONNode Remove(string aKey)
        {
            int i = IndexOf(aKey);
            if (i < 0) return null;
            var n = items[i].Value; items.RemoveAt(i); return n;
        }
        public override bool HasKey(string aKey) => IndexOf(aKey) >= 0;
        public override IEnumerable<JSONNode> Children => items.Select(kv => kv.Value).ToList();
        public override IEnumerable<string> Keys => items.Select(kv => kv.Key).ToList();
        internal override JToken ToToken() => new JObject(items.Select(kv => new JProperty(kv.Key, kv.Value.ToToken())));
    }

    public partial class JSONArray : JSONNode
    {
        readonly List<JSONNode> list = new List<JSONNode>();

        public override JSONNodeType Tag => JSONNodeType.Array;
        public override int Count => list.Count;
        public override JSONNode this[int aIndex]
        {
            // An index out of range gives a creator with no parent, so assigning to it changes
            // nothing. SimpleJSON's array gives a creator tied to the array, which appends the
            // value when it is set.
            get => aIndex >= 0 && aIndex < list.Count ? list[aIndex] : new JSONLazyCreator();
            set
            {
                value = value ?? new JSONNull();
                if (aIndex < 0 || aIndex >= list.Count) list.Add(value);
                else list[aIndex] = value;
            }
        }
        public override JSONNode this[string aKey] { get => new JSONLazyCreator(); set => list.Add(value ?? new JSONNull()); }
        public override void Add(string aKey, JSONNode aItem) => list.Add(aItem ?? new JSONNull());
        public override IEnumerable<JSONNode> Children => list.ToList();
        internal override JToken ToToken() => new JArray(list.Select(n => n.ToToken()));
    }

    public partial class JSONString : JSONNode
    {
        string data;
        public JSONString(string aData) { data = aData ?? ""; }
        public override JSONNodeType Tag => JSONNodeType.String;
        public override string Value { get => data; set => data = value ?? ""; }
        internal override JToken ToToken() => new JValue(data);
    }

    public partial class JSONNumber : JSONNode
    {
        double data;
        public JSONNumber(double aData) { data = aData; }
        public JSONNumber(string aData) { Value = aData; }
        public override JSONNodeType Tag => JSONNodeType.Number;
        public override string Value
        {
            get => data.ToString("R", CultureInfo.InvariantCulture);
            set { if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) data = d; }
        }
        public override double AsDouble { get => data; set => data = value; }
        public override long AsLong { get => (long)data; set => data = value; }
        internal override JToken ToToken() => data == Math.Floor(data) && Math.Abs(data) < 9e15 ? new JValue((long)data) : new JValue(data);
    }

    public partial class JSONBool : JSONNode
    {
        bool data;
        public JSONBool(bool aData) { data = aData; }
        public JSONBool(string aData) { Value = aData; }
        public override JSONNodeType Tag => JSONNodeType.Boolean;
        public override string Value { get => data ? "true" : "false"; set { if (bool.TryParse(value, out var b)) data = b; } }
        public override bool AsBool { get => data; set => data = value; }
        internal override JToken ToToken() => new JValue(data);
    }

    public partial class JSONNull : JSONNode
    {
        public override JSONNodeType Tag => JSONNodeType.NullValue;
        public override string Value { get => "null"; set { } }
        public override bool AsBool { get => false; set { } }
        internal override JToken ToToken() => JValue.CreateNull();
    }

    /// <summary>What a missing key or index gives: empty, equal to null; assigning to it adds it to its parent object.</summary>
    internal partial class JSONLazyCreator : JSONNode
    {
        /// <summary>
        /// This creator has no indexers or Add of its own, so a nested write through a missing key,
        /// such as node["a"]["b"] = 1, is dropped. SimpleJSON's creator makes the missing object or
        /// array and adds it to the parent.
        /// </summary>
        readonly JSONNode parent;
        readonly string key;
        public JSONLazyCreator() { }
        public JSONLazyCreator(JSONNode parent, string key) { this.parent = parent; this.key = key; }
        public override JSONNodeType Tag => JSONNodeType.None;
        public override string Value { get => ""; set { if (parent != null && key != null) parent[key] = new JSONString(value); } }
        public override bool AsBool { get => false; set { if (parent != null && key != null) parent[key] = new JSONBool(value); } }
        public override double AsDouble { get => 0; set { if (parent != null && key != null) parent[key] = new JSONNumber(value); } }
        internal override JToken ToToken() => JValue.CreateNull();
    }
}
