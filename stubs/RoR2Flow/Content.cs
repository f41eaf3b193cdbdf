// Stand-in for the game's content definitions and small model parts (RoR2.SurvivorDef, SkinDef,
// ModelSkinController, ItemDisplayRuleSet, SfxLocator, FootstepHandler, AnimationEvents,
// OnEnableEvent, NetworkSoundEventDef): definitions hold what is set on them.
using UnityEngine;
using UnityEngine.Events;

namespace RoR2
{
    public partial class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public partial class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
    }

    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;
    }

    public partial class ItemDisplayRuleSet : ScriptableObject
    {
    }

    public partial class SfxLocator : MonoBehaviour
    {
        public string deathSound;
        public string barkSound;
        public string openSound;
        public string landingSound;
        public string fallDamageSound;
        public string aliveLoopStart;
        public string aliveLoopStop;
        public string sprintLoopStart;
        public string sprintLoopStop;
    }

    public partial class FootstepHandler : MonoBehaviour
    {
    }

    public partial class AnimationEvents : MonoBehaviour
    {
    }

    public partial class OnEnableEvent : MonoBehaviour
    {
        public UnityEvent action = new UnityEvent();
        private void OnEnable() { action?.Invoke(); }
    }

    public partial class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
    }
}

namespace RoR2
{
    // Survivor and user members that take a SurvivorDef.
    public partial class NetworkUser
    {
        // The character this user asked to play as.
        public void SetSurvivorPreferenceClient(SurvivorDef survivorDef)
        {
            // Sets the preference at once on this object, giving BodyIndex.None for a null def or
            // one with no body prefab; the game instead sends the body index to the server as a
            // network command.
            bodyIndexPreference = survivorDef && survivorDef.bodyPrefab ? BodyCatalog.FindBodyIndex(survivorDef.bodyPrefab) : BodyIndex.None;
        }
    }

    public partial class UserProfile
    {
        public SurvivorDef survivorPreference;
        public void SetSurvivorPreference(SurvivorDef newSurvivorPreference) { survivorPreference = newSurvivorPreference; }
    }
}
