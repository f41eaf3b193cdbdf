// Stand-in for the game's sound engine (the global AkSoundEngine of Wwise): it plays nothing and
// holds the game parameters (RTPC values) set on it.
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT { AK_NotImplemented = 0, AK_Success = 1, AK_Fail = 2 }

public static partial class AkSoundEngine
{
    private static readonly Dictionary<string, float> rtpcValues = new Dictionary<string, float>();

    public static AKRESULT SetRTPCValue(string in_pszRtpcName, float in_value)
    {
        if (in_pszRtpcName == null) return AKRESULT.AK_Fail;
        rtpcValues[in_pszRtpcName] = in_value;
        return AKRESULT.AK_Success;
    }

    // The value last set for a game parameter (0 if none was set).
    public static float GetRTPCValue(string in_pszRtpcName) =>
        in_pszRtpcName != null && rtpcValues.TryGetValue(in_pszRtpcName, out var v) ? v : 0f;

    public static void StopAll(GameObject in_gameObjectID) { }
}
