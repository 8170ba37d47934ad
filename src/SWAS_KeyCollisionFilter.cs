/*
 * Sets up a multi-chamber gun that carries jointed key bodies, and keeps the gun working around
 * its own colliders. Awake splits the colliders into gun and key groups by a Key_ name prefix,
 * makes the two groups ignore each other and steadies the key rigidbodies. Start then loads the
 * chambers, following a static pattern that an item-locked instance rewrites every LateUpdate.
 * LateUpdate lifts a temporary raycast shield, watches the chambers to open a short window in
 * which stopped or never-launched bullets near the muzzle are sent off again, and counts down the
 * despawn of a dropped gun that is not fully loaded. Every enabled instance sits in a static list
 * so ShieldGunsNear can reach any of them.
 */
using System.Collections;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

/// <summary>
/// Keeps the gun's own colliders out of the way of the keys and of the bullets it fires,
/// preloads its chambers, remembers the loaded pattern of an item-locked gun for the next
/// copy, puts bullets stopped by the gun next to the muzzle back in flight, and removes the
/// gun when it has been dropped while not fully loaded.
/// </summary>
public class SWAS_KeyCollisionFilter : MonoBehaviour
{
    [Tooltip("Colliders that belong to the gun body / ring.")]
    public Collider[] GunColliders;

    [Tooltip("Colliders that belong to the keys.")]
    public Collider[] KeyColliders;

    [Tooltip("How many frames the gun stays invisible to bullet raycasts after a shot. The muzzle sits inside the barrel collider, so without this the bullet hits the gun on its first frame.")]
    public int BulletShieldFrames = 4;

    [Tooltip("Minimum real time (seconds) the shield lasts, in case the frame rate is very high.")]
    public float BulletShieldMinTime = 0.05f;

    [Tooltip("Optional. Only fill this in if the firing order is not just 'FirstChamber, then onwards in hierarchy order'. Hierarchy indices of the chambers in firing order, first shot first. Leave empty otherwise.")]
    public int[] FiringOrder;

    [Tooltip("Rotational inertia given to the collider-less Key_*_Slide bodies. Without this Unity gives them a huge default inertia, which makes the joint chain unstable.")]
    public float SlideInertia = 0.002f;

    [Tooltip("Cap on how fast the key bodies may spin (rad/s).")]
    public float MaxKeyAngularVelocity = 10f;

    [Tooltip("Turn gravity off on the gun's own rigidbody while it is held, so it feels weightless in the hand. The keys keep their gravity.")]
    public bool WeightlessWhenHeld = true;

    [Tooltip("Make sure every chamber is loaded when the gun spawns. Uses the chamber's own round type and tries its AutoChamberClass first, then any other class that exists for that round type.")]
    public bool PreloadChambers = true;

    [Header("Muzzle rescue (works for every bullet this gun fires, not just the key)")]
    [Tooltip("The shield above only runs when the custom key projectile spawns. Any other bullet (a hacked-in round, another prefab) gets stopped dead by the gun's own colliders. With this on, a bullet that was stopped by this gun right next to the muzzle is put back in flight.")]
    public bool RescueStoppedBullets = true;

    [Tooltip("Only bullets stopped within this distance (metres) of the muzzle are rescued.")]
    public float RescueRadius = 0.5f;

    [Tooltip("A bullet spawning this close (metres) to any of the gun's colliders counts as fired by this gun.")]
    public float BulletShieldRadius = 0.3f;

    [Tooltip("Seconds after a chamber changes state (a shot) during which bullets are looked for.")]
    public float RescueWindowTime = 0.3f;

    [Tooltip("A bullet is rescued at most this many times.")]
    public int MaxRescuesPerBullet = 8;

    [Tooltip("Log what stopped a bullet next to the muzzle (collider, layer, trigger or not) so the real blocker can be seen in the log.")]
    public bool DebugRescue;

    [Tooltip("A bullet that spawns at the muzzle and is never launched by the game (no speed after UnfiredGraceFrames frames) is launched by hand along the muzzle direction.")]
    public bool LaunchUnfiredBullets = true;

