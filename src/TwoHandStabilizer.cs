using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Steadies the firearm when held two-handed by damping its recoil displacement.
///
/// After the game has applied this frame's recoil, the holder is pulled part of the way back
/// towards its resting pose. Before the game's own scripts run again, the raw recoil pose is
/// restored, so the game's recoil logic never sees the damped pose.
/// </summary>
[DefaultExecutionOrder(1000)]
public class TwoHandStabilizer : MonoBehaviour
{
    public MonoBehaviour Firearm;
    public Transform RecoilHolder;
    public Transform GripPose;

    public float HandsTogetherDistance = 0.16f;
    /// <summary>
    /// Hysteresis: once together, the hands may drift to 0.16 × 1.4 = 0.224 m before the state
    /// drops.
    /// </summary>
    public float ReleaseDistanceMultiplier = 1.4f;
    /// <summary>
    /// At full stabilisation, 40% of the recoil displacement remains.
    /// </summary>
    public float RecoilMultiplier = 0.4f;
    /// <summary>
    /// _stab moves at this rate per second; 6 takes it from 0 to 1 in about 0.17 s.
    /// </summary>
    public float BlendSpeed = 6f;

    public bool Debug = false;

    private float _stab;
    private bool _together;
    private bool _warned;

    // The pose the recoil holder rests at, captured in Awake.
    private Vector3 _restPos;
    private Quaternion _restRot;

    // The recoil offset the game applied this frame (what its own write left the holder at).
    private Vector3 _rawPos;
    private Quaternion _rawRot;
    private bool _modified;

    /// <summary>True once the off-hand is genuinely holding the gun.</summary>
    public bool IsTwoHanded
    {
        get { return _stab > 0.5f; }
    }

    private RestoreHook _hook;

    private void Awake()
    {
        if (RecoilHolder != null)
        {
            _restPos = RecoilHolder.localPosition;
            _restRot = RecoilHolder.localRotation;

            // Puts the raw recoil pose back before other scripts run.
            _hook = gameObject.AddComponent<RestoreHook>();
            _hook.Owner = this;
            // Kept off until stabilisation is active, so it never restores while nothing is
            // modified.
            _hook.enabled = false;
        }
    }

    private void OnDisable()
    {
        // Puts the raw pose back so the holder is not left damped while this component is off.
        RestoreRaw();
    }

    internal void RestoreRaw()
    {
        // Only a pose this script damped is restored. Otherwise the game's latest write would be
        // overwritten with a stale one.
        if (!_modified || RecoilHolder == null) return;

        RecoilHolder.localPosition = _rawPos;
        RecoilHolder.localRotation = _rawRot;
        _modified = false;
    }

    // ------------------------------------------------------------------
    // Reflection
    // ------------------------------------------------------------------
    // Field lookup is slow, so each (type, name) is resolved once and cached.

    private struct Accessor
    {
        public FieldInfo Field;
        public PropertyInfo Prop;
    }

    /// <summary>
    /// Static and shared by all instances. Missing members are cached as an empty accessor, so the
    /// lookup is not retried.
    /// </summary>
    private static readonly Dictionary<Type, Dictionary<string, Accessor>> _accessors = new Dictionary<Type, Dictionary<string, Accessor>>();

