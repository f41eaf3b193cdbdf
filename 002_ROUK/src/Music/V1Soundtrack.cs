/*
 * Holds a fixed catalogue of soundtrack songs grouped into named folders, and turns those entries
 * into Unity assets on demand. Find(string) builds a path index lazily, Sprite and Icon load
 * thumbnails through UkAssetLoader and cache every result, and LoadClips resolves a song's intro
 * and clip names into AudioClip objects. LoadClips first tries a small held set of recent songs;
 * if that misses, Find(Song, ...) loads the song's asset and then matches clip names against every
 * AudioClip Unity has in memory. Keep tracks how recently each held song was used and drops the
 * oldest once more than HeldSongs are held, so the held dictionary and the heldOrder list must
 * always change together.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ROUK.Music
{
    // The V1 soundtrack, in a shape the music jukebox can use: folders of songs, each with its bundle path,
    // level, thumbnail and the names of its clips.
    internal static class V1Soundtrack
    {
        /// <summary>
        /// One catalogue entry, immutable after construction; its path is the key used by
        /// Find(string), the held cache and LoadClips.
        /// </summary>
        public class Song
        {
            public readonly string path;     // in the bundle (UkAssetLoader)
            /// <summary>
            /// Display title, also used in the warnings LoadClips and Find(Song, ...) log when
            /// loading fails.
            /// </summary>
            public readonly string name;
            /// <summary>
            /// Empty for the Cyber Grind entries; otherwise a level code such as "0-1" or a label
            /// such as "SHOP" or "MAIN THEME", shown through ExtraLevelBit.
            /// </summary>
            public readonly string level;
            public readonly string iconPath; // that level's thumbnail, from the same place
            /// <summary>
            /// Null when the song has none; Find(Song, ...) then leaves the intro output null and
            /// only looks up the clips.
            /// </summary>
            public readonly string intro;    // plays first
            /// <summary>
            /// AudioClip object names, matched by name and in this order by Find(Song, ...); a
            /// repeated name, as in "Gabriel 3-2" listed twice, yields the same clip twice in the
            /// output list.
            /// </summary>
            public readonly string[] clips;
            /// how many of the clips play at most; -1 for all of them
            public readonly int maxClips;

            /// <summary>
            /// Stores each argument as given with no checks; the clips array is kept by reference,
            /// so every caller reading a Song sees the same array.
            /// </summary>
            public Song(string path, string name, string level, string iconPath, string intro, string[] clips, int maxClips)
            {
                this.path = path;
                this.name = name;
                this.level = level;
                this.iconPath = iconPath;
                this.intro = intro;
                this.clips = clips;
                this.maxClips = maxClips;
            }

            /// <summary>
            /// Gives "" for an empty or null level and the level in parentheses otherwise, e.g.
            /// "(0-1)" for Into the Fire and "" for every Cyber Grind track.
            /// </summary>
            public string ExtraLevelBit => string.IsNullOrEmpty(level) ? "" : "(" + level + ")";
        }

        /// <summary>
        /// A named group of songs; the folder order and each folder's song order are the order of
        /// the folders array.
        /// </summary>
        public class Folder
        {
            public readonly string name;
            public readonly Song[] songs;

            public Folder(string name, Song[] songs)
            {
                this.name = name;
                this.songs = songs;
            }
        }

        /// <summary>
        /// Index 0 must stay The Cyber Grind, because DefaultPlaylist reads folders[0] directly;
        /// moving another folder to the front changes the default playlist. Every non-empty
        /// iconPath here is a bundle path for Sprite, and each path is looked up by Find(string)
        /// once the index is built.
        /// </summary>
        public static readonly Folder[] folders = {
            new Folder("The Cyber Grind", new[] {
                new Song("Assets/Data/Soundtrack/Cybergrind Tracks/CGDEFAULT.asset", "Meganeko - The Cyber Grind", "", "Assets/Textures/UI/Music/meganeko.jpg", "The Cyber Grind - Final Version 1 (Intro only)",
                    new[] { "The Cyber Grind - Final Version 1 (seamless loop without intro)" }, -1),
                new Song("Assets/Data/Soundtrack/Cybergrind Tracks/NI4NI.asset", "Vylet Pony - N.I.4.N.I.", "", "Assets/Textures/UI/Music/ni4ni.png", "Vylet Pony - NI4NI (Intro)",
                    new[] { "Vylet Pony - NI4NI (Loop)" }, -1),
                new Song("Assets/Data/Soundtrack/Cybergrind Tracks/NI4NI (Instrumental).asset", "Vylet Pony - N.I.4.N.I. (Instrumental)", "", "Assets/Textures/UI/Music/ni4ni.png", "Vylet Pony - NI4NI (Intro)",
                    new[] { "Vylet Pony - NI4NI (Loop Instrumental)" }, -1),
                new Song("Assets/Data/Soundtrack/Cybergrind Tracks/HATEFUL.asset", "HEALTH - HATEFUL", "", "Assets/Textures/UI/Music/health.png", "HEALTH - HATEFUL (Intro)",
                    new[] { "HEALTH - HATEFUL (Loop)", "HEALTH - HATEFUL (Instrumental)" }, 1),
                new Song("Assets/Data/Soundtrack/Cybergrind Tracks/HATEFUL (INSTRUMENTAL).asset", "HEALTH - HATEFUL (Instrumental)", "", "Assets/Textures/UI/Music/health.png", "HEALTH - HATEFUL (Intro)",
                    new[] { "HEALTH - HATEFUL (Instrumental)" }, -1),
                new Song("Assets/Data/Soundtrack/Cybergrind Tracks/Robot Stop.asset", "King Gizzard & The Lizard Wizard - Robot Stop", "", "Assets/Textures/UI/Music/kgnonagon.jpg", "King Gizzard and the Lizard Wizard - Robot Stop (Intro)",
                    new[] { "King Gizzard and the Lizard Wizard - Robot Stop (Loop)" }, -1),
                new Song("Assets/Data/Soundtrack/Cybergrind Tracks/Supercell.asset", "King Gizzard & The Lizard Wizard - Supercell", "", "Assets/Textures/UI/Music/kgpetrodragonic.jpg", "King Gizzard and the Lizard Wizard - Supercell (Intro)",
                    new[] { "King Gizzard and the Lizard Wizard - Supercell (Loop)" }, -1),
                new Song("Assets/Data/Soundtrack/Cybergrind Tracks/The Dripping Tap.asset", "King Gizzard & The Lizard Wizard - The Dripping Tap", "", "Assets/Textures/UI/Music/kgomnium.jpg", "King Gizzard and the Lizard Wizard - The Dripping Tap (Intro)",
                    new[] { "King Gizzard and the Lizard Wizard - The Dripping Tap (Loop)" }, -1),
                new Song("Assets/Data/Soundtrack/Cybergrind Tracks/ULTRACHURCH.asset", "KEYGEN CHURCH - UltraChurch", "", "Assets/Textures/UI/Music/ultrachurch.png", "ULTRACHURCH (Intro)",
                    new[] { "ULTRACHURCH (Loop)" }, -1),
            }),
            new Folder("Act 1", new[] {
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Prelude/Into the Fire.asset", "Into the Fire", "0-1", "Assets/Textures/UI/Level Thumbnails/0-1 Into the Fire.png", "0-1 Mars Intro",
                    new[] { "0-1" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Prelude/Unstoppable Force.asset", "Unstoppable Force", "0-2", "Assets/Textures/UI/Level Thumbnails/0-2 The Meatgrinder.png", null,
                    new[] { "0-2" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Prelude/Cerberus.asset", "Cerberus", "0-5", "Assets/Textures/UI/Level Thumbnails/0-5 Cerberus.png", null,
                    new[] { "Cerberus A", "Cerberus B" }, -1),

                new Song("Assets/Data/Soundtrack/Levels/Act 1/Limbo/A Thousand Greetings.asset", "A Thousand Greetings", "1-1", "Assets/Textures/UI/Level Thumbnails/1-1 Heart of the Sunrise.png", null,
                    new[] { "A Thousand Greetings" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Limbo/A Shattered Illusion.asset", "A Shattered Illusion", "1-1", "Assets/Textures/UI/Level Thumbnails/1-1 Heart of the Sunrise.png", null,
                    new[] { "1-1" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Limbo/A Complete And Utter Destruction Of The Senses.asset", "A Complete and Utter Destruction of the Senses", "1-2", "Assets/Textures/UI/Level Thumbnails/1-2 The Burning World.png", null,
                    new[] { "1-2 Noise Battle" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Limbo/Castle Vein.asset", "Castle Vein", "1-3", "Assets/Textures/UI/Level Thumbnails/1-3 Halls of Sacred Remains.png", null,
                    new[] { "1-3" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Limbo/Clair de Lune.asset", "Debussy: Clair de Lune", "1-4", "Assets/Textures/UI/Level Thumbnails/1-4 Clair de Lune.png", null,
                    new[] { "Clair_de_lune_(Claude_Debussy)_Suite_bergamasque (CREATIVE COMMONS)" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Limbo/Versus.asset", "Versus", "1-4", "Assets/Textures/UI/Level Thumbnails/1-4 Clair de Lune.png", "V2 Intro",
                    new[] { "V2 1-4" }, -1),

                new Song("Assets/Data/Soundtrack/Levels/Act 1/Lust/Cold Winds.asset", "Cold Winds", "2-1", "Assets/Textures/UI/Level Thumbnails/2-1 In the Air Tonight.png", null,
                    new[] { "2-1" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Lust/Requiem.asset", "Requiem", "2-2", "Assets/Textures/UI/Level Thumbnails/2-2 Death at 20,000 Volts.png", null,
                    new[] { "2-2" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Lust/Panic Betrayer.asset", "Panic Betrayer", "2-3", "Assets/Textures/UI/Level Thumbnails/2-3 Sheer Heart Attack.png", null,
                    new[] { "2-3" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Lust/In the Presence of a King.asset", "In the Presence of a King", "2-4", "Assets/Textures/UI/Level Thumbnails/2-4 Court of the Corpse King.png", null,
                    new[] { "Minos Corpse A", "Minos Corpse B" }, -1),

                new Song("Assets/Data/Soundtrack/Levels/Act 1/Gluttony/Guts.asset", "Guts", "3-1", "Assets/Textures/UI/Level Thumbnails/3-1 Belly of the Beast.png", null,
                    new[] { "3-1 Guts" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Gluttony/Glory.asset", "Glory", "3-1", "Assets/Textures/UI/Level Thumbnails/3-1 Belly of the Beast.png", null,
                    new[] { "3-1 Glory" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Gluttony/Bach BWV 639.asset", "Bach: BWV 639 \"I call to you, Lord Jesus Christ\"", "3-2", "Assets/Textures/UI/Level Thumbnails/3-2 In the Flesh.png", null,
                    new[] { "Gabriel 3-2 Intro" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Gluttony/Divine Intervention.asset", "Divine Intervention", "3-2", "Assets/Textures/UI/Level Thumbnails/3-2 In the Flesh.png", null,
                    new[] { "Gabriel 3-2", "Gabriel 3-2" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 1/Gluttony/Disgrace. Humiliation..asset", "Disgrace. Humiliation.", "3-2", "Assets/Textures/UI/Level Thumbnails/3-2 In the Flesh.png", "musicbox",
                    new[] { "musicboxloopable" }, -1),
            }),
            new Folder("Act 2", new[] {
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Greed/Dune Eternal.asset", "Dune Eternal", "4-1", "Assets/Textures/UI/Level Thumbnails/4-1 Slaves to Power.png", null,
                    new[] { "4-1" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Greed/Sands of Tide.asset", "Sands of Tide", "4-2", "Assets/Textures/UI/Level Thumbnails/4-2 God Damn the Sun.png", null,
                    new[] { "4-2" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Greed/Dancer in the Darkness.asset", "Dancer in the Darkness", "4-3", "Assets/Textures/UI/Level Thumbnails/4-3 A Shot in the Dark.png", "4-3 Phase 1",
                    new[] { "4-3 Phase 2", "4-3 Phase 3" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Greed/Duel (Versus Reprise).asset", "Duel (Versus Reprise)", "4-4", "Assets/Textures/UI/Level Thumbnails/4-4 Clair de Soleil.png", "V2 Intro",
                    new[] { "V2 4-4" }, -1),

                new Song("Assets/Data/Soundtrack/Levels/Act 2/Wrath/Deep Blue.asset", "Deep Blue", "5-1", "Assets/Textures/UI/Level Thumbnails/5-1 In the Wake of Poseidon.png", "Abyssal Cave Drone",
                    new[] { "5-1" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Wrath/He Is The Light In My Darkness.asset", "\"He Is the Light in My Darkness\"", "5-2", "Assets/Textures/UI/Level Thumbnails/5-2 Waves of the Starless Sea.png", null,
                    new[] { "Ferryman A", "Ferryman B", "Ferryman C" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Wrath/Death Odyssey.asset", "Death Odyssey", "5-3", "Assets/Textures/UI/Level Thumbnails/5-3 Ship of Fools.png", null,
                    new[] { "5-3" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Wrath/Death Odyssey Aftermath.asset", "Death Odyssey Aftermath", "5-3", "Assets/Textures/UI/Level Thumbnails/5-3 Ship of Fools.png", null,
                    new[] { "5-3 Aftermath Clean", "5-3 Aftermath" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Wrath/The Abyss And The Serpent.asset", "The Abyss and the Serpent", "5-4", "Assets/Textures/UI/Level Thumbnails/5-4 Leviathan.png", null,
                    new[] { "Leviathan A", "Leviathan B" }, -1),

                new Song("Assets/Data/Soundtrack/Levels/Act 2/Heresy/Chord of the Crooked Saints.asset", "Chord of the Crooked Saints", "6-1", "Assets/Textures/UI/Level Thumbnails/6-1 Cry for the Weeper.png", null,
                    new[] { "6-1 Chord Loop" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Heresy/Altars of Apostasy.asset", "Altars of Apostasy", "6-1", "Assets/Textures/UI/Level Thumbnails/6-1 Cry for the Weeper.png", null,
                    new[] { "6-1" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Heresy/Hall of Sacreligious Remains.asset", "Hall of Sacreligious Remains", "6-1", "Assets/Textures/UI/Level Thumbnails/6-1 Cry for the Weeper.png", null,
                    new[] { "6-1 Hall of Sacreligious Remains" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Heresy/Fallen Angel.asset", "Fallen Angel", "6-2", "Assets/Textures/UI/Level Thumbnails/6-2 Aesthetics of Hate.png", "Gabriel 6-2 Intro A",
                    new[] { "Gabriel 6-2 Intro B" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Heresy/The Death of Gods Will.asset", "The Death of God's Will", "6-2", "Assets/Textures/UI/Level Thumbnails/6-2 Aesthetics of Hate.png", null,
                    new[] { "Gabriel 6-2" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Heresy/Silence. Introspection..asset", "Silence. Introspection.", "6-2", "Assets/Textures/UI/Level Thumbnails/6-2 Aesthetics of Hate.png", "musicbox2",
                    new[] { "musicbox2loopable" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 2/Heresy/Beethoven Symphony 7 Mvt 2.asset", "Beethoven: 7th Symphony, 2nd Movement: Allegretto", "6-2", "Assets/Textures/UI/Level Thumbnails/6-2 Aesthetics of Hate.png", null,
                    new[] { "Beethoven Symphony 7 Piano" }, -1),
            }),
            new Folder("Act 3", new[] {
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Violence/The World Looks White.asset", "The World Looks White", "7-1", "Assets/Textures/UI/Level Thumbnails/7-1 Garden of Forking Paths.png", null,
                    new[] { "7-1 Intro" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Violence/The World Looks Red.asset", "The World Looks Red", "7-1", "Assets/Textures/UI/Level Thumbnails/7-1 Garden of Forking Paths.png", null,
                    new[] { "7-1" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Violence/Bull of Hell.asset", "Bull of Hell", "7-1", "Assets/Textures/UI/Level Thumbnails/7-1 Garden of Forking Paths.png", null,
                    new[] { "Minotaur A", "Minotaur B" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Violence/Do Robots Dream of Eternal Sleep.asset", "Do Robots Dream of Eternal Sleep?", "7-2", "Assets/Textures/UI/Level Thumbnails/7-2 Light Up the Night.png", "7-2 Intro Clean",
                    new[] { "7-2 Intro Battle", "7-2 Intro Battle" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Violence/Hear the Siren Song Call of Death.asset", "Hear! The Siren Song Call of Death", "7-2", "Assets/Textures/UI/Level Thumbnails/7-2 Light Up the Night.png", null,
                    new[] { "7-2" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Violence/Suffering Leaves Suffering Leaves.asset", "Suffering Leaves Suffering Leaves", "7-3", "Assets/Textures/UI/Level Thumbnails/7-3 No Sound No Memory.png", null,
                    new[] { "7-3 Intro Clean" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Violence/Danse Macabre.asset", "Danse Macabre", "7-3", "Assets/Textures/UI/Level Thumbnails/7-3 No Sound No Memory.png", null,
                    new[] { "7-3" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Violence/War Without Reason.asset", "War Without Reason", "7-4", "Assets/Textures/UI/Level Thumbnails/7-4 Like Antennas to Heaven.png", null,
                    new[] { "Centaur A-1", "Centaur A-1", "Centaur A-2", "Centaur A-3", "Centaur A-4", "Centaur A-5", "Centaur A-5", "Centaur B-1", "Centaur B-2", "Centaur B-3", "Centaur B-4", "Centaur B-5" }, -1),

                new Song("Assets/Data/Soundtrack/Levels/Act 3/Fraud/In Absentia Logos.asset", "In Absentia ΛΟΓΟΣ", "8-1", "Assets/Textures/UI/Level Thumbnails/8-1 Hurtbreak Wonderland.png", null,
                    new[] { "8-1 Intro" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Fraud/Spiral Out (Keep Going).asset", "Spiral Out (Keep Going)", "8-1", "Assets/Textures/UI/Level Thumbnails/8-1 Hurtbreak Wonderland.png", null,
                    new[] { "8-1" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Fraud/Never Odd or Even.asset", "Never Odd or Even", "8-2", "Assets/Textures/UI/Level Thumbnails/8-2 Through the Mirror.png", null,
                    new[] { "8-2 Intro A" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Fraud/No Devil Lived On.asset", "No Devil Lived On", "8-2", "Assets/Textures/UI/Level Thumbnails/8-2 Through the Mirror.png", null,
                    new[] { "8-2" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Fraud/No Devil Lived On (Shopping Ver.).asset", "No Devil Lived On (Shopping Ver.)", "8-2", "Assets/Textures/UI/Level Thumbnails/8-2 Through the Mirror.png", null,
                    new[] { "8-2 Shopping" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Fraud/Mirror Rim.asset", "Mirror Rim", "8-2", "Assets/Textures/UI/Level Thumbnails/8-2 Through the Mirror.png", "Mirror Reaper Intro",
                    new[] { "Mirror Reaper" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Fraud/The Break (Crimson Glass deComposition).asset", "The Break (Crimson Glass deComposition)", "8-3", "Assets/Textures/UI/Level Thumbnails/8-3 Disintegration Loop.png", "8-3 Intro Intro",
                    new[] { "8-3 Intro" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Fraud/The Shattering Circle.asset", "The Shattering Circle, or: A Charade of Shadeless Ones and Zeroes Rearranged ad Nihilum", "8-3", "Assets/Textures/UI/Level Thumbnails/8-3 Disintegration Loop.png", null,
                    new[] { "8-3" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Fraud/Event Horizon.asset", "Event Horizon (Reach for the Sun and Burn! Burn! Burn!)", "8-3", "Assets/Textures/UI/Level Thumbnails/8-3 Disintegration Loop.png", null,
                    new[] { "8-3 Space" }, -1),
                new Song("Assets/Data/Soundtrack/Levels/Act 3/Fraud/The Fall.asset", "The Fall", "8-4", "Assets/Textures/UI/Level Thumbnails/8-4 Final Flight.png", null,
                    new[] { "Geryon" }, -1),
            }),
            new Folder("Secret Levels", new[] {
                new Song("Assets/Data/Soundtrack/Secret Levels/1-S.asset", "Sanctuary in the Garden of the Mind", "1-S", "Assets/Textures/UI/Level Thumbnails/1-S The Witless.png", null,
                    new[] { "Calm Drone 1", "Calm Drone 2", "Calm Drone 3" }, -1),
                new Song("Assets/Data/Soundtrack/Secret Levels/2-S.asset", "Sunshine (Mirage)", "2-S", "Assets/Textures/UI/Level Thumbnails/2-S All-Imperfect Love Song.png", null,
                    new[] { "2-S Anime" }, -1),
                new Song("Assets/Data/Soundtrack/Secret Levels/4-S.asset", "The Song That Plays in the Level Colloquially Known as 4-S", "4-S", "Assets/Textures/UI/Level Thumbnails/4-S Clash of the Brandicoot.png", null,
                    new[] { "4-S A", "4-S B", "4-S C", "4-S D" }, -1),
                new Song("Assets/Data/Soundtrack/Secret Levels/5-S.asset", "Lakeside Songbook", "5-S", "Assets/Textures/UI/Level Thumbnails/5-S I Only Say Morning.png", null,
                    new[] { "5-S A" }, -1),
                new Song("Assets/Data/Soundtrack/Secret Levels/7-S.asset", "After Hours", "7-S", "Assets/Textures/UI/Level Thumbnails/7-S Hell Bath No Fury.png", null,
                    new[] { "7-S" }, -1),
            }),
            new Folder("Prime Sanctums", new[] {
                new Song("Assets/Data/Soundtrack/Prime Sanctums/Chaos.asset", "CHAOS", "P-1", "Assets/Textures/UI/Level Thumbnails/P-1 Soul Survivor.png", null,
                    new[] { "Flesh Prison" }, -1),
                new Song("Assets/Data/Soundtrack/Prime Sanctums/Order.asset", "ORDER", "P-1", "Assets/Textures/UI/Level Thumbnails/P-1 Soul Survivor.png", "orderintroextended",
                    new[] { "Minos Prime" }, -1),
                new Song("Assets/Data/Soundtrack/Prime Sanctums/Weihnachten Am Klavier.asset", "Weihnachten Am Klavier", "P-2", "Assets/Textures/UI/Level Thumbnails/P-2 Wait of the World.png", null,
                    new[] { "Weihnachten Am Klavier Subtler", "Weihnachten Am Klavier" }, -1),
                new Song("Assets/Data/Soundtrack/Prime Sanctums/Tenebre Rosso Sangue.asset", "KEYGEN CHURCH - Tenebre Rosso Sangue", "P-2", "Assets/Textures/UI/Level Thumbnails/P-2 Wait of the World.png", null,
                    new[] { "P-2" }, -1),
                new Song("Assets/Data/Soundtrack/Prime Sanctums/Pandemonium.asset", "PANDEMONIUM", "P-2", "Assets/Textures/UI/Level Thumbnails/P-2 Wait of the World.png", null,
                    new[] { "Flesh panopticon" }, -1),
                new Song("Assets/Data/Soundtrack/Prime Sanctums/War.asset", "WAR", "P-2", "Assets/Textures/UI/Level Thumbnails/P-2 Wait of the World.png", "Sisyphus Prime Intro",
                    new[] { "Sisyphus Prime" }, -1),
            }),
            new Folder("Encores", new[] {
                new Song("Assets/Data/Soundtrack/Encores/A Heart of Cold.asset", "A Heart of Cold", "0-E", "Assets/Textures/UI/Level Thumbnails/0-E This Heat This Evil Heat.png", null,
                    new[] { "0-E Cold" }, -1),
                new Song("Assets/Data/Soundtrack/Encores/Dead Heat Pulse.asset", "Dead Heat Pulse (A Heart of Cold)", "0-E", "Assets/Textures/UI/Level Thumbnails/0-E This Heat This Evil Heat.png", null,
                    new[] { "0-E Hot" }, -1),
                new Song("Assets/Data/Soundtrack/Encores/An Absence.asset", "An Absence", "1-E", "Assets/Textures/UI/Level Thumbnails/1-E And Then Fell the Ashes.png", null,
                    new[] { "1-E Ambiance" }, -1),
                new Song("Assets/Data/Soundtrack/Encores/A Part Falling.asset", "A Part Falling", "1-E", "Assets/Textures/UI/Level Thumbnails/1-E And Then Fell the Ashes.png", null,
                    new[] { "1-E Jazz" }, -1),
            }),
            new Folder("Miscellaneous Tracks", new[] {
                new Song("Assets/Data/Soundtrack/Misc/The Fire Is Gone.asset", "The Fire Is Gone (for Piano, Saxophone and Trumpet)", "MAIN THEME", "Assets/Textures/UI/Music/default.jpg", null,
                    new[] { "Theme on Piano and Horns" }, -1),
                new Song("Assets/Data/Soundtrack/Misc/The Fire Is Gone Music Box.asset", "The Fire Is Gone (for Music Box)", "MAIN THEME", "Assets/Textures/UI/Music/default.jpg", null,
                    new[] { "Theme on Music Box" }, -1),
                new Song("Assets/Data/Soundtrack/Misc/Take Care.asset", "Take Care (Were You Foolin')", "SHOP", "Assets/Textures/UI/Music/default.jpg", null,
                    new[] { "shopmusic", "shopmusic2", "shopmusic3", "shopmusic4", "shopmusic", "shopmusic2", "shopmusic3", "shopmusic4", "shopmusic", "shopmusic2", "shopmusic3", "shopmusic4", "shopmusicvocals1", "shopmusicvocals2" }, 4),
                new Song("Assets/Data/Soundtrack/Misc/VirtualMuseum1.asset", "Closing Time", "HALL OF SHAME", "Assets/Textures/UI/Level Thumbnails/Developer Museum.png", null,
                    new[] { "MusicForVirtualMuseums1" }, -1),
                new Song("Assets/Data/Soundtrack/Misc/VirtualMuseum2.asset", "Dream of Finland", "HALL OF SHAME", "Assets/Textures/UI/Level Thumbnails/Developer Museum.png", null,
                    new[] { "MusicForVirtualMuseums2" }, -1),
                new Song("Assets/Data/Soundtrack/Misc/VirtualMuseum3.asset", "The World, and So Much More", "HALL OF SHAME", "Assets/Textures/UI/Level Thumbnails/Developer Museum.png", null,
                    new[] { "MusicForVirtualMuseums3" }, -1),
                new Song("Assets/Data/Soundtrack/Misc/VirtualMuseum4.asset", "Beyond the Veil of Night", "HALL OF SHAME", "Assets/Textures/UI/Level Thumbnails/Developer Museum.png", null,
                    new[] { "MusicForVirtualMuseums4" }, -1),
            }),
        };

        /// <summary>
        /// Null until the first Find(string) call, then filled once from folders and never rebuilt,
        /// so entries added to folders after that call are not indexed.
        /// </summary>
        private static Dictionary<string, Song> byPath;

        /// the song with the given bundle path, or null
        public static Song Find(string path)
        {
            // The index is built on first use instead of in a static initializer, so nothing is
            // allocated until some caller looks a song up.
            if (byPath == null)
            {
                byPath = new Dictionary<string, Song>();
                // If two songs shared a path, the later one in folder order would overwrite the
                // earlier, because the assignment below replaces rather than adds.
                foreach (var folder in folders)
                {
                    foreach (var song in folder.songs)
                        byPath[song.path] = song;
                }
            }
            // The null check comes first because Dictionary.TryGetValue throws on a null key; a
            // null or unknown path gives null instead of an exception.
            return path != null && byPath.TryGetValue(path, out var found) ? found : null;
        }

        /// The Cyber Grind's tracks
        public static Song[] DefaultPlaylist => folders[0].songs;

        /// <summary>
        /// Cache of loaded thumbnails keyed by bundle path; failed loads are stored as null too, so
        /// a missing path is not asked of the loader again.
        /// </summary>
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        /// A sprite from the bundle, by path - the Sprite itself, or failing that its Texture2D wrapped in one.
        public static Sprite Sprite(string path)
        {
            // Empty or null paths return null without touching the cache or the loader, so they
            // never become dictionary keys.
            if (string.IsNullOrEmpty(path))
                return null;
            // A cache hit returns whatever was stored, including a null from an earlier failed
            // load.
            if (sprites.TryGetValue(path, out var cached))
                return cached;
            // The asset is tried as a Sprite first; the Texture2D fallback below covers a
            // thumbnail stored only as a texture.
            var sprite = ROUK.UkAssets.UkAssetLoader.Load<Sprite>(path);
            // Unity's bool conversion treats both null and a destroyed object as false, so either
            // case falls through to the texture load.
            if (!sprite)
            {
                // Second try at the same path, as a Texture2D this time.
                var texture = ROUK.UkAssets.UkAssetLoader.Load<Texture2D>(path);
                // The wrapper covers the whole texture (rect from 0,0 to its width and height)
                // with the pivot at its centre, 0.5 on each axis.
                if (texture)
                    sprite = UnityEngine.Sprite.Create(texture, new UnityEngine.Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            // Stored even when both loads failed, so the cache maps this path to null from now on
            // and later calls return null at once.
            sprites[path] = sprite;
            return sprite;
        }

        /// The song's level thumbnail, where it has one
        public static Sprite Icon(Song song) => song == null ? null : Sprite(song.iconPath);

        /// <summary>
        /// What LoadClips remembers for one song: its intro, which may be null, and its own copy of
        /// the clip list.
        /// </summary>
        private class Held
        {
            public AudioClip intro;
            public List<AudioClip> clips;
        }

        /// The clips of the last few songs loaded, held across levels, so that they aren't read out of the
        /// bundle again.
        private static readonly Dictionary<string, Held> held = new Dictionary<string, Held>();
        /// <summary>
        /// Bundle paths in held, least recently used first and most recently used last; Keep keeps
        /// it in step with held.
        /// </summary>
        private static readonly List<string> heldOrder = new List<string>();
        /// <summary>
        /// At most four songs stay held; a fifth one pushes out the song used longest ago.
        /// </summary>
        private const int HeldSongs = 4;

        /// <summary>
        /// A song's clips, held from before or out of the bundle. Needs UkAssetLoader to be available.
        /// </summary>
        public static bool LoadClips(Song song, out AudioClip intro, List<AudioClip> clips)
        {
            // Outputs are reset before any early return, so a false result never leaves stale
            // clips from an earlier call in the caller's list.
            intro = null;
            clips.Clear();
            // Neither the held cache nor the bundle is consulted while UkAssetLoader.available is
            // false, even for a song already held.
            if (song == null || !ROUK.UkAssets.UkAssetLoader.available)
                return false;

            // A held entry always has at least one clip, because Find(Song, ...) only succeeds
            // with a non-empty list, but the count check keeps an empty entry from counting as a
            // hit.
            if (held.TryGetValue(song.path, out var had) && had.clips.Count > 0)
            {
                // a held song whose clips have since been destroyed is fetched afresh
                if (had.clips.TrueForAll(c => c))
                {
                    // Cache hit: the held objects are copied into the caller's list, so changes
                    // the caller makes to that list do not reach the held copy.
                    intro = had.intro;
                    clips.AddRange(had.clips);
                    // Marks this song as most recently used; with A, B, C, D held and B used
                    // again, the order becomes A, C, D, B.
                    Keep(song.path);
                    return true;
                }
            }
            // Overload resolution picks the private Find(Song, out AudioClip, List<AudioClip>),
            // not the path lookup Find(string).
            if (!Find(song, out intro, clips))
            {
                // The failure is logged and nothing is held, so the next call for this song tries
                // the bundle again.
                Plugin.Log.LogWarning($"ROUK music: {song.name}'s clips weren't found.");
                return false;
            }
            // A new list is made for the held entry, so the held clips stay separate from the
            // caller's list; this replaces any held entry whose clips had been destroyed.
            held[song.path] = new Held { intro = intro, clips = new List<AudioClip>(clips) };
            // Keep runs after the entry is stored, so if this fifth song pushes the count past
            // four, it is the oldest other path that is evicted, not this one.
            Keep(song.path);
            return true;
        }

        /// <summary>
        /// Resolves a song by loading its bundle asset and then searching every AudioClip in memory
        /// for the song's names. It returns true only when at least one listed clip name matched; a
        /// missing intro alone does not make it fail.
        /// </summary>
        private static bool Find(Song song, out AudioClip intro, List<AudioClip> clips)
        {
            // Both outputs are reset so that the early return on a load exception leaves them
            // empty.
            intro = null;
            clips.Clear();
            // Any exception from the load is caught and logged here, so LoadClips sees only a
            // false result, never the exception.
            try
            {
                // loading the asset is what brings its clips in
                ROUK.UkAssets.UkAssetLoader.Load<UnityEngine.Object>(song.path, false);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"ROUK music: couldn't load {song.name}: {e.Message}");
                return false;
            }
            // Index built afresh on every call, so clips loaded since the last call are included.
            var clipsByName = new Dictionary<string, AudioClip>();
            // Resources.FindObjectsOfTypeAll returns every AudioClip object in memory, not only
            // the ones this asset brought in, so names are matched against all of them.
            foreach (var found in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                // Destroyed objects are skipped, and for a repeated name the first object in the
                // scan keeps the slot and later ones are ignored.
                if (found && !clipsByName.ContainsKey(found.name))
                    clipsByName[found.name] = found;
            }
            // A missing intro name leaves intro null without failing the song.
            if (song.intro != null)
                clipsByName.TryGetValue(song.intro, out intro);
            // Names are looked up in the song's own order; unmatched names are skipped quietly, so
            // a song with twelve listed names could come back with fewer clips and still succeed.
            foreach (var name in song.clips)
            {
                if (clipsByName.TryGetValue(name, out var clip))
                    clips.Add(clip);
            }
            // Success needs one matched clip at least, e.g. Cerberus succeeds if only "Cerberus A"
            // is found, while a song with no matches returns false.
            return clips.Count > 0;
        }

        /// <summary>
        /// Moves a path to the most recent end of heldOrder and evicts from the oldest end until at
        /// most HeldSongs remain; each call adds one path, so at most one song is evicted per call.
        /// </summary>
        private static void Keep(string path)
        {
            // Removing first means a path already held appears once in the order list rather than
            // twice.
            heldOrder.Remove(path);
            heldOrder.Add(path);
            // With A, B, C, D held and E kept, the order is A, B, C, D, E with count 5, so A is
            // dropped from both held and heldOrder.
            while (heldOrder.Count > HeldSongs)
            {
                // Dropping the held entry only forgets the references; the AudioClip objects stay
                // in memory and can still be matched by a later Find(Song, ...) scan.
                held.Remove(heldOrder[0]);
                heldOrder.RemoveAt(0);
            }
        }
    }
}