    /// <summary>
    /// Counts sightings made by RescueTick, which happen only while the rescue window is open and
    /// the bullet is near the muzzle. With 0, a bullet is launched on its first sighting.
    /// </summary>
    public int UnfiredGraceFrames;

    [Header("Clean-up")]
    [Tooltip("Delete the gun when any chamber is not holding an unspent round (so it is not fully loaded), while it is not held and not in a quickbelt slot.")]
    public bool DespawnWhenEmptyAndDropped = true;

    [Tooltip("Seconds the gun has to stay not fully loaded and dropped before it is deleted.")]
    public float DespawnDelay = 5f;

    [Tooltip("Hierarchy index of the chamber that fires first on a fresh gun. The chambers then fire in hierarchy order, wrapping round (with 8 chambers and 1 here: 1,2,3,4,5,6,7,0).")]
    public int FirstChamber = 1;

    /// <summary>
    /// Unity's built-in Ignore Raycast layer. Shielded colliders are moved here and later put back
    /// from _shielded.
    /// </summary>
    private const int IgnoreRaycastLayer = 2;

    /// <summary>
    /// Deadlines set by ShieldFromBullets. LateUpdate restores the layers only after both have
    /// passed.
    /// </summary>
    private int _shieldUntilFrame;
    private float _shieldUntilTime;
    private FVRPhysicalObject _phys;
    private Rigidbody _rb;
    private bool _gravityOff;
    private float _nextDespawnCheck;
    /// <summary>
    /// Shared by every instance and indexed by firing rank. Whichever item-locked gun last ran
    /// RememberTick writes it (recorded in _lockedOwner), and Start reads it on new copies.
    /// </summary>
    private static bool[] _lockedPattern;
    private string _lastLockLog;
    private static int _lockedOwner;
    /// <summary>
    /// Seconds, added in 0.25 s steps, during which the gun has been both dropped and not fully
    /// loaded. Any other state resets it to zero.
    /// </summary>
    private float _emptyDroppedTime;
    /// <summary>
    /// Reflection lookup for the quickbelt slot field, done at most once. _slotLooked stays true
    /// even when no field was found.
    /// </summary>
    private System.Reflection.FieldInfo _slotField;
    private bool _slotLooked;
    private FVRFireArm _fa;
    private FVRFireArmChamber[] _chambers;
    /// <summary>
    /// Per-chamber signature from ChamberSig. RescueTick compares it every frame to spot shots and
    /// loads.
    /// </summary>
    private int[] _chamberState;
    /// <summary>
    /// Time after which RescueTick stops scanning for bullets. Every chamber change pushes it
    /// forward.
    /// </summary>
    private float _rescueUntil;
    /// <summary>
    /// Maps each shielded collider's GameObject to the layer it had before shielding. This way an
    /// overlapping shield never records layer 2 as the original.
    /// </summary>
    private readonly Dictionary<GameObject, int> _shielded = new Dictionary<GameObject, int>();
    /// <summary>
    /// Stays -1 until the first DespawnTick call, which starts the spawn grace period.
    /// </summary>
    private float _spawnTime = -1f;
    /// <summary>
    /// _seen counts the frames each bullet was found near the muzzle. _rescued counts relaunches
    /// per bullet, capped by MaxRescuesPerBullet. It is also set to 1 for hand-launched bullets, so
    /// each of those is launched only once.
    /// </summary>
    private readonly Dictionary<BallisticProjectile, int> _seen = new Dictionary<BallisticProjectile, int>();
    private readonly Dictionary<BallisticProjectile, int> _rescued = new Dictionary<BallisticProjectile, int>();

    /// <summary>
    /// Holds every enabled instance, kept up to date by OnEnable and OnDisable, so the static
    /// ShieldGunsNear can search them.
    /// </summary>
    private static readonly List<SWAS_KeyCollisionFilter> _all = new List<SWAS_KeyCollisionFilter>();

    private void OnEnable()
    {
        // The Contains check stops a repeated enable from adding the same gun twice.
        if (!_all.Contains(this)) _all.Add(this);
        if (RescueStoppedBullets && DebugRescue) Debug.Log("[SWAS] KeyCollisionFilter v3 (firing-order quickbelt) active on " + name);
    }

