/*
 * A use sends the toggle RPC through the ZNetView, and the handler writes Opening or Closing
 * together with a fresh start time. Every Update then turns the elapsed network time over the
 * animation duration into a progress value and poses the leaves and gears from it. Once progress
 * reaches 1, the owner alone moves Opening to Open or Closing to Closed without touching the start
 * time. ApplyVisual remembers its last inputs so unchanged frames skip transform writes. Awake
 * registers the RPC and applies the saved pose before any interaction.
 */
using System;
using UnityEngine;

/// <summary>
/// Networked drawbridge controller.
///
/// The open/closed state and the animation start time are stored in the ZDO
/// of the ZNetView on the same GameObject. Every client derives the pivot and
/// gear rotations from that synced state and the network time. Only the owner
/// of the ZNetView changes the stored state.
/// </summary>
public class BrivovelDrawBridge : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Single poses only the left leaf and left gears; Double also mirrors them on the right side.
    /// </summary>
    public enum DrawBridgeMode
    {
        Single = 0,
        Double = 1
    }

    /// <summary>
    /// Stored in the ZDO as an int; GetState reads any unknown value back as Closed.
    /// </summary>
    public enum DrawBridgeState
    {
        Closed  = 0,
        Opening = 1,
        Open    = 2,
        Closing = 3
    }

    /// <summary>
    /// Registered in Awake and invoked from Interact, so the same name has to be used on every
    /// peer.
    /// </summary>
    private const string RpcToggle = "RPC_BrivovelDrawBridge_Toggle";

    // ZDO keys. These are per-bridge instance values.
    private const string ZdoState = "brivovel_drawbridge_state";
    private const string ZdoAnimStartTime = "brivovel_drawbridge_anim_start_time";

    private ZNetView _nview;
    /// <summary>
    /// Starting at NaN means the first equality check in ApplyVisual fails, so the first pose is
    /// always written.
    /// </summary>
    private float _lastVisualProgress = float.NaN;
    private float _lastOpenAngle = float.NaN;
    private float _lastGearRatio = float.NaN;
    private DrawBridgeMode _lastVisualMode;
    private Vector3 _lastLeftAxis;
    private Vector3 _lastRightAxis;
    private Vector3 _lastGearAxis;

    [Header("Mode")]
    public DrawBridgeMode m_mode = DrawBridgeMode.Double;

    [Header("Interaction")]
    public string  m_name                    = "Drawbridge";
    public float   m_hoverOffset             = 0f;
    public bool    m_requireWardAccess       = true;
    /// <summary>
    /// When false, a toggle mid-motion restarts the animation from the other end: Opening at t=0.5
    /// becomes Closing at t=0, so progress jumps from 0.5 to 1.
    /// </summary>
    public bool    m_blockInteractionWhileMoving = true;

    [Header("Animation")]
    public float m_animationSeconds = 3.0f;
    public float m_openAngle        = 70f;

    [Header("Bridge Leaves")]
    public Transform m_leftPivot;
    public Transform m_rightPivot;

    [Header("Leaf Rotation Axis")]
    public Vector3 m_leftLeafAxis    = Vector3.right;
    public Vector3 m_rightLeafAxis   = Vector3.right;

    [Header("Gears")]
    public Transform m_leftStaticGear;
    public Transform m_leftBridgeGear;
    public Transform m_rightStaticGear;
    public Transform m_rightBridgeGear;
    public Vector3   m_gearAxis                = Vector3.forward;
    /// <summary>
    /// Gear turn per leaf degree, e.g. a 70 degree leaf with ratio 4 turns the gears 280 degrees.
    /// </summary>
    public float     m_gearDegreesPerBridgeDegree = 4.0f;

    [Header("Effects")]
    public EffectList m_openStartEffects  = new EffectList();
    public EffectList m_closeStartEffects = new EffectList();

    [Header("Animation Audio Object")]
    // Optional GameObject that is active only while the bridge is moving.
    public GameObject m_animationActiveObject;

    [Header("Debug")]
    public bool m_debugLogs = false;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();

        if (_nview != null)
            _nview.Register(RpcToggle, new Action<long>(RPC_Toggle));

        // Posing right away makes a freshly loaded bridge show its saved state without waiting for
        // Update.
        UpdateAnimationAndState();
    }

    private void Update()
    {
        UpdateAnimationAndState();
    }

    // -------------------------------------------------------------------------
    // Hoverable / Interactable
    // -------------------------------------------------------------------------

    public string GetHoverText()
    {
        if (!IsValid())
            return string.Empty;

        DrawBridgeState state = GetState();
        // Opening counts as open, so the prompt offers Close while the bridge is still opening.
        string action = IsOpenOrOpening(state) ? "Close" : "Open";

        string text = m_name;
        text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + action;

        if (IsAnimating(state))
            text += "\n<color=orange>Moving</color>";

        return Localization.instance != null
            ? Localization.instance.Localize(text)
            : text;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public float GetHoverOffset()
    {
        return m_hoverOffset;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
            return false;

        if (!IsValid())
            return false;

        // Returning true on denied access marks the interaction as handled even though nothing is
        // toggled.
        if (m_requireWardAccess &&
            !PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            return true;
        }

        DrawBridgeState state = GetState();

        if (m_blockInteractionWhileMoving && IsAnimating(state))
        {
            Player player = user as Player;
            if (player != null)
                player.Message(MessageHud.MessageType.Center, "Bridge is moving");

            return true;
        }

        // No state changes locally here; all ZDO writes happen in RPC_Toggle.
        _nview.InvokeRPC(RpcToggle);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Items cannot be used on the bridge.
        return false;
    }

    // ---------------
    // Toggle RPC
    // ---------------
    private void RPC_Toggle(long sender)
    {
        if (!IsValid())
            return;

        DrawBridgeState state = GetState();
        // The check is repeated because the state can change between Interact and the arrival of
        // the RPC.
        if (m_blockInteractionWhileMoving && IsAnimating(state))
        {
            Log("Toggle rejected: bridge is moving");
            return;
        }

        ClaimOwnershipIfNeeded();

        // Closing is treated like Closed, so a permitted toggle while closing starts opening
        // again.
        if (state == DrawBridgeState.Closed || state == DrawBridgeState.Closing)
        {
            SetStateOwned(DrawBridgeState.Opening);
            CreateEffects(m_openStartEffects);
            Log("Opening");
        }
        else if (state == DrawBridgeState.Open || state == DrawBridgeState.Opening)
        {
            SetStateOwned(DrawBridgeState.Closing);
            CreateEffects(m_closeStartEffects);
            Log("Closing");
        }
    }

    // ---------------
    // Animation updates
    // ---------------
    private void UpdateAnimationAndState()
    {
        if (!IsValid())
        {
            UpdateAnimationActiveObject(false);
            return;
        }

        DrawBridgeState state = GetState();
        // Duration is at least 0.01 s; NaN or infinity fall back to 3 s, and negative values
        // become 0.01 s.
        float duration = Mathf.Max(0.01f, SanitizeFloat(m_animationSeconds, 3.0f));
        float startTime = GetAnimStartTime();
        float now = GetNetworkTimeSecondsFloat();
        // E.g. start 100, now 101.5, duration 3 gives t = 0.5; a start time in the future clamps
        // to 0.
        float t = Mathf.Clamp01((now - startTime) / duration);

        float visualProgress = 0f;

        // All clients derive the same visual from synced ZDO state + start time.
        if (state == DrawBridgeState.Closed)
        {
            visualProgress = 0f;
        }
        else if (state == DrawBridgeState.Open)
        {
            visualProgress = 1f;
        }
        else if (state == DrawBridgeState.Opening)
        {
            // Non-owners hold the visual at t = 1 until the owner's state change reaches them.
            visualProgress = t;

            // Only the owner mutates state.
            if (t >= 1f && IsOwner())
                SetStateNoRestartOwned(DrawBridgeState.Open);
        }
        else if (state == DrawBridgeState.Closing)
        {
            visualProgress = 1f - t;

            if (t >= 1f && IsOwner())
                SetStateNoRestartOwned(DrawBridgeState.Closed);
        }

        // The audio object stays active only while the state is Opening or Closing.
        UpdateAnimationActiveObject(IsAnimating(state));
        ApplyVisual(visualProgress);
    }

    private void ApplyVisual(float progress)
    {
        float p = Mathf.Clamp01(progress);

        // Skip redundant local transform writes.
        if (_lastVisualProgress == p && _lastOpenAngle == m_openAngle && _lastGearRatio == m_gearDegreesPerBridgeDegree && _lastVisualMode == m_mode && _lastLeftAxis == m_leftLeafAxis && _lastRightAxis == m_rightLeafAxis && _lastGearAxis == m_gearAxis)
            return;

        _lastVisualProgress = p;
        _lastOpenAngle = m_openAngle;
        _lastGearRatio = m_gearDegreesPerBridgeDegree;
        _lastVisualMode = m_mode;
        _lastLeftAxis = m_leftLeafAxis;
        _lastRightAxis = m_rightLeafAxis;
        _lastGearAxis = m_gearAxis;

        // The left leaf turns by the negative angle and the right by the positive, e.g. p = 0.5
        // with 70 degrees gives -35 and +35.
        float leafAngle = p * SanitizeFloat(m_openAngle, 70f);

        if (m_leftPivot != null)
        {
            Vector3 axis = GetSafeAxis(m_leftLeafAxis, Vector3.right);
            m_leftPivot.localRotation = Quaternion.AngleAxis(-leafAngle, axis);
        }

        if (m_mode == DrawBridgeMode.Double &&
            m_rightPivot != null)
        {
            Vector3 axis = GetSafeAxis(m_rightLeafAxis, Vector3.right);
            m_rightPivot.localRotation = Quaternion.AngleAxis(leafAngle, axis);
        }

        // Left static and right bridge gears turn by +gearAngle, left bridge and right static by
        // -gearAngle, so each pair counter-rotates.
        float gearAngle = leafAngle * SanitizeFloat(m_gearDegreesPerBridgeDegree, 4f);
        ApplyGear(m_leftStaticGear, gearAngle);
        ApplyGear(m_leftBridgeGear, -gearAngle);

        if (m_mode == DrawBridgeMode.Double)
        {
            ApplyGear(m_rightStaticGear, -gearAngle);
            ApplyGear(m_rightBridgeGear, gearAngle);
        }
    }

    private void ApplyGear(Transform gear, float angle)
    {
        if (gear == null)
        {
            return;
        }

        Vector3 axis = GetSafeAxis(m_gearAxis, Vector3.forward);
        gear.localRotation = Quaternion.AngleAxis(angle, axis);
    }

    private void UpdateAnimationActiveObject(bool active)
    {
        if (m_animationActiveObject == null)
            return;

        if (m_animationActiveObject.activeSelf != active)
            m_animationActiveObject.SetActive(active);
    }

    private void CreateEffects(EffectList effects)
    {
        // An empty effect list creates nothing.
        if (effects == null || effects.m_effectPrefabs == null || effects.m_effectPrefabs.Length == 0)
            return;

        effects.Create(transform.position, transform.rotation);
    }

    // ---------------
    // ZDO state helpers
    // ---------------
    private void SetStateOwned(DrawBridgeState state)
    {
        ZDO zdo = GetZdo();
        if (zdo == null)
            return;

        ClaimOwnershipIfNeeded();
        zdo.Set(ZdoState, (int)state);
        zdo.Set(ZdoAnimStartTime, GetNetworkTimeSecondsFloat());
    }

    /// <summary>
    /// Keeps the old start time so elapsed time stays at or above the duration and the final pose
    /// does not move.
    /// </summary>
    private void SetStateNoRestartOwned(DrawBridgeState state)
    {
        ZDO zdo = GetZdo();
        if (zdo == null)
            return;

        ClaimOwnershipIfNeeded();
        zdo.Set(ZdoState, (int)state);
    }

    public DrawBridgeState GetState()
    {
        ZDO zdo = GetZdo();
        if (zdo == null)
            return DrawBridgeState.Closed;

        // A missing key reads as Closed, so a newly placed bridge starts closed.
        int raw = zdo.GetInt(ZdoState, (int)DrawBridgeState.Closed);

        if (raw == (int)DrawBridgeState.Opening) return DrawBridgeState.Opening;
        if (raw == (int)DrawBridgeState.Open)    return DrawBridgeState.Open;
        if (raw == (int)DrawBridgeState.Closing) return DrawBridgeState.Closing;

        return DrawBridgeState.Closed;
    }

    private float GetAnimStartTime()
    {
        ZDO zdo = GetZdo();
        if (zdo == null)
            return GetNetworkTimeSecondsFloat();

        // A missing start time defaults to now, which gives t = 0.
        return zdo.GetFloat(ZdoAnimStartTime, GetNetworkTimeSecondsFloat());
    }

    private bool IsOpenOrOpening(DrawBridgeState state)
    {
        return state == DrawBridgeState.Open || state == DrawBridgeState.Opening;
    }

    private bool IsAnimating(DrawBridgeState state)
    {
        return state == DrawBridgeState.Opening || state == DrawBridgeState.Closing;
    }

    private bool IsValid()
    {
        // Unlike GetZdo, this also requires the ZDO itself to be non-null.
        return _nview != null &&
               _nview.IsValid() &&
               _nview.GetZDO() != null;
    }

    private ZDO GetZdo()
    {
        if (_nview == null || !_nview.IsValid())
            return null;

        return _nview.GetZDO();
    }

    private bool IsOwner()
    {
        return _nview != null &&
               _nview.IsValid() &&
               _nview.IsOwner();
    }

    private void ClaimOwnershipIfNeeded()
    {
        if (_nview != null && _nview.IsValid() && !_nview.IsOwner())
            _nview.ClaimOwnership();
    }

    private static Vector3 GetSafeAxis(Vector3 axis, Vector3 fallback)
    {
        // The squared threshold 0.0001 means axes shorter than 0.01 fall back to the default
        // direction.
        if (axis.sqrMagnitude <= 0.0001f)
            return fallback.normalized;

        return axis.normalized;
    }

    private static float SanitizeFloat(float value, float fallback)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
            return fallback;

        return value;
    }

    private static float GetNetworkTimeSecondsFloat()
    {
        if (ZNet.instance != null)
            return (float)ZNet.instance.GetTimeSeconds();

        // Without ZNet, start times and the current time both use local Time.time, so progress
        // stays consistent on that machine.
        return Time.time;
    }

    private void Log(string msg)
    {
        // Log writes nothing unless m_debugLogs is set on the component.
        if (!m_debugLogs)
            return;

        Debug.Log("[BrivovelDrawBridge][" + gameObject.name + "] " + msg);
    }
}