    private static Accessor Resolve(Type type, string name)
    {
        Dictionary<string, Accessor> cache;
        if (!_accessors.TryGetValue(type, out cache))
        {
            cache = new Dictionary<string, Accessor>();
            _accessors[type] = cache;
        }

        Accessor accessor;
        if (cache.TryGetValue(name, out accessor)) return accessor;

        // Walks the base types because private members of base classes are not returned for a
        // derived type. A field is preferred over a property at the same level.
        for (Type t = type; t != null; t = t.BaseType)
        {
            FieldInfo field = t.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                accessor.Field = field;
                break;
            }
            PropertyInfo prop = t.GetProperty(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop != null && prop.CanRead && prop.GetIndexParameters().Length == 0)
            {
                accessor.Prop = prop;
                break;
            }
        }
        cache[name] = accessor;
        return accessor;
    }

    private static object Get(object o, string name)
    {
        if (o == null) return null;

        Accessor accessor = Resolve(o.GetType(), name);
        if (accessor.Field != null) return accessor.Field.GetValue(o);
        if (accessor.Prop != null) return accessor.Prop.GetValue(o, null);
        // An unresolved member and a null value both come back as null.
        return null;
    }

    // ------------------------------------------------------------------
    // Detection
    // ------------------------------------------------------------------

    /// <summary>
    /// Two hands on the gun: the firearm's alternate grip is in use, the off-hand holds something
    /// under this firearm's hierarchy, or, failing those, the hands are close together. Once
    /// together, the reach is widened so the state doesn't flicker.
    /// </summary>
    private bool TwoHandsTogether()
    {
        Component hand = Get(Firearm, "m_hand") as Component;
        if (hand == null) return false;

        Component other = Get(hand, "OtherHand") as Component;
        if (other == null)
        {
            if (Debug && !_warned)
            {
                _warned = true;
                UnityEngine.Debug.LogWarning("TwoHandStabilizer: couldn't read OtherHand from the hand component.");
            }
            return false;
        }

        if (Get(Firearm, "AltGrip") != null) return true;

        UnityEngine.Object heldObj = Get(other, "CurrentInteractable") as UnityEngine.Object;
        if (heldObj != null)
        {
            Component heldCom = heldObj as Component;
            // If the off-hand holds something outside this firearm, the distance test is not used.
            return heldCom != null && Firearm != null && heldCom.transform.IsChildOf(Firearm.transform);
        }

        // Fallback: distance between the hands, and to the grip pose if one is set.
        float reach = _together ? HandsTogetherDistance * ReleaseDistanceMultiplier : HandsTogetherDistance;
        float wristDist = Vector3.Distance(hand.transform.position, other.transform.position);
        if (wristDist > reach) return false;

        // Off-hand to grip pose: 0.30 m, widened to 0.42 m once together.
        float grip = _together ? 0.30f * ReleaseDistanceMultiplier : 0.30f;
        if (GripPose != null && Vector3.Distance(GripPose.position, other.transform.position) > grip) return false;

        return true;
    }

    private void LateUpdate()
    {
        if (Firearm == null || RecoilHolder == null) return;

        // Not held and not blending: nothing to do.
        if (_stab <= 0f && Get(Firearm, "m_hand") == null)
        {
            _together = false;
            return;
        }

        _together = TwoHandsTogether();

        float target = _together ? 1f : 0f;
        _stab = Mathf.MoveTowards(_stab, target, BlendSpeed * Time.deltaTime);

        if (_stab <= 0f)
        {
            // Nothing is written this frame, so there is nothing to restore.
            _modified = false;
            if (_hook != null) _hook.enabled = false;
            return;
        }

        if (_hook != null) _hook.enabled = true;

        // The exact recoil offset THIS frame's logic produced. Read it back now, before this
        // script writes anything, so the restore is exact.
        _rawPos = RecoilHolder.localPosition;
        _rawRot = RecoilHolder.localRotation;

        // Reduce the recoil DISPLACEMENT from the resting pose, not the holder's whole pose.
        float ease = Mathf.SmoothStep(0f, 1f, _stab);
        // m runs from 1 (no damping) to RecoilMultiplier. At _stab 0.5, ease is 0.5 and m is 0.7
        // with the default 0.4.
        float m = Mathf.Lerp(1f, RecoilMultiplier, ease);

        // Scales the offset from rest. With m at 0.4, a holder pushed 0.05 m back by recoil ends
        // up 0.02 m back.
        RecoilHolder.localPosition = Vector3.Lerp(_restPos, _rawPos, m);
        RecoilHolder.localRotation = Quaternion.Slerp(_restRot, _rawRot, m);
        _modified = true;
    }

    /// <summary>
    /// Runs early in Update and again in FixedUpdate to put the holder back to the raw recoil
    /// pose before the game reads or writes it.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    private class RestoreHook : MonoBehaviour
    {
        public TwoHandStabilizer Owner;

        /// <summary>
        /// FixedUpdate can run before Update in a frame. Repeated calls are harmless, because
        /// RestoreRaw clears _modified.
        /// </summary>
        private void FixedUpdate()
        {
            if (Owner != null) Owner.RestoreRaw();
        }

        private void Update()
        {
            if (Owner != null) Owner.RestoreRaw();
        }
    }

}
