/*
 * Sets up the keys on a key ring attached to a firearm, and freezes them into a fixed pose while
 * the firearm sits in a quickbelt slot. Key colliders are told to ignore ring colliders and to
 * collide with solid colliders, both in Awake and again one frame after Start. FixedUpdate checks
 * the slot state through reflection. On a change it calls SetFrozen, which switches the
 * rigidbodies between kinematic and simulated. While frozen, Pose rotates each slide toward world
 * down. A second component calls SWAS_KeyCollisionFilter.ShieldGunsNear once and spawns an
 * optional flash prefab.
 */
using System.Collections;
using System.Reflection;
using UnityEngine;

public class KeyRingController : MonoBehaviour
{
    // Reference to the MonoBehaviour on the actual FVR Firearm
    public MonoBehaviour Firearm;

    /// <summary>
    /// Slides and Swings are paired by index, and Slides.Length sets the count, so Swings needs at
    /// least as many entries.
    /// </summary>
    public Rigidbody[] Slides;
    public Rigidbody[] Swings;
    public Collider[] KeyColliders;
    public Collider[] RingColliders;
    public Collider[] SolidColliders;

    // --- Quickbelt hang-straight-down ----------------------------------
    public bool HangStraightDownInQuickbelt = true;

    Quaternion[] _slideRest, _swingRest;
    Vector3[] _swingRestPos;
    HingeJoint[] _hinges;
    bool _frozen;
    private FieldInfo _slotField;
    private PropertyInfo _slotProp;
    private bool _slotLookedUp;

    // Only stores the angle currently posed, used to skip setting the
    // transform when the pose hasn't changed by more than the threshold.
    float[] _poseAngle;
    const float RePoseThreshold = 3f;
    // -------------------------------------------------------------------

    public float MaxAngularVelocity = 12f;

    /// <summary>
    /// Every non-null key ignores every ring collider, and its collision with each solid collider
    /// is explicitly turned back on. Null entries are skipped, but none of the arrays may be null.
    /// </summary>
    void ApplyCollisionFilter()
    {
        foreach (var k in KeyColliders)
        {
            if (k == null) continue;
            foreach (var r in RingColliders) if (r != null) Physics.IgnoreCollision(k, r, true);
            foreach (var s in SolidColliders) if (s != null) Physics.IgnoreCollision(k, s, false);
        }
    }

    /// <summary>
    /// Looks up the public property by name at runtime, so a missing or read-only property is
    /// skipped silently.
    /// </summary>
    static void TrySet(object target, string member, object value)
    {
        var pi = target.GetType().GetProperty(member);
        if (pi != null && pi.CanWrite) pi.SetValue(target, value, null);
    }

    void Awake()
    {
        ApplyCollisionFilter();
        int n = Slides.Length;
        _slideRest = new Quaternion[n];
        _swingRest = new Quaternion[n];
        _swingRestPos = new Vector3[n];
        _hinges    = new HingeJoint[n];
        for (int i = 0; i < n; i++)
        {
            _slideRest[i]   = Slides[i].transform.localRotation;
            _swingRest[i]   = Swings[i].transform.localRotation;
            _swingRestPos[i]= Swings[i].transform.localPosition;
            _hinges[i]      = Slides[i].GetComponent<HingeJoint>();
            Slides[i].maxAngularVelocity = MaxAngularVelocity;
            Swings[i].maxAngularVelocity = MaxAngularVelocity;
            TrySet(Slides[i], "maxDepenetrationVelocity", 1.0f);
            TrySet(Swings[i], "maxDepenetrationVelocity", 1.0f);
            TrySet(Slides[i], "solverIterations", 20);
            TrySet(Swings[i], "solverIterations", 20);
        }
    }

