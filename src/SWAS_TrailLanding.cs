using UnityEngine;
using FistVR;
using System.Reflection;

public class SWAS_TrailLanding : MonoBehaviour
{
    private TrailRenderer _trail;
    private SWAS_TrailJitter _jitter;
    private ParticleSystem _holes;
    private BallisticProjectile _projectile;
    private SWAS_Pierce _pierce;
    private FieldInfo _movingField;   // BallisticProjectile.m_isMoving via reflection
    private Vector3 _last;
    private int _frames;
    private float _stillTime;
    private bool _released;
    /// <summary>
    /// Static, so once the application is quitting no instance starts a fade from OnDestroy.
    /// </summary>
    private static bool _quitting;

    [Tooltip("Frames to wait after spawning before checking whether the key has landed.")]
    public int GraceFrames = 2;

    [Tooltip("Fallback landing test: the key counts as landed after not moving for this long (game seconds).")]
    public float StillTimeToLand = 0.08f;

    [Tooltip("A frame with less movement than this (metres) counts as standing still.")]
    public float StillDistance = 0.002f;

    [Tooltip("Extra seconds a trail lingers after it has finished fading, before it is deleted.")]
    public float ExtraLinger = 0.2f;

    [Tooltip("How long (seconds) the tracer takes to fade out once the key has landed. The trail cools from white-hot to orange while it fades.")]
    public float TrailFadeDuration = 0.7f;

    private void Awake()
    {
        _trail  = GetComponentInChildren<TrailRenderer>(true);
        _jitter = GetComponentInChildren<SWAS_TrailJitter>(true);
        _holes  = GetComponentInChildren<ParticleSystem>(true);
        _projectile = GetComponent<BallisticProjectile>();
        _pierce = GetComponent<SWAS_Pierce>();

        if (_projectile != null)
        {
            _movingField = typeof(BallisticProjectile).GetField("m_isMoving", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }

        _last = transform.position;

        // The trail drags behind the projectile wherever it goes, so it must not be parented to it.
        // Un-parent to world space the instant this component arrives, so the child is never rendered
        // under the key's spin transform.
        if (_trail != null)
        {
            // Keeps the current world pose when detaching.
            _trail.transform.SetParent(null, true);
            // point the jitter at the key so it jitters around the key while the key lives, then
            // fades in place after - instead of running off in a straight line.
            if (_jitter != null) _jitter.Follow = transform;
        }
        // Same for the impact particles: a child would otherwise ride around with the key.
        if (_holes != null) _holes.transform.SetParent(null, true);
    }

    private void LateUpdate()
    {
        if (_released) return;

        // Keep the un-parented particles on the key until it lands.
        if (_holes != null)
        {
            _holes.transform.position = transform.position;
            _holes.transform.rotation = transform.rotation;
        }

        _frames++;
        float dt = Time.deltaTime;
        float moved = (transform.position - _last).magnitude;
        _last = transform.position;

        // While paused the movement is still recorded, but the still timer does not advance.
        if (dt <= 0f) return;

        if (moved < StillDistance) _stillTime += dt;
        else _stillTime = 0f;

        // The still timer keeps accumulating during the grace frames; only the landing decision
        // waits.
        if (_frames <= GraceFrames) return;

        // Prefer the pierce component's landing state; otherwise fall back to standing still
        // or the projectile's own moving flag.
        bool landed;
        if (_pierce != null && _pierce.enabled)
        {
            landed = _pierce.IsLanded;
        }
        else
        {
            landed = _stillTime >= StillTimeToLand;
            if (!landed && _movingField != null && _projectile != null)
            {
                object m = _movingField.GetValue(_projectile);
                // Only a boxed false counts. A missing field or another type leaves landed
                // unchanged.
                if (m is bool && !(bool)m) landed = true;
            }
        }

        if (landed) Release();
    }

    private void OnApplicationQuit()
    {
        _quitting = true;
    }

    // Destroyed externally: still hand the trail over to its fade.
    private void OnDestroy()
    {
        // A key destroyed before landing still hands its trail and particles over to be faded and
        // deleted.
        if (!_quitting) Release();
    }

    // Fade out the trail the key has been leaving and schedule it and the particles for
    // deletion. Continues the still-visible line - no second trail spawned.
    private void Release()
    {
        // Runs at most once, whether from landing or from OnDestroy.
        if (_released) return;
        _released = true;

        // With the jitter off, the trail stops following the key and fades where it is.
        if (_jitter != null) _jitter.enabled = false;

        if (_trail != null)
        {
            _trail.enabled = true;
            // Fade the cooling/intensity over a duration of our choosing.
            _trail.gameObject.AddComponent<SWAS_TrailFade>().Duration = TrailFadeDuration;
            // Fade time, plus the trail's own time so the last segment can expire, plus linger:
            // 0.7 + 0.3 + 0.2 = 1.2 s for a 0.3 s trail. SWAS_TrailFade also destroys this object
            // when its fade completes.
            Destroy(_trail.gameObject, TrailFadeDuration + _trail.time + ExtraLinger);
        }

        // Stop emitting; already-alive particles live out their lifetime before the emitter is deleted.
        if (_holes != null)
        {
            _holes.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            // Upper bound of the start lifetime, so particles with a ranged lifetime still finish.
            float surviveLife = _holes.main.startLifetime.constantMax;
            Destroy(_holes.gameObject, surviveLife + ExtraLinger);
        }
    }
}
