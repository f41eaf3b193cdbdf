using R2API.Networking.Interfaces;
using RoR2;
using ROUK.Common;
using ROUK.Movement;
using ROUK.Net;
using ROUK.Visuals;
using UnityEngine;

namespace ROUK.Hook
{
    // The hook tether - a plain line, drawn from the hooker's hand to the anchor. It
    // mirrors WhiplashController's little state machine so each player sees the tether
    // of whoever is hooking, without its internals leaking out of the ability.
    public class WhiplashVisual : MonoBehaviour
    {
        /// <summary>
        /// Created in Awake as a child object so it follows this body; its two points are set in
        /// world space.
        /// </summary>
        private LineRenderer line;
        private CharacterBody body;
        private byte state;
        private Vector3 point;

        private Vector3 lastSentPoint;
        private float sendTimer;
        private float caughtBackTime;

        // Whether the local body is the one hooking; only then does the state net out.
        public bool isLocalAuthority => body && body.hasEffectiveAuthority;
        // The state being reported by whichever body this visual is attached to.
        public byte localState => state;
        // The anchor point.
        public Vector3 hookPoint => point;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();

            // The mod's V1 hook-arm rope is the look to match - the Hook Arm LineRenderer -
            // with the same material, width curve and gradient.
            // Falls back to a plain line if the prefab can't be borrowed.
            GameObject lineObject = new GameObject("WhiplashRope");
            lineObject.transform.SetParent(transform, false);
            line = lineObject.AddComponent<LineRenderer>();
            // Two points only: index 0 is the hand and index 1 is the anchor.
            line.positionCount = 2;
            line.useWorldSpace = true;
            LineRenderer source = UkV1Prefabs.Find("Main Camera/Punch/Hook Arm")?.GetComponent<LineRenderer>();
            Material sourceMaterial = source ? UkFx.UkLookMaterial(source.sharedMaterial) : null;
            if (source && sourceMaterial)
            {
                line.sharedMaterial = sourceMaterial;
                line.widthCurve = source.widthCurve;
                // The borrowed width is scaled by the mod's movement scale so the rope matches the
                // body's size.
                line.widthMultiplier = source.widthMultiplier * V1Motor.Scale;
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
            // Hidden until a state other than 0 or 5 arrives.
            line.enabled = false;

        }

        // Local authority (the hooker's own body): set the state and send it on.
        public void SetLocalState(byte newState, Vector3 newPoint)
        {
            state = newState;
            point = newPoint;
            // States 0 and 5 keep the line hidden. State 5 is the caught-back state that
            // LateUpdate clears to 0 after 0.8 s on the hooker's side.
            line.enabled = state != 0 && state != 5;
            SendState();
        }

        // The tether follows the aim continuously; the state only changes as the action starts and stops
        // or the anchor moves, so just the change is sent out - and even then at most ten times a second.
        private void SendState()
        {
            // Without a network identity there is no netId to address, so the state changes only
            // locally.
            if (!body || !body.networkIdentity) return;

            // The next resend from UpdateLine needs both 0.1 s to pass and the anchor to move more
            // than a metre from this point.
            lastSentPoint = point;
            sendTimer = 0.1f;
            NetMessages.Send(new SyncHookVisual { body = body.networkIdentity.netId, state = state, point = point }, true);
        }

        // Every frame while the tether is out: re-draw it from the hand to the anchor, and send the
        // anchor on again once it has moved more than a metre.
        public void UpdateLine(Vector3 hand, Vector3 hookPoint)
        {
            // The anchor is stored even while the state is 0, so a later send carries the current
            // point.
            point = hookPoint;
            if (state == 0) return;
            line.SetPosition(0, hand);
            line.SetPosition(1, hookPoint);
            sendTimer -= Time.deltaTime;
            // Squared length over 1 is the same as a distance over 1 m, with no square root.
            if (sendTimer <= 0f && (hookPoint - lastSentPoint).sqrMagnitude > 1f) SendState();
        }

        // Everyone else: applied off the network message.
        public void SetRemoteState(byte newState, Vector3 newPoint)
        {
            state = newState;
            point = newPoint;
            // The same visibility rule as the local path, but nothing is sent back out.
            line.enabled = state != 0 && state != 5;
        }

        // A caught-back hook clears itself on the hooker's side after a moment. Everyone else draws
        // the tether from the body's aim origin to the anchor.
        private void LateUpdate()
        {
            if (isLocalAuthority && state == 5)
            {
                caughtBackTime += Time.deltaTime;
                // The timer is reset before the call so the next catch counts from zero.
                // SetLocalState(0) hides the line and tells the others.
                if (caughtBackTime > 0.8f) { caughtBackTime = 0f; SetLocalState(0, Vector3.zero); }
                return;
            }
            // Any frame outside state 5 resets the timer, so the 0.8 s must be one unbroken
            // stretch.
            caughtBackTime = 0f;

            if (isLocalAuthority || state == 0 || state == 5 || !body) return;
            // Other players' copies have no hand position from UpdateLine, so the tether starts
            // 0.3 below the aim origin.
            Vector3 hand = body.aimOrigin + Vector3.down * 0.3f;
            line.SetPosition(0, hand);
            line.SetPosition(1, point);
        }
    }
}