    private void OnDisable()
    {
        // Only the instance that wrote the shared pattern clears it, so disabling some other copy
        // leaves the remembered pattern in place.
        if (_lockedOwner == GetInstanceID()) { _lockedPattern = null; _lockedOwner = 0; }
        _all.Remove(this);
        // Restoring here keeps a gun that is disabled mid-shield from staying on the Ignore
        // Raycast layer.
        RestoreShield();
    }

    /// <summary>
    /// Shield every gun that has a collider close to the given point.
    /// </summary>
    public static void ShieldGunsNear(Vector3 point)
    {
        // Null entries are skipped, and one point can shield several guns if it lies near each of
        // them.
        for (int i = 0; i < _all.Count; i++)
        {
            SWAS_KeyCollisionFilter f = _all[i];
            if (f != null && f.IsNear(point)) f.ShieldFromBullets();
        }
    }

    private bool IsNear(Vector3 point)
    {
        // Squared radius, so the test needs no square roots; the default 0.3 m gives 0.09.
        // Bounds.SqrDistance uses axis-aligned bounds and is zero for a point inside them, so a
        // spawn inside the barrel always counts as near.
        float r = BulletShieldRadius * BulletShieldRadius;
        if (GunColliders != null)
        {
            for (int i = 0; i < GunColliders.Length; i++)
            {
                if (GunColliders[i] != null && GunColliders[i].bounds.SqrDistance(point) <= r) return true;
            }
        }
        if (KeyColliders != null)
        {
            for (int i = 0; i < KeyColliders.Length; i++)
            {
                if (KeyColliders[i] != null && KeyColliders[i].bounds.SqrDistance(point) <= r) return true;
            }
        }
        return false;
    }

    /// <summary>Hide every collider from bullet raycasts for a short while.</summary>
    public void ShieldFromBullets()
    {
        // Example: at frame 100 with BulletShieldFrames 4, the shield holds until frame 104 and
        // also for at least 0.05 s. Calling again while shielded pushes both deadlines forward.
        _shieldUntilFrame = Time.frameCount + Mathf.Max(1, BulletShieldFrames);
        _shieldUntilTime = Time.time + BulletShieldMinTime;
        ShieldList(GunColliders);
        ShieldList(KeyColliders);
    }

    private void ShieldList(Collider[] list)
    {
        if (list == null) return;
        for (int i = 0; i < list.Length; i++)
        {
            if (list[i] == null) continue;
            GameObject go = list[i].gameObject;
            // Colliders that are already shielded are skipped, so their saved layer stays the one
            // from before the first shield.
            if (_shielded.ContainsKey(go)) continue;
            _shielded[go] = go.layer;
            go.layer = IgnoreRaycastLayer;
        }
    }

    private void RestoreShield()
    {
        // Colliders destroyed in the meantime are skipped.
        foreach (KeyValuePair<GameObject, int> kv in _shielded)
        {
            // A collider whose layer was changed to something else in the meantime keeps that new
            // layer and is not overwritten.
            if (kv.Key != null && kv.Key.layer == IgnoreRaycastLayer)
                kv.Key.layer = kv.Value;
        }
        _shielded.Clear();
    }

    private void LateUpdate()
    {
        // The shield ends only when both the frame deadline and the time deadline have passed.
        if (_shielded.Count > 0 && Time.frameCount >= _shieldUntilFrame && Time.time >= _shieldUntilTime)
            RestoreShield();

        if (RescueStoppedBullets)
            RescueTick();

        if (DespawnWhenEmptyAndDropped && Time.time >= _nextDespawnCheck)
        {
            // The check runs every 0.25 s, and DespawnTick adds exactly that step, so its counter
            // roughly tracks seconds. With DespawnDelay 5 it takes 20 checks.
            _nextDespawnCheck = Time.time + 0.25f;
            DespawnTick(0.25f);
        }

        // Runs every frame whatever the options are, so an item-locked gun keeps the shared
        // pattern current.
        RememberTick();
    }