    /// <summary>
    /// The field or property is searched for only once, and the result is cached. Each level of the
    /// type hierarchy is checked with DeclaredOnly, and the search stops at the first match. At the
    /// same level, the field wins over the property. If nothing is found, this always returns
    /// false.
    /// </summary>
    private bool InQuickbelt()
    {
        if (Firearm == null) return false;

        if (!_slotLookedUp)
        {
            _slotLookedUp = true;
            for (var t = Firearm.GetType(); t != null && _slotField == null && _slotProp == null; t = t.BaseType)
            {
                _slotField = t.GetField("m_quickbeltSlot",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (_slotField == null)
                    _slotProp = t.GetProperty("QuickbeltSlot",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            }
        }

        object val = null;
        if (_slotField != null) val = _slotField.GetValue(Firearm);
        else if (_slotProp != null) val = _slotProp.GetValue(Firearm, null);
        // The cast plus Unity's overloaded null check means a destroyed slot object, or a value
        // that is not a UnityEngine.Object, counts as not in a quickbelt.
        var u = val as UnityEngine.Object;
        return u != null;
    }

    void FixedUpdate()
    {
        // While not frozen, check quickbelt slot state only every fifth frame.
        if (Time.frameCount % 5 != 0 && !_frozen) return;

        bool inQb  = InQuickbelt();

        // SetFrozen runs only on a transition, so the kinematic switch and the velocity reset
        // happen once per change.
        if (inQb && !_frozen) SetFrozen(true);
        else if (!inQb && _frozen) SetFrozen(false);

        if (_frozen) Pose(false);
    }

    /// <summary>
    /// Unfreezing zeroes the linear and angular velocity, so the bodies start simulating from rest.
    /// Freezing ends with a forced Pose, so the keys snap to the pose at once, whatever the
    /// threshold.
    /// </summary>
    void SetFrozen(bool freeze)
    {
        _frozen = freeze;
        for (int i = 0; i < Slides.Length; i++)
        {
            if (!freeze)
            {
                Slides[i].isKinematic = false;
                Swings[i].isKinematic = false;
                Slides[i].velocity        = Vector3.zero;
                Slides[i].angularVelocity = Vector3.zero;
                Swings[i].velocity        = Vector3.zero;
                Swings[i].angularVelocity = Vector3.zero;
            }
            else
            {
                Slides[i].isKinematic = true;
                Swings[i].isKinematic = true;
            }
        }
        if (freeze) Pose(true);
    }

    void Pose(bool force)
    {
        // straight-down direction in slide-parent (parent-of-all-key-Rigidbodies)
        // local space, turned into a single signed X angle.
        var parent = Slides[0].transform.parent;
        // Pose reads Slides[0], so it needs at least one slide.
        Vector3 downLocal = parent.InverseTransformDirection(Vector3.down);
        // Example: if the parent is aligned with the world, downLocal is (0,-1,0) and the angle is
        // 0. If local -z points down, downLocal is (0,0,-1) and the angle is 90.
        float downAngle = Mathf.Atan2(-downLocal.z, -downLocal.y) * Mathf.Rad2Deg;

        // On the first call there are no stored angles to compare with, so every key is written.
        if (_poseAngle == null) { _poseAngle = new float[Slides.Length]; force = true; }

        for (int i = 0; i < Slides.Length; i++)
            {
                float a = 0f;
                if (HangStraightDownInQuickbelt)
                {
                    a = downAngle;
                    if (_hinges[i] != null && _hinges[i].useLimits)
                        a = Mathf.Clamp(a, _hinges[i].limits.min, _hinges[i].limits.max);
                }
                // Skip pose writes when the angle has moved less than the threshold.
                if (!force && Mathf.Abs(Mathf.DeltaAngle(a, _poseAngle[i])) < RePoseThreshold) continue;
                // DeltaAngle wraps around, so stored 359 and new 1 differ by 2 and the write is
                // skipped. The stored angle moves only when a write happens.
                _poseAngle[i] = a;
                Slides[i].transform.localRotation = _slideRest[i] * Quaternion.Euler(a, 0, 0);
                // Swings are reset to their rest rotation and position captured in Awake, so they
                // hang straight along the slide.
                Swings[i].transform.localRotation = _swingRest[i];
                Swings[i].transform.localPosition = _swingRestPos[i];
            }
    }

    /// <summary>
    /// Repeats the filter one frame after Start, once the Awake and Start calls of other objects in
    /// the scene have run.
    /// </summary>
    IEnumerator Start()
    {
        yield return null;
        ApplyCollisionFilter();
    }
}

public class SWAS_FlashOnFire : MonoBehaviour
{
    public GameObject FlashPrefab;
    bool _done;
    void Awake()
    {
        if (_done) return;
        _done = true;
        // This is called before the prefab check, so it runs even when FlashPrefab is null.
        SWAS_KeyCollisionFilter.ShieldGunsNear(transform.position);
        if (FlashPrefab == null) return;
        Instantiate(FlashPrefab, transform.position, transform.rotation);
    }
}
