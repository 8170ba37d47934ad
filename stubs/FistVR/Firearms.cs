// Stand-in for the game's firearms: rounds and their table (AM), chambers, firing, and the ballistic
// projectile's flight until it stops on a collider. Not the game: see README.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FireArmRoundType { Standard, Magnum, Key }

    public enum FireArmRoundClass { Standard, HollowPoint, Tracer }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public bool IsSpent;
        public GameObject ProjectilePrefab;
    }

    /// <summary>The game's table of round prefabs by type and class.</summary>
    public static class AM
    {
        static readonly Dictionary<(FireArmRoundType, FireArmRoundClass), FVRFireArmRound> _rounds = new Dictionary<(FireArmRoundType, FireArmRoundClass), FVRFireArmRound>();

        public static void RegisterRound(FVRFireArmRound prefab) => _rounds[(prefab.RoundType, prefab.RoundClass)] = prefab;

        public static FVRFireArmRound GetRoundPrefab(FireArmRoundType type, FireArmRoundClass roundClass) =>
            _rounds.TryGetValue((type, roundClass), out FVRFireArmRound r) && r != null ? r : null;

        public static bool DoesClassExistForType(FireArmRoundClass roundClass, FireArmRoundType type) => GetRoundPrefab(type, roundClass) != null;
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public FireArmRoundType RoundType;
        public FireArmRoundClass AutoChamberClass;
        public FVRFireArmRound m_round;

        public bool IsFull => m_round != null;
        public bool IsSpent => IsFull && m_round.IsSpent;
        public FVRFireArmRound GetRound() => m_round;

        /// <summary>Puts the round in the chamber; null empties it.</summary>
        public void SetRound(FVRFireArmRound round, bool animate)
        {
            m_round = round;
            if (round == null) return;
            round.transform.SetParent(transform, false);
            round.transform.localPosition = Vector3.zero;
            round.transform.localRotation = Quaternion.identity;
        }

        /// <summary>Loads a new round of this chamber's type and the given class from AM's table.</summary>
        public void Autochamber(FireArmRoundClass roundClass)
        {
            FVRFireArmRound prefab = AM.GetRoundPrefab(RoundType, roundClass);
            if (prefab != null) SetRound(Instantiate(prefab), false);
        }
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public Transform MuzzlePos;

        /// <summary>Spends the chamber's unspent round and launches its projectile from the muzzle.</summary>
        public BallisticProjectile Fire(FVRFireArmChamber chamber)
        {
            if (!chamber.IsFull || chamber.IsSpent) return null;
            FVRFireArmRound round = chamber.GetRound();
            round.IsSpent = true;
            if (round.ProjectilePrefab == null) return null;
            BallisticProjectile bp = Instantiate(round.ProjectilePrefab, MuzzlePos.position, MuzzlePos.rotation).GetComponent<BallisticProjectile>();
            bp.Launch(MuzzlePos.forward, bp.MuzzleVelocityBase);
            return bp;
        }
    }

    public class SingleActionRevolver : FVRFireArm
    {
    }

    public class BallisticProjectile : MonoBehaviour
    {
        /// <summary>The game's bullet layers.</summary>
        public const int BulletLayers = 1639425;

        public float MuzzleVelocityBase = 200f;
        public float Mass = 0.01f;
        public float AirDragMultiplier = 1f;
        public float GravityMultiplier = 1f;
        public Renderer BulletRenderer;

        public bool m_isMoving;
        public Vector3 m_velocity;
        public Vector3 m_forward;
        public float m_initialMuzzleVelocity;
        public Collider m_lastColliderHit;
        public Vector3 m_startPoint;
        public Vector3 m_lastPoint;
        public float m_dieTimerMax = 20f;
        public float m_dieTimerTick = 20f;
        public bool m_isInReferenceTransform;
        public Transform m_transReference;
        public Vector3 m_localReferencePoint;
        public bool m_isTumbling;
        public int m_stallFrames;
        public int movesThisFrame;
        public bool needsSecondCast;
        public float distMoved;
        public bool waitOneFrame;
        public bool hasTurnedOffRends;

        public void Launch(Vector3 direction, float muzzleVelocity)
        {
            m_forward = direction.normalized;
            m_velocity = m_forward * muzzleVelocity;
            m_initialMuzzleVelocity = muzzleVelocity;
            m_startPoint = m_lastPoint = transform.position;
            m_lastColliderHit = null;
            m_dieTimerTick = m_dieTimerMax;
            m_isMoving = true;
        }

        /// <summary>Flies one step under gravity and stops at the first collider on the bullet layers.</summary>
        private void Update()
        {
            m_dieTimerTick -= Time.deltaTime;
            if (m_dieTimerTick <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            if (!m_isMoving) return;
            // Only gravity changes the velocity in this stub. Mass and AirDragMultiplier play no
            // part, so the bullet never slows from drag. The flight ends at the first collider it
            // hits, with no penetration or ricochet, unlike the game's projectile.
            m_velocity += Physics.gravity * GravityMultiplier * Time.deltaTime;
            Vector3 step = m_velocity * Time.deltaTime;
            float length = step.magnitude;
            m_lastPoint = transform.position;
            if (length < 1e-6f) return;
            m_forward = step / length;
            if (Physics.Raycast(m_lastPoint, m_forward, out RaycastHit hit, length, BulletLayers, QueryTriggerInteraction.Ignore))
            {
                transform.position = hit.point;
                m_lastColliderHit = hit.collider;
                m_isMoving = false;
                return;
            }
            transform.position = m_lastPoint + step;
            distMoved += length;
        }
    }
}