    /// <summary>
    /// Gets the chambers in hierarchy order the first time they are needed.
    /// </summary>
    private FVRFireArmChamber[] EnsureChambers()
    {
        // Filled lazily, so it works no matter which tick runs first. Recording the initial
        // signatures stops the first RescueTick from seeing every chamber as just changed.
        if (_chambers == null)
        {
            _fa = GetComponent<FVRFireArm>();
            _chambers = GetComponentsInChildren<FVRFireArmChamber>(true);
            _chamberState = new int[_chambers.Length];
            for (int i = 0; i < _chambers.Length; i++) _chamberState[i] = ChamberSig(_chambers[i]);
        }
        return _chambers;
    }

    private static BallisticProjectile[] _bulletCache;
    private static int _bulletCacheFrame = -1;

    /// <summary>FindObjectsOfType once per frame, shared by every gun.</summary>
    private static BallisticProjectile[] GetBullets()
    {
        // Only the first caller in a frame runs the scene-wide search. Every other gun in that
        // frame reuses the same array, which may hold bullets destroyed since.
        if (_bulletCacheFrame != Time.frameCount)
        {
            _bulletCacheFrame = Time.frameCount;
            _bulletCache = FindObjectsOfType<BallisticProjectile>();
        }
        return _bulletCache;
    }

    private IEnumerator Start()
    {
        if (PreloadChambers)
        {
            // Wait two frames before loading the chambers.
            yield return null;
            yield return null;

            FVRFireArmChamber[] chambers = GetComponentsInChildren<FVRFireArmChamber>(true);
            // The pattern is followed only if one is stored, it matches this gun's chamber count,
            // and this gun is not item-locked itself. An item-locked gun gets every empty chamber
            // filled.
            bool followPattern = _lockedPattern != null &&
                                 _lockedPattern.Length == chambers.Length &&
                                 !(_phys != null && _phys.m_isSpawnLock);
            if (DebugRescue && followPattern)
            {
                int n = 0;
                for (int i = 0; i < _lockedPattern.Length; i++) if (_lockedPattern[i]) n++;
                Debug.Log("[SWAS] copy from quickbelt: remembered " + n + " of " + _lockedPattern.Length + " chambers loaded");
            }
            if (DebugRescue && !followPattern) Debug.Log("[SWAS] no quickbelt pattern used (pattern stored=" + (_lockedPattern != null) + ", this gun is item-locked=" + (_phys != null && _phys.m_isSpawnLock) + ") -> every empty chamber is loaded");
            // rank[i] is chamber i's place in the firing order, which is how the pattern is
            // indexed.
            int[] rank = FiringRanks(chambers);
            for (int i = 0; i < chambers.Length; i++)
            {
                FVRFireArmChamber c = chambers[i];
                if (c == null) continue;
                // Example: a pattern with 5 of 8 ranks set and FirstChamber 1 keeps ranks 0 to 4.
                // Chambers 1 to 5 stay loaded, and chambers 6, 7 and 0 are emptied.
                if (followPattern && !_lockedPattern[rank[i]])
                {
                    // Copied gun that the game already handed a round: empty it to match the
                    // quickbelt pattern.
                    if (c.IsFull)
                    {
                        FVRFireArmRound r = c.GetRound();
                        c.SetRound(null, false);
                        if (r != null) Destroy(r.gameObject);
                        if (DebugRescue) Debug.Log("[SWAS] chamber " + i + " was already loaded by the game, emptied to match the quickbelt pattern");
                    }
                    continue;
                }
                // A chamber already holding a round, spent or not, is left as it is.
                if (c.IsFull) continue;
                // Try the chamber's own round type, using its AutoChamberClass first.
                if (TryLoad(c, c.AutoChamberClass)) continue;
                // Otherwise pick any class the game knows for that round type.
                foreach (FireArmRoundClass rc in System.Enum.GetValues(typeof(FireArmRoundClass)))
                {
                    if (TryLoad(c, rc)) break;
                }
            }
            // Logged two frames later so the chambering done above has settled.
            if (DebugRescue) StartCoroutine(LogFinalState(chambers, rank));
        }
    }

