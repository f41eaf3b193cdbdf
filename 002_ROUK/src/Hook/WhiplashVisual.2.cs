/*
 * Draws the whip rope for one character and keeps that rope in step across the network. The
 * authority sets a state code and hook point through SetLocalState and broadcasts them with
 * SyncHookVisual. It re-sends while the hook moves, at most every 0.1 s and only after more than
 * one unit of movement. Other copies apply received values through SetRemoteState and draw the
 * rope from the body's aim origin in LateUpdate. States 0 and 5 hide the line, and the authority
 * turns 5 into 0 after 0.8 s.
 */
using R2API.Networking.Interfaces;
using RoR2;
using ROUK.Common;
using ROUK.Net;
using ROUK.Visuals;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Hook;

public class WhiplashVisual : MonoBehaviour
{
    private LineRenderer line;

    private CharacterBody body;

    private byte state;

    private Vector3 point;

    private Vector3 lastSentPoint;

    private float sendTimer;

    private float caughtBackTime;

    /// <summary>
    /// False when the component has no body, so such an object is drawn as a remote copy.
    /// </summary>
    public bool isLocalAuthority
    {
        get
        {
            if ((bool)body)
            {
                return body.hasEffectiveAuthority;
            }
            return false;
        }
    }

    public byte localState => state;

    public Vector3 hookPoint => point;

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        GameObject gameObject = new GameObject("WhiplashRope");
        gameObject.transform.SetParent(base.transform, worldPositionStays: false);
        line = gameObject.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.useWorldSpace = true;
        // Copies the look of a prefab's hook-arm line when both the line and its converted
        // material exist; otherwise it falls back to a fixed green rope.
        LineRenderer source = UkV1Prefabs.Find("Main Camera/Punch/Hook Arm")?.GetComponent<LineRenderer>();
        Material material = (source ? UkFx.UkLookMaterial(source.sharedMaterial) : null);
        if ((bool)source && (bool)material)
        {
            line.sharedMaterial = material;
            line.widthCurve = source.widthCurve;
            line.widthMultiplier = source.widthMultiplier * global::ROUK.Movement.V1Motor.Scale;
            line.colorGradient = source.colorGradient;
            line.textureMode = source.textureMode;
        }
        else
        {
            line.startWidth = 0.08f;
            line.endWidth = 0.05f;
            line.material = V1Assets.Load<Material>("RoR2/Base/Loader/matLoaderHookRope.mat");
            line.startColor = new Color(0.4f, 1f, 0.4f);
            line.endColor = new Color(0.2f, 0.9f, 0.3f);
        }
        line.enabled = false;
    }

    public void SetLocalState(byte newState, Vector3 newPoint)
    {
        state = newState;
        point = newPoint;
        // 0 means idle and 5 means the hook has come back; the rope is hidden in both.
        line.enabled = state != 0 && state != 5;
        SendState();
    }

    private void SendState()
    {
        if ((bool)body && (bool)body.networkIdentity)
        {
            lastSentPoint = point;
            // Starts the 0.1 s throttle that UpdateLine counts down before the next send.
            sendTimer = 0.1f;
            NetMessages.Send(new SyncHookVisual
            {
                body = body.networkIdentity.netId,
                state = state,
                point = point
            });
        }
    }

    public void UpdateLine(Vector3 hand, Vector3 hookPoint)
    {
        point = hookPoint;
        if (state != 0)
        {
            line.SetPosition(0, hand);
            line.SetPosition(1, hookPoint);
            sendTimer -= Time.deltaTime;
            // sqrMagnitude above 1 means the hook moved more than one unit since the last send.
            if (sendTimer <= 0f && (hookPoint - lastSentPoint).sqrMagnitude > 1f)
            {
                SendState();
            }
        }
    }

    /// <summary>
    /// Applies a received state without sending it again, so messages are not echoed back.
    /// </summary>
    public void SetRemoteState(byte newState, Vector3 newPoint)
    {
        state = newState;
        point = newPoint;
        line.enabled = state != 0 && state != 5;
    }

    private void LateUpdate()
    {
        // Keeps the caught-back state visible to remote copies for 0.8 s before clearing it.
        if (isLocalAuthority && state == 5)
        {
            caughtBackTime += Time.deltaTime;
            if (caughtBackTime > 0.8f)
            {
                caughtBackTime = 0f;
                SetLocalState(0, Vector3.zero);
            }
            return;
        }
        caughtBackTime = 0f;
        if (!isLocalAuthority && state != 0 && state != 5 && (bool)body)
        {
            // Remote copies have no viewmodel, so the rope starts 0.3 below the aim origin,
            // without the scale or sideways offset that the hand uses.
            Vector3 position = body.aimOrigin + Vector3.down * 0.3f;
            line.SetPosition(0, position);
            line.SetPosition(1, point);
        }
    }
}
