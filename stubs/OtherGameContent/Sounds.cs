// Stand-in for the other game's sounds and soundtrack (stubs/OtherGame, sounds_assets_all.bundle and
// music_assets_soundtrack.bundle): a sound file is a clip of one second; a song's asset holds the clips named as
// its parts, which loading it brings into memory, as the engine loads an asset's references with it.
using UnityEngine;

namespace Stubs
{
    public static partial class OtherGame
    {
        /// <summary>A soundtrack asset: the clips it references.</summary>
        public class Song : ScriptableObject
        {
            public AudioClip[] clips;
        }

        static readonly bool sounds = Shape("Assets/Sounds/", (asset, kind) => kind == typeof(AudioClip) ? Clip(asset.name) : null);

        static readonly bool songs = Shape("Assets/Data/Soundtrack/", (asset, kind) =>
        {
            var song = ScriptableObject.CreateInstance<Song>();
            song.name = asset.name;
            song.clips = System.Array.ConvertAll(asset.parts, Clip);
            return song;
        });
    }
}