    private IEnumerator LogFinalState(FVRFireArmChamber[] chambers, int[] rank)
    {
        yield return null;
        yield return null;
        string s = "[SWAS] copy chambers after load (hierarchy idx:name=state@rank, local pos): ";
        for (int i = 0; i < chambers.Length; i++)
        {
            FVRFireArmChamber c = chambers[i];
            if (c == null) { s += i + ":null "; continue; }
            // '.' means empty, 'S' spent and 'L' loaded. The position is local to the gun, so the
            // chamber layout can be matched against the firing ranks.
            s += i + ":" + c.name + "=" + (!c.IsFull ? "." : (c.IsSpent ? "S" : "L")) + "@" + rank[i] + transform.InverseTransformPoint(c.transform.position).ToString("F2") + " ";
        }
        Debug.Log(s);
    }

    private static string ChamberStates(FVRFireArmChamber[] ch)
    {
        // Uses the same codes as LogFinalState. RememberTick compares this string with the last
        // one so it logs only when the state changes.
        string s = "";
        for (int i = 0; i < ch.Length; i++)
        {
            s += i + ":" + (ch[i] == null ? "null" : ch[i].name + "=" + (!ch[i].IsFull ? "." : (ch[i].IsSpent ? "S" : "L"))) + " ";
        }
        return s;
    }

    private void RememberTick()
    {
        if (_phys == null) return;
        int me = GetInstanceID();
        // While item-locked, this gun rewrites the shared pattern every frame.
        if (_phys.m_isSpawnLock)
        {
            FVRFireArmChamber[] ch = EnsureChambers();
            // Reallocated when it is missing or sized for a gun with a different chamber count.
            if (_lockedPattern == null || _lockedPattern.Length != ch.Length) _lockedPattern = new bool[ch.Length];
            int n = 0;
            for (int i = 0; i < ch.Length; i++) if (ch[i] != null && ch[i].IsFull && !ch[i].IsSpent) n++;
            if (DebugRescue)
            {
                string st = ChamberStates(ch);
                if (st != _lastLockLog) { _lastLockLog = st; Debug.Log("[SWAS] item-locked gun now holds " + n + " loaded: " + st); }
            }
            // Only the number of live rounds is kept, not which chambers hold them: the first n
            // firing ranks are marked loaded. Example: 3 live rounds in 8 chambers sets ranks 0 to
            // 2.
            for (int i = 0; i < ch.Length; i++) _lockedPattern[i] = i < n;
            _lockedOwner = me;
        }
        else if (_lockedOwner == me)
        {
            // A gun that stops being item-locked drops the pattern it wrote, so later copies load
            // fully.
            _lockedPattern = null;
            _lockedOwner = 0;
        }
    }

