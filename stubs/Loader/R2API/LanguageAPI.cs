// Stand-in for the modding library's text registry (R2API.LanguageAPI): a token added here is what
// the game's Language.GetString gives for it.
namespace R2API
{
    public static partial class LanguageAPI
    {
        public static void Add(string key, string value)
        {
            if (key == null) throw new System.ArgumentNullException(nameof(key));
            RoR2.Language.strings[key] = value ?? "";
        }
    }
}
