/*
 * Shows an animated fire sprite and a flickering light on burning characters. On the server, a
 * hook on dot infliction sends a ClientBurnFx message when an attacker with a V1Motor inflicts a
 * burn. Receiving the message calls Show, which adds or reuses a UkBurnFx on the victim and
 * extends its end time. Start builds a separate fire object sized to the victim. LateUpdate moves
 * that object to the victim's centre, turns it toward the main camera and steps the animation,
 * then destroys it once the victim dies or both the burn and the end time have run out.
 */
using ROUK.Movement;
using ROUK.Net;
using RoR2;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Visuals
{
    /// <summary>
    /// What the flamethrower lights: an animated fire sprite on a camera-facing billboard over whatever is burning,
    /// with a flickering light.
    /// </summary>
    /// <remarks>
    /// The frames come from a single sheet of 64x64 cells, ten to a row, top row first.
    /// </remarks>
    public class UkBurnFx : MonoBehaviour
    {
        const string Sheet = "Assets/Textures/Sprites/fire1_32.png";
        internal const int Frames = 60, Columns = 10, Frame = 64;
        internal const float Fps = 12;
        static Sprite[] frames;
        static bool loaded;

        internal static Material FlameLook => flameLook;
        static Material flameLook;
        internal static System.Action<string> debugFire;

        /// <summary>
        /// Hook it once at startup; the handler acts only on the server.
        /// </summary>
        public static void Init() => On.RoR2.DotController.InflictDot_refInflictDotInfo += OnInflictDot;

        internal static Sprite[] FireFrames()
        {
            if (loaded) return frames;
            loaded = true;   // a failed load isn't repeated on every victim
            Texture2D sheet = null;
            try { sheet = UkAssets.UkAssetLoader.available ? UkAssets.UkAssetLoader.Load<Texture2D>(Sheet) : null; }
            catch (System.Exception e) { Plugin.Log.LogWarning("ROUK: the fire's frames didn't load: " + e.Message); }
            if (!sheet) return null;
            frames = new Sprite[Frames];
            // Texture rows count from the bottom, so the row is flipped. With 6 rows, frame 23
            // sits at x 192, y (6 - 1 - 2) * 64 = 192.
            int rows = sheet.height / Frame;
            for (int n = 0; n < Frames; n++)
            {
                int col = n % Columns * Frame, row = (rows - 1 - n / Columns) * Frame;   // source strips run top-down
                // Uses 100 pixels per unit, which Start relies on when sizing the flame.
                frames[n] = Sprite.Create(sheet, new Rect(col, row, Frame, Frame), new Vector2(.5f, .5f), 100);
            }
            var additive = UkFx.BuiltinShader("Legacy Shaders/Particles/Additive");
            if (additive)
            {
                // The additive material covers the whole sheet, and each sprite supplies its own
                // frame's UVs.
                flameLook = new Material(additive) { name = "matUkFire", mainTexture = sheet };
                flameLook.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f));
            }
            return frames;
        }

        public static void Show(GameObject victim, float duration)
        {
            // Only when there are frames to draw.
            if (!victim || FireFrames() == null) return;
            var fx = victim.GetComponent<UkBurnFx>() ?? victim.AddComponent<UkBurnFx>();
            // Never shortens an existing fire: if a shorter burn arrives later, the later end time
            // is kept. A quarter second of grace is added.
            fx.until = Mathf.Max(fx.until, Time.time + duration + 0.25f);
        }

        CharacterBody body;
        GameObject fire;
        SpriteRenderer flame;
        Light glow;
        float until, frameTime;
        float speed = 1;
        int frame;

        void Start()
        {
            body = GetComponent<CharacterBody>();
            var sprites = FireFrames();
            if (sprites == null) { Destroy(this); return; }
            // The fire object is not parented to the victim. LateUpdate moves it to the victim
            // each frame, and OnDestroy removes it.
            fire = new GameObject("UkFire");
            flame = new GameObject("FireSprite").AddComponent<SpriteRenderer>();
            flame.transform.SetParent(fire.transform, false);
            flame.sprite = sprites[0];
            if (flameLook) flame.sharedMaterial = flameLook;
            // Scaled to the body, capped.
            float size = Mathf.Min(Bounds().size.magnitude, 25 * V1Motor.Scale);
            float padded = Frame / 100f;   // a frame's width in units, at 100 pixels per unit
            // A frame is 0.64 units wide, so this scale makes the flame 1.6 times the capped
            // bounds diagonal. For example, size 2 gives scale 5 and a 3.2-unit flame.
            flame.transform.localScale = Vector3.one * (size * 1.6f / padded);
            flame.transform.localPosition = Vector3.up * size * .1f;
            glow = fire.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1, .55f, .15f);
            glow.range = size * 2;
            glow.intensity = 2;
            // A random start frame and speed keep several fires out of step.
            frame = Random.Range(0, Frames);
            speed = Random.Range(.8f, 1.2f);
            debugFire?.Invoke($"{name} size {size:F1}");
        }

        Bounds Bounds()
        {
            var box = body ? body.mainHurtBox : null;
            var col = box ? box.collider : GetComponent<Collider>();
            // Uses the hurtbox collider first, then the object's own collider, and otherwise a
            // 2-unit box at the object's position.
            return col ? col.bounds : new Bounds(transform.position, Vector3.one * 2);
        }

        // The body's middle, not its feet.
        Vector3 Center() => body ? body.corePosition : transform.position;

        void LateUpdate()
        {
            if (!fire) { Destroy(this); return; }
            var dots = DotController.FindDotController(gameObject);
            bool still = dots && (dots.HasDotActive(DotController.DotIndex.Burn) || dots.HasDotActive(DotController.DotIndex.StrongerBurn));
            // The fire stays while the body is alive and either still has a burn dot or is within
            // Show's end time.
            if (body && body.healthComponent && body.healthComponent.alive && (still || Time.time <= until))
            {
                fire.transform.position = Center();
                var cam = Camera.main;
                if (cam) fire.transform.rotation = Quaternion.LookRotation(fire.transform.position - cam.transform.position);
                frameTime += Time.deltaTime * Fps * speed;
                // Advances 12 frames a second times speed; the loop catches up several frames
                // after a long frame.
                while (frameTime >= 1) { frameTime--; frame = (frame + 1) % Frames; }
                if (frames != null && flame) flame.sprite = frames[frame];
                // Makes the light flicker between about 1.6 and 2.4 as the noise varies over time
                // and frame.
                if (glow) glow.intensity = 1.6f + Mathf.PerlinNoise(Time.time * 8, frame) * .8f;
            }
            else { Destroy(fire); Destroy(this); }
        }

        void OnDestroy()
        {
            // Also removes the fire when the component goes away along with its victim.
            if (fire) Destroy(fire);
        }

        // Server-side: burns inflicted by V1 are announced to the clients.
        static void OnInflictDot(On.RoR2.DotController.orig_InflictDot_refInflictDotInfo orig, ref InflictDotInfo info)
        {
            // Runs the original first, so the dot is applied before any message is sent.
            orig(ref info);
            if (!NetworkServer.active || !info.victimObject || !info.attackerObject) return;
            if (info.dotIndex != DotController.DotIndex.Burn && info.dotIndex != DotController.DotIndex.StrongerBurn) return;
            if (!info.attackerObject.GetComponent<V1Motor>()) return;
            var ni = info.victimObject.GetComponent<NetworkIdentity>();
            // Victims without a NetworkIdentity are skipped, since clients find the victim by its
            // network id.
            if (ni) NetMessages.Send(new ClientBurnFx { victim = ni.netId, duration = info.duration }, false);
        }
    }

    /// <summary>Tells a client to show the fire on a burning victim.</summary>
    internal struct ClientBurnFx : INetMessage
    {
        public NetworkInstanceId victim;
        public float duration;
        /// <summary>
        /// Write order and read order must match: the id first, then the duration.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(victim); w.Write(duration); }
        public void Deserialize(NetworkReader r) { victim = r.ReadNetworkId(); duration = r.ReadSingle(); }
        /// <summary>
        /// If the lookup yields no object, Show does nothing.
        /// </summary>
        public void OnReceived() => UkBurnFx.Show(NetMessages.Find(victim), duration);
    }
}