    private bool InQuickbeltSlot()
    {
        if (_phys == null) return false;
        if (!_slotLooked)
        {
            _slotLooked = true;
            // DeclaredOnly finds the field only on the type that declares it, so the loop walks up
            // through the base types until it finds it or runs out.
            for (System.Type t = _phys.GetType(); t != null && _slotField == null; t = t.BaseType)
                _slotField = t.GetField("m_quickbeltSlot", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        }
        if (_slotField == null) return false;
        // A value that is not a UnityEngine.Object, or an unset slot, gives null, so the gun
        // counts as not in a slot.
        UnityEngine.Object s = _slotField.GetValue(_phys) as UnityEngine.Object;
        return s != null;
    }

    private void DespawnTick(float step)
    {
        if (_phys == null) return;
        // The 3 s grace is counted from the first despawn check, not from Awake.
        if (_spawnTime < 0f) _spawnTime = Time.time;
        // just spawned, give the game time to fill the chambers
        if (Time.time - _spawnTime < 3f) { _emptyDroppedTime = 0f; return; }
        FVRFireArmChamber[] ch = EnsureChambers();
        // A gun with no chambers never counts as full. Any missing, empty or spent chamber also
        // makes it not full.
        bool full = ch.Length > 0;
        for (int i = 0; i < ch.Length && full; i++)
            if (ch[i] == null || !ch[i].IsFull || ch[i].IsSpent) full = false;
        // Holding the gun or putting it in a quickbelt slot resets the countdown, so it must stay
        // dropped for the whole DespawnDelay in one stretch.
        if (full || _phys.IsHeld || InQuickbeltSlot()) { _emptyDroppedTime = 0f; return; }
        _emptyDroppedTime += step;
        if (_emptyDroppedTime >= DespawnDelay)
        {
            if (DebugRescue) Debug.Log("[SWAS] gun is not fully loaded and was dropped " + DespawnDelay.ToString("F0") + " s ago, despawning");
            Destroy(gameObject);
        }
    }

    private void RescueTick()
    {
        // Any change to a chamber's full or spent flags, loading included, keeps the window open
        // for RescueWindowTime seconds.
        EnsureChambers();
        // Note the time of any chamber state change (a shot).
        for (int i = 0; i < _chambers.Length; i++)
        {
            int s = ChamberSig(_chambers[i]);
            if (s != _chamberState[i])
            {
                _chamberState[i] = s;
                _rescueUntil = Time.time + RescueWindowTime;
                if (DebugRescue) Debug.Log("[SWAS] chamber " + i + " changed state (full=" + _chambers[i].IsFull + ", spent=" + _chambers[i].IsSpent + ") -> watching for bullets");
            }
        }
        if (Time.time > _rescueUntil) return;

        // Look for bullets sitting right next to the muzzle.
        Transform mz = (_fa != null && _fa.MuzzlePos != null) ? _fa.MuzzlePos : transform;
        float r2 = RescueRadius * RescueRadius;
        foreach (BallisticProjectile bp in GetBullets())
        {
            if (bp == null) continue;
            if ((bp.transform.position - mz.position).sqrMagnitude > r2) continue;
            int seen;
            // seen is the count before this frame, starting at 0 for a new bullet.
            _seen.TryGetValue(bp, out seen);
            _seen[bp] = seen + 1;
            if (DebugRescue && seen < 6) Debug.Log("[SWAS] bullet '" + bp.name + "' near muzzle: moving=" + bp.m_isMoving + ", initialVel=" + bp.m_initialMuzzleVelocity.ToString("F1") + ", vel=" + bp.m_velocity.magnitude.ToString("F1") + ", dist=" + Vector3.Distance(bp.transform.position, mz.position).ToString("F3") + ", lastHit=" + (bp.m_lastColliderHit != null ? bp.m_lastColliderHit.name : "none") + ", hasPierce=" + (bp.GetComponent<SWAS_Pierce>() != null) + ", frame=" + seen);

            // Bullets still in flight are only counted, never changed.
            if (bp.m_isMoving) continue;

            // Never launched by the game.
            if (bp.m_initialMuzzleVelocity <= 0f)
            {
                int r;
                _rescued.TryGetValue(bp, out r);
                // The bullet is launched once, after UnfiredGraceFrames sightings. The _rescued
                // mark keeps it from being launched again, even if it stalls later.
                if (LaunchUnfiredBullets && seen >= UnfiredGraceFrames && r == 0)
                {
                    _rescued[bp] = 1;
                    // Falls back to 200 m/s when the bullet's base velocity is not positive.
                    float sp = bp.MuzzleVelocityBase > 0f ? bp.MuzzleVelocityBase : 200f;
                    if (DebugRescue) Debug.Log("[SWAS] bullet '" + bp.name + "' was never launched by the game; launching it at " + sp.ToString("F0") + " m/s");
                    Vector3 start = bp.transform.position;
                    Vector3 dir = bp.transform.forward;
                    bp.m_startPoint = start;
                    Rearm(bp, start, dir, sp);
                }
                continue;
            }

            // Bullet stopped by a collider near the muzzle.
            // A bullet with an active SWAS_Pierce is left to it.
            SWAS_Pierce pierce = bp.GetComponent<SWAS_Pierce>();
            if (pierce != null && pierce.enabled) continue;
            Collider hit = bp.m_lastColliderHit;
            // Only a stop on a collider under this same gun counts. Bullets stopped by anything
            // else, including another gun with this component, are left alone.
            bool ours = hit != null && hit.GetComponentInParent<SWAS_KeyCollisionFilter>() == this;
            if (DebugRescue) Debug.Log("[SWAS] bullet '" + bp.name + "' stopped " + Vector3.Distance(bp.transform.position, mz.position).ToString("F3") + " m from the muzzle by " + (hit != null ? ("'" + hit.name + "' (layer " + hit.gameObject.layer + ", trigger=" + hit.isTrigger + ")") : "nothing") + (ours ? " -> own gun, rescuing" : " -> not this gun, left alone"));
            if (!ours) continue;
            int rescues;
            _rescued.TryGetValue(bp, out rescues);
            if (rescues >= MaxRescuesPerBullet) continue;
            _rescued[bp] = rescues + 1;
            Vector3 from = mz.position;
            // The stored forward is used only if its squared length is over 0.5, that is, roughly
            // unit length; otherwise the muzzle's forward is used. The restart point is 3 cm ahead
            // of the muzzle along that direction.
            Vector3 flightDir = (bp.m_forward.sqrMagnitude > 0.5f) ? bp.m_forward.normalized : mz.forward;
            // The bullet's original muzzle velocity is reused, so a rescued bullet keeps its
            // speed.
            Rearm(bp, from + flightDir * 0.03f, flightDir, bp.m_initialMuzzleVelocity);
        }
        // Above 64 entries _seen is simply cleared, which restarts the grace count for bullets
        // still near the muzzle. _rescued is trimmed only of destroyed bullets, so live ones keep
        // their caps.
        if (_seen.Count > 64) _seen.Clear();
        if (_rescued.Count > 32)
        {
            List<BallisticProjectile> dead = new List<BallisticProjectile>();
            foreach (KeyValuePair<BallisticProjectile, int> kv in _rescued) if (kv.Key == null) dead.Add(kv.Key);
            for (int i = 0; i < dead.Count; i++) _rescued.Remove(dead[i]);
        }
    }

    private static int ChamberSig(FVRFireArmChamber c)
    {
        if (c == null) return 0;
        // Bit 0 is full and bit 1 is spent. A null chamber reads 0, the same as an empty one.
        return (c.IsFull ? 1 : 0) | (c.IsSpent ? 2 : 0);
    }

    /// <summary>Puts a bullet back in flight from the given point.</summary>
    private static void Rearm(BallisticProjectile bp, Vector3 start, Vector3 dir, float speed)
    {
        // Resets the projectile's flight fields so it moves again from start along dir.
        // Reference-transform tracking, tumbling, the per-frame move counters and the last hit are
        // cleared, and the die timer is reset to its maximum.
        bp.transform.position = start;
        bp.transform.rotation = Quaternion.LookRotation(dir);
        bp.m_isInReferenceTransform = false;
        bp.m_transReference = null;
        bp.m_localReferencePoint = Vector3.zero;
        bp.m_isTumbling = false;
        bp.m_stallFrames = 0;
        bp.movesThisFrame = 0;
        bp.needsSecondCast = false;
        bp.distMoved = 0f;
        bp.m_lastColliderHit = null;
        bp.m_initialMuzzleVelocity = speed;
        bp.m_velocity = dir * speed;
        bp.m_forward = dir;
        bp.m_lastPoint = start;
        bp.m_isMoving = true;
        bp.m_dieTimerTick = bp.m_dieTimerMax;
        bp.waitOneFrame = false;
        bp.hasTurnedOffRends = false;
        if (bp.BulletRenderer != null) bp.BulletRenderer.enabled = true;
    }

    /// <summary>
    /// For each chamber (by hierarchy index), its place in the firing order.
    /// </summary>
    private int[] FiringRanks(FVRFireArmChamber[] ch)
    {
        int n = ch.Length;
        int[] ord = new int[n];
        bool listed = FiringOrder != null && FiringOrder.Length == n;
        if (listed)
        {
            bool[] used = new bool[n];
            for (int s = 0; s < n; s++)
            {
                int idx = FiringOrder[s];
                // The list must be a permutation of 0..n-1. Any out-of-range or repeated index
                // drops the whole list.
                if (idx < 0 || idx >= n || used[idx]) { listed = false; break; }
                used[idx] = true;
                ord[s] = idx;
            }
        }
        if (!listed)
        {
            // The double modulo keeps negatives in range: FirstChamber -1 with 8 chambers gives 7,
            // so the order is 7, 0, 1 and on to 6. Zero chambers give 0 and empty arrays.
            int first = n <= 0 ? 0 : ((FirstChamber % n) + n) % n;
            for (int s = 0; s < n; s++) ord[s] = (first + s) % n;
        }
        int[] rank = new int[n];
        // Inverts the order into ranks: with order 1, 2, …, 7, 0, chamber 1 gets rank 0 and
        // chamber 0 gets rank 7.
        for (int s = 0; s < n; s++) rank[ord[s]] = s;
        if (DebugRescue)
        {
            string o = "[SWAS] firing order (" + (listed ? "FiringOrder field" : "FirstChamber " + FirstChamber) + "):";
            for (int s = 0; s < n; s++) o += " " + ord[s] + "(" + (ch[ord[s]] != null ? ch[ord[s]].name : "null") + ")";
            Debug.Log(o);
        }
        return rank;
    }

    private static bool TryLoad(FVRFireArmChamber c, FireArmRoundClass rc)
    {
        // Leaves the chamber untouched and returns false when the game has no such class for its
        // round type.
        if (!AM.DoesClassExistForType(rc, c.RoundType)) return false;
        c.Autochamber(rc);
        return true;
    }

    private void FixedUpdate()
    {
        if (!WeightlessWhenHeld || _phys == null || _rb == null) return;
        // Gravity is turned off only if it was on, and _gravityOff records that this script did
        // it.
        if (_phys.IsHeld && _rb.useGravity) { _rb.useGravity = false; _gravityOff = true; }
        // Only the gravity this script turned off is turned back on when the gun is let go.
        else if (!_phys.IsHeld && _gravityOff) { _rb.useGravity = true; _gravityOff = false; }
    }

    private void Awake()
    {
        _phys = GetComponent<FVRPhysicalObject>();
        _rb = GetComponent<Rigidbody>();
        StabiliseKeyBodies();
        // If either list is empty, both are rebuilt from every child collider, inactive ones
        // included, and split by the Key_ name rule.
        if (GunColliders == null || GunColliders.Length == 0 || KeyColliders == null || KeyColliders.Length == 0)
        {
            List<Collider> gun = new List<Collider>();
            List<Collider> key = new List<Collider>();
            Collider[] all = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (IsKey(all[i].transform)) key.Add(all[i]);
                else gun.Add(all[i]);
            }
            GunColliders = gun.ToArray();
            KeyColliders = key.ToArray();
        }
        for (int i = 0; i < GunColliders.Length; i++)
        {
            if (GunColliders[i] == null) continue;
            for (int j = 0; j < KeyColliders.Length; j++)
            {
                if (KeyColliders[j] == null) continue;
                // Every gun/key pair is ignored, so n gun and m key colliders make n*m calls. Null
                // entries are skipped.
                Physics.IgnoreCollision(GunColliders[i], KeyColliders[j], true);
            }
        }
    }

    /// <summary>
    /// Caps the spin of the key bodies and gives the collider-less ones a small, even inertia.
    /// </summary>
    private void StabiliseKeyBodies()
    {
        Rigidbody[] bodies = GetComponentsInChildren<Rigidbody>(true);
        for (int i = 0; i < bodies.Length; i++)
        {
            // The gun's own root body is skipped, and only bodies under a Key_ object are changed.
            if (bodies[i].gameObject == gameObject) continue;
            if (!IsKey(bodies[i].transform)) continue;
            bodies[i].maxAngularVelocity = MaxKeyAngularVelocity;
            // Bodies with their own collider keep the inertia Unity computes from that collider.
            if (bodies[i].GetComponent<Collider>() == null)
            {
                bodies[i].inertiaTensor = new Vector3(SlideInertia, SlideInertia, SlideInertia);
                bodies[i].inertiaTensorRotation = Quaternion.identity;
            }
        }
    }

    private bool IsKey(Transform t)
    {
        // Walks from t up to, but not including, the gun root, so the root's own name never makes
        // anything a key.
        while (t != null && t != transform)
        {
            if (t.name.StartsWith("Key_")) return true;
            t = t.parent;
        }
        return false;
    }
}
