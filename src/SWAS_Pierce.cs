/*
 * Picks up after the game's BallisticProjectile has stopped a fired key and decides what happens
 * next. LateUpdate tracks the key's position, speed and distance while it flies; on the first
 * frame it is found stopped, OnStopped recovers the true hit point on the collider it hit. The
 * stop is then passed through if it was the key's own gun, phased through if it was a wall,
 * pierced if it was something else, or made final through Land. Resume rewrites the projectile's
 * internal state so the game flies it on from the far side. After any wall phase, CheckLeftMap
 * despawns a key with nothing left ahead of it.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// Lets a bullet that the game's BallisticProjectile has stopped carry on through what it hit, keeping a share of its
/// damage each time. By default it goes through walls too, coming out the far side, and is despawned once nothing is
/// left on its path.
/// </summary>
public class SWAS_Pierce : MonoBehaviour
{
    /// <summary>
    /// Applied in Resume only to counted pierces, by scaling Mass and AirDragMultiplier: at 0.5,
    /// two pierces leave a quarter of the original mass. Wall phases and self-hits are never
    /// scaled.
    /// </summary>
    [Tooltip("Fraction of the damage kept after each thing the key goes through (1 = keeps all of it, 0.5 = loses 50%).")]
    public float DamageRetained = 1f;
    /// <summary>
    /// Compared before a non-wall is pierced, so at 10 the tenth pierce still goes through and the
    /// next non-wall stop lands the key.
    /// </summary>
    [Tooltip("The key stops for good after going through this many things.")]
    public int MaxPierces = 10;
    [Header("Piercing")]
    [Tooltip("How far (metres) past the far side the key restarts, so it does not hit the same surface again.")]
    public float ExitNudge = 0.01f;

    [Header("Walls")]
    [Tooltip("The key goes through walls too (it comes out the far side and carries on). Off = walls stop it, as before.")]
    public bool PhaseThroughWalls = true;
    [Tooltip("How far (metres) to look for the far side of the thing that was hit. Anything thicker than this is passed through for only a short distance.")]
    public float MaxPierceDepth = 2f;
    [Tooltip("How far (metres) to look for the far side of a wall. If it is thicker than this the key is simply put a short way inside it and carries on from there.")]
    public float WallPierceDepth = 8f;
    [Tooltip("How far (metres) into a wall the key is put when the far side could not be found.")]
    public float WallFallbackAdvance = 0.3f;
    [Tooltip("The key stops for good after going through this many walls (stops it getting stuck in a loop).")]
    public int MaxWallPhases = 64;

    [Tooltip("Colliders on these layers always count as walls (default: Environment).")]
    public LayerMask WallLayers = 1 << 19;

    [Header("Leaving the map")]
    [Tooltip("After going through a wall, the key is despawned when nothing is left on its path to hit.")]
    public bool DespawnWhenLeavingMap = true;
    [Tooltip("Colliders on these layers count as part of the map when looking ahead along the key's path (default: the game's own bullet layers).")]
    public LayerMask MapLayers = 1639425;
    [Tooltip("How many seconds ahead (gravity included) the key's path is checked.")]
    public float PredictSeconds = 2.5f;
    [Tooltip("Seconds between path checks.")]
    public float VoidCheckInterval = 0.1f;
    [Tooltip("The key is despawned once it has fallen this many metres below where it was fired from.")]
    public float VoidDepth = 250f;
    [Tooltip("The key is despawned once it has flown this many metres in total (a wall resets the game's own range limit).")]
    public float MaxTotalRange = 800f;

    [Header("Keyhole imprint")]
    [Tooltip("Material for the filled-in keyhole left behind. Leave empty for no imprints.")]
    public Material ImprintMaterial;
    [Tooltip("Width and height (metres) of the imprint's quad. The keyhole fills about 86% of the height.")]
    public float ImprintSize = 0.16f;
    [Tooltip("Seconds an imprint takes to cool and fade away.")]
    public float ImprintLifetime = 8f;
    [Tooltip("Also leave an imprint where the key comes out the far side of something it pierced.")]
    public bool ImprintOnExit = false;

    [Header("Debugging")]
    [Tooltip("Write one line to the log each time the key stops (what it hit, wall or not, how many times it has pierced).")]
    public bool DebugLog = false;
    [Tooltip("Most times the key may be stopped by the gun it was fired from before it is ended. These stops are passed through without counting as a pierce.")]
    public int MaxSelfHits = 8;

    private BallisticProjectile _bp;
    private int _selfHits;
    private Vector3 _spawnPos;

    /// <summary>
    /// Set on the first frame the projectile is seen moving; until then a stopped projectile with
    /// no muzzle velocity is ignored.
    /// </summary>
    private bool _seenMoving;
    /// <summary>
    /// Last known position; each step, the total distance and the back-cast in OnStopped are
    /// measured from it.
    /// </summary>
    private Vector3 _prev;
    /// <summary>
    /// Only updated when speed exceeds 1 m/s, so the near-zero velocity of a projectile that has
    /// just stopped never overwrites the flight direction.
    /// </summary>
    private Vector3 _lastVel;
    /// <summary>
    /// Becomes true at the first wall phase and stays true; only then are the leaving-the-map
    /// checks run.
    /// </summary>
    private bool _phased;
    private float _totalDist;
    /// <summary>
    /// Compared with Time.time, and reset to 0 at each wall phase so the next path check runs at
    /// once.
    /// </summary>
    private float _nextVoidCheck;

    /// <summary>
    /// Also set by Despawn, so LateUpdate does nothing further in either case.
    /// </summary>
    public bool IsLanded { get; private set; }
    public int PierceCount { get; private set; }
    public Vector3 LandPoint { get; private set; }
    public Vector3 LandNormal { get; private set; }
    public Collider LandCollider { get; private set; }
    public bool LandedOnWall { get; private set; }
    public bool Despawned { get; private set; }
    public int WallPhases { get; private set; }

    private void Awake()
    {
        _bp = GetComponent<BallisticProjectile>();
        _prev = transform.position;
        _spawnPos = _prev;
        // Without the game's projectile there is nothing to follow, so the component switches
        // itself off.
        if (_bp == null) enabled = false;
    }

    /// <summary>LateUpdate, not Update: the game's own BallisticProjectile.Update has already flown the key and
    /// stopped it against whatever it hit before this runs.</summary>
    private void LateUpdate()
    {
        if (IsLanded || _bp == null) return;

        if (_bp.m_isMoving)
        {
            _seenMoving = true;
            if (_bp.m_velocity.sqrMagnitude > 1f) _lastVel = _bp.m_velocity;
            _totalDist += (transform.position - _prev).magnitude;
            _prev = transform.position;
            if (_phased && DespawnWhenLeavingMap) CheckLeftMap();
            return;
        }

        // A key that has never moved and has no muzzle velocity has not been fired yet. One with a
        // muzzle velocity that stops before ever being seen moving is handled as a stop.
        if (!_seenMoving && _bp.m_initialMuzzleVelocity <= 0f) return;

        OnStopped();
    }

    /// <summary>The game's own code has just stopped the key in something. We decide what to do with that.</summary>
    private void OnStopped()
    {
        Vector3 endPos = transform.position;
        Collider col = _bp.m_lastColliderHit;

        // Falls back from the last recorded velocity to the last step, then to the transform's
        // forward. If no fast velocity was ever recorded, one is rebuilt from the muzzle speed so
        // Resume has a speed to use.
        Vector3 dir = _lastVel.sqrMagnitude > 0.01f ? _lastVel.normalized : (endPos - _prev).normalized;
        if (dir.sqrMagnitude < 0.5f) dir = transform.forward;
        if (_lastVel.sqrMagnitude <= 1f) _lastVel = dir * _bp.m_initialMuzzleVelocity;

        // Get the real hit point and surface, by raycasting back along the last step on that one collider.
        Vector3 point = endPos;
        Vector3 normal = -dir;
        Vector3 step = endPos - _prev;
        float stepLen = step.magnitude;
        if (col != null && stepLen > 0.0001f)
        {
            Vector3 sd = step / stepLen;
            RaycastHit h;
            // Collider.Raycast tests only the hit collider; starting 5 cm behind the last position
            // and reaching 0.5 m past the end catches a surface lying at either end of the step.
            if (col.Raycast(new Ray(_prev - sd * 0.05f, sd), out h, stepLen + 0.5f))
            {
                point = h.point;
                normal = h.normal;
            }
        }
        // The normal is made to face back along the path, towards where the key came from.
        if (Vector3.Dot(normal, dir) > 0f) normal = -normal;

        // Stopped by the gun it was just fired from: pass through. No damage multiplier, no range adjust, no pierce count.
        if (col != null && _selfHits < MaxSelfHits && col.GetComponentInParent<SWAS_KeyCollisionFilter>() != null)
        {
            _selfHits++;
            if (DebugLog) Debug.Log("[SWAS] key stopped by its own gun (" + col.name + "), passing through (" + _selfHits + ")");
            Vector3 start = point + dir * 0.1f;
            RaycastHit gunExit;
            // Casting back from MaxPierceDepth ahead finds the gun collider's far face first;
            // without it the key restarts 0.1 m past the hit.
            if (col.Raycast(new Ray(point + dir * MaxPierceDepth, -dir), out gunExit, MaxPierceDepth)) start = gunExit.point;
            Resume(start + dir * ExitNudge, dir, _lastVel.magnitude, false);
            return;
        }

        // A stop with no collider counts as a wall but can never be phased, because the far-side
        // search below needs a collider; such a key always lands.
        bool wall = col == null || IsWall(col);
        bool phaseThrough = wall && col != null && PhaseThroughWalls && WallPhases < MaxWallPhases;
        if (DebugLog) Debug.Log("[SWAS] key stopped: hit=" + (col != null ? col.name + " layer " + col.gameObject.layer : "nothing")
            + ", wall=" + wall + ", pierces=" + PierceCount + ", speed=" + _lastVel.magnitude.ToString("F0")
            + ", metres from muzzle=" + Vector3.Distance(_spawnPos, point).ToString("F2"));

        if (phaseThrough)
        {
            WallPhases++;
            _phased = true;
            _nextVoidCheck = 0f;
        }
        else if (wall || PierceCount >= MaxPierces)
        {
            Land(point, normal, col, wall);
            return;
        }

        // Here the collider is always non-null: a phase requires one, and a null collider is a
        // wall, which lands above.
        LeaveImprint(point, normal, dir, col);

        float depth = phaseThrough ? WallPierceDepth : MaxPierceDepth;
        Vector3 restart = point + dir * (phaseThrough ? WallFallbackAdvance : 0.1f);
        RaycastHit exitHit;
        // The ray runs from depth metres ahead back towards the entry, so its first hit is the far
        // face. With a 0.3 m wall and a depth of 8, it travels 7.7 m and the key restarts 0.3 m
        // past the entry plus ExitNudge.
        if (col.Raycast(new Ray(point + dir * depth, -dir), out exitHit, depth))
        {
            restart = exitHit.point;
            if (ImprintOnExit)
            {
                Vector3 exitNormal = exitHit.normal;
                // Flipped to point along the direction of travel, away from the exit surface.
                if (Vector3.Dot(exitNormal, dir) < 0f) exitNormal = -exitNormal;
                LeaveImprint(restart, exitNormal, dir, col);
            }
        }
        // Speed is kept as it was; only a counted pierce loses damage, through the mass scaling in
        // Resume.
        Resume(restart + dir * ExitNudge, dir, _lastVel.magnitude, !phaseThrough);
    }

    /// <summary>A key that has gone through walls and is now heading somewhere with nothing on it is despawned.</summary>
    private void CheckLeftMap()
    {
        Vector3 pos = transform.position;
        // These two checks are cheap and run every frame; only the path prediction below is
        // throttled.
        if (pos.y < _spawnPos.y - VoidDepth) { Despawn("fell " + VoidDepth.ToString("F0") + " m below where it was fired"); return; }
        if (_totalDist > MaxTotalRange) { Despawn("flew more than " + MaxTotalRange.ToString("F0") + " m"); return; }

        if (Time.time < _nextVoidCheck) return;
        _nextVoidCheck = Time.time + Mathf.Max(0.02f, VoidCheckInterval);
        if (!PathHitsMap(pos, _bp.m_velocity)) Despawn("nothing left on its path");
    }

    /// <summary>True if any collider matching <see cref="MapLayers"/> is anywhere along the key's path over the next <see cref="PredictSeconds"/>, gravity included.</summary>
    private bool PathHitsMap(Vector3 pos, Vector3 vel)
    {
        Vector3 grav = Physics.gravity * _bp.GravityMultiplier;
        int steps = Mathf.Max(1, Mathf.CeilToInt(PredictSeconds / 0.1f));
        for (int i = 0; i < steps; i++)
        {
            Vector3 delta = vel * 0.1f;
            float len = delta.magnitude;
            // A path that is barely moving is treated as still inside the map, so it is not
            // despawned.
            if (len < 0.0001f) return true;
            if (Physics.Raycast(pos, delta / len, len, MapLayers, QueryTriggerInteraction.Ignore)) return true;
            pos += delta;
            // The position moves first with the old velocity, then gravity is added for the next
            // 0.1 s step.
            vel += grav * 0.1f;
        }
        return false;
    }

    private void Despawn(string reason)
    {
        if (DebugLog) Debug.Log("[SWAS] key left the map (" + reason + "), despawning after " + WallPhases + " walls");
        Despawned = true;
        IsLanded = true;
        LandPoint = transform.position;
        LandNormal = Vector3.up;
        LandCollider = null;
        LandedOnWall = false;
        // Marks the projectile as stopped before the object is destroyed.
        _bp.m_isMoving = false;
        Destroy(gameObject);
    }

    /// <summary>Restart the key from <paramref name="start"/> on an explicit path, as if fired from the muzzle with that velocity.</summary>
    private void Resume(Vector3 start, Vector3 dir, float speed, bool countsAsPierce)
    {
        if (countsAsPierce)
        {
            PierceCount++;
            _bp.Mass *= DamageRetained;
            _bp.AirDragMultiplier *= DamageRetained;
        }

        transform.position = start;
        transform.rotation = Quaternion.LookRotation(dir);

        // Returns the game's projectile to the state of a fresh shot at the new point: no
        // reference transform, no tumbling, no last collider, full timer, renderer on. m_lastPoint
        // is set to the start, so the game's next cast begins there and not at the old stop.
        _bp.m_isInReferenceTransform = false;
        _bp.m_transReference = null;
        _bp.m_localReferencePoint = Vector3.zero;
        _bp.m_isTumbling = false;
        _bp.m_stallFrames = 0;
        _bp.movesThisFrame = 0;
        _bp.needsSecondCast = false;
        _bp.distMoved = 0f;
        _bp.m_lastColliderHit = null;
        _bp.m_initialMuzzleVelocity = speed;
        _bp.m_velocity = dir * speed;
        _bp.m_forward = dir;
        _bp.m_lastPoint = start;
        _bp.m_isMoving = true;
        _bp.m_dieTimerTick = _bp.m_dieTimerMax;
        _bp.waitOneFrame = false;
        _bp.hasTurnedOffRends = false;
        if (_bp.BulletRenderer != null) _bp.BulletRenderer.enabled = true;

        // Moving _prev to the restart point keeps the jump out of the total distance and out of
        // the next back-cast.
        _prev = start;
        _lastVel = dir * speed;
    }

    private void Land(Vector3 point, Vector3 normal, Collider col, bool wall)
    {
        IsLanded = true;
        LandPoint = point;
        LandNormal = normal;
        LandCollider = col;
        LandedOnWall = wall;
        // The last velocity serves as the imprint's up hint, so the keyhole lines up with the
        // flight path when world up cannot be used.
        if (col != null) LeaveImprint(point, normal, _lastVel, col);
    }

    /// <summary>The filled-in keyhole left behind where the key went in (and optionally where it came out).</summary>
    private void LeaveImprint(Vector3 point, Vector3 normal, Vector3 upHint, Collider on)
    {
        if (ImprintMaterial == null) return;
        // Imprints on a rigidbody are parented to it so they move with it; Spawn only keeps that
        // parent if its scale is close to uniform.
        Transform parent = on != null && on.attachedRigidbody != null ? on.attachedRigidbody.transform : null;
        SWAS_KeyholeImprint.Spawn(ImprintMaterial, ImprintSize, ImprintLifetime, point, normal, upHint, parent);
    }

    /// <summary>True if stopping on this collider should be treated as a wall rather than as something to pierce.</summary>
    private bool IsWall(Collider c)
    {
        if (c == null) return true;
        if ((WallLayers.value & (1 << c.gameObject.layer)) != 0) return true;
        // Layers are checked first; after that, anything that can take damage is pierced however
        // it is built.
        if (c.GetComponentInParent<IFVRDamageable>() != null) return false;
        // A plain, non-moving collider (the ground, a bunker, scenery): treat as a wall.
        Rigidbody rb = c.attachedRigidbody;
        // A collider with no rigidbody, or a kinematic one, does not move under physics and is a
        // wall.
        return rb == null || rb.isKinematic;
    }
}
