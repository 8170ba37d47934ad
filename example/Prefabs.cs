/*
 * Builds, once, every prefab the session spawns from, and lays out the range around them. The
 * prefabs are the revolver with its cylinder, key ring, rail and recoil parts, the key and plain
 * rounds with their projectiles, the muzzle flash, a rail adapter with a mount of its own, and a
 * suppressor. All of them hang under one root that is deactivated before anything is added, so
 * their behaviours get no Awake, Start or Update until Object.Instantiate copies them to scene
 * root. The range objects are made at scene root instead, so they are live at once. Round
 * registers each round in AM's table as it is built, so Build has to run before any chamber asks
 * AM for a prefab, and Play then advances game time in fixed frames through Engine.Step.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace SWAS.Example
{
    /// <summary>
    /// What the mod's prefabs hold, built under an inactive "prefabs" object so none of their scripts run
    /// until the game instantiates them, and the range they are played on.
    /// </summary>
    public class Prefabs
    {
        /// <summary>
        /// One frame at 60 frames per second, about 0.0167 s; every frame Play runs has this
        /// length, so Time.deltaTime never varies there.
        /// </summary>
        public const float FrameTime = 1f / 60f;

        public GameObject Root;
        public SWAS_TacticalRevolver Revolver;
        public FVRFireArmRound KeyRound, PlainRound;
        public BallisticProjectile KeyProjectile, PlainBullet;
        public SWAS_MuzzleFlash Flash;
        public FVRFireArmAttachment Adapter;
        public Suppressor Suppressor;

        public GameObject Target;
        public GameObject[] Walls;
        public FVRViveHand RightHand, LeftHand;
        public FVRQuickBeltSlot Slot;

        /// <summary>Plays frames of <see cref="FrameTime"/> for the given game time.</summary>
        public static void Play(float seconds)
        {
            // Frames are counted by adding FrameTime to a float, and the 1e-4 margin keeps
            // rounding from adding one frame too many. For 0.1 s, t takes 0, 1/60 … 5/60, which
            // gives six frames, and a sum that lands a hair under 0.1 after six steps still ends
            // the loop. Zero or negative seconds play no frame.
            for (float t = 0f; t < seconds - 1e-4f; t += FrameTime) Engine.Step(FrameTime);
        }

        static GameObject Make(string name, Transform parent, Vector3 localPosition)
        {
            var go = new GameObject(name);
            // With worldPositionStays false the object keeps its local values, so the position
            // given is relative to the parent; a null parent puts it at scene root.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        static BoxCollider Box(string name, Transform parent, Vector3 localPosition, Vector3 size)
        {
            BoxCollider box = Make(name, parent, localPosition).AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        /// <summary>
        /// The wrapper holds the prefab's name and the prefab object itself.
        /// </summary>
        static FVRObject Wrapper(GameObject prefab) => new FVRObject { name = prefab.name, Prefab = prefab };

        public static Prefabs Build()
        {
            var p = new Prefabs { Root = new GameObject("prefabs") };
            // The root is deactivated before any child or component exists, so nothing added below
            // is ever live on the prefab itself. Only copies run; Instantiate puts them at scene
            // root with their own active flag, which is true.
            p.Root.SetActive(false);
            Transform root = p.Root.transform;

            // The flash and the key's projectile.
            GameObject flash = Make("SWAS_MuzzleFlash", root, Vector3.zero);
            p.Flash = flash.AddComponent<SWAS_MuzzleFlash>();
            // Instantiate remaps references inside the copied hierarchy, so a copied flash points
            // at its own Light.
            p.Flash.FlashLight = flash.AddComponent<Light>();

            GameObject key = Make("SWAS_KeyProjectile", root, Vector3.zero);
            p.KeyProjectile = key.AddComponent<BallisticProjectile>();
            // Fire launches a projectile at its MuzzleVelocityBase, so the key covers 120 units a
            // second, 2 per 60 Hz frame, against 300, 5 per frame, for the plain bullet below.
            p.KeyProjectile.MuzzleVelocityBase = 120f;
            SWAS_Pierce pierce = key.AddComponent<SWAS_Pierce>();
            pierce.ImprintMaterial = new Material { name = "SWAS_Keyhole" };
            pierce.DebugLog = true;
            key.AddComponent<SWAS_TrailLanding>();
            // FlashPrefab points at the inactive flash prefab under the root. It lies outside the
            // key's hierarchy, so a copied key still points at that prefab rather than at a copy.
            key.AddComponent<SWAS_FlashOnFire>().FlashPrefab = flash;
            GameObject trail = Make("Trail", key.transform, Vector3.zero);
            // The trail keeps 0.3 s of path, about 18 frames of FrameTime.
            trail.AddComponent<TrailRenderer>().time = 0.3f;
            trail.AddComponent<SWAS_TrailJitter>();
            ParticleSystem sparks = Make("Sparks", key.transform, Vector3.zero).AddComponent<ParticleSystem>();
            // MainModule is a struct, but its setters write through to the particle system, so
            // setting startLifetime on this local copy changes the sparks.
            ParticleSystem.MainModule main = sparks.main;
            main.startLifetime = 0.6f;

            // A plain bullet of the game's, without the key's scripts.
            p.PlainBullet = Make("PlainBullet", root, Vector3.zero).AddComponent<BallisticProjectile>();
            // This bullet carries none of the key's SWAS scripts, so it shows how the game's own
            // projectile behaves in the same range.
            p.PlainBullet.MuzzleVelocityBase = 300f;

            // Both rounds use class Standard, so AM holds them under (Key, Standard) and
            // (Standard, Standard); registering another round with the same pair would replace the
            // entry.
            p.KeyRound = Round("SWAS_KeyRound", root, FireArmRoundType.Key, key);
            p.PlainRound = Round("PlainRound", root, FireArmRoundType.Standard, p.PlainBullet.gameObject);

            p.Revolver = BuildRevolver(root);

            // An attachment with a mount of its own, and the suppressor it carries.
            GameObject adapter = Make("RailAdapter", root, Vector3.zero);
            p.Adapter = adapter.AddComponent<FVRFireArmAttachment>();
            p.Adapter.ObjectWrapper = Wrapper(adapter);
            FVRFireArmAttachmentMount adapterMount = Make("Mount", adapter.transform, new Vector3(0f, 0f, 0.05f)).AddComponent<FVRFireArmAttachmentMount>();
            // Parent and MyObject are both the adapter, and the adapter lists the mount, so
            // something can be mounted on the adapter itself, as the suppressor is in Program.
            adapterMount.Parent = adapterMount.MyObject = p.Adapter;
            p.Adapter.AttachmentMounts.Add(adapterMount);
            GameObject suppressor = Make("Suppressor", root, Vector3.zero);
            p.Suppressor = suppressor.AddComponent<Suppressor>();
            p.Suppressor.ObjectWrapper = Wrapper(suppressor);

            // BuildRange runs last. Its objects have no parent, so they sit outside the inactive
            // root and are live immediately.
            p.BuildRange();
            return p;
        }

        static FVRFireArmRound Round(string name, Transform root, FireArmRoundType type, GameObject projectile)
        {
            // Made under the prefab root, the round stays inactive until it is copied.
            FVRFireArmRound round = Make(name, root, Vector3.zero).AddComponent<FVRFireArmRound>();
            round.RoundType = type;
            round.RoundClass = FireArmRoundClass.Standard;
            round.ProjectilePrefab = projectile;
            AM.RegisterRound(round);
            return round;
        }

        static SWAS_TacticalRevolver BuildRevolver(Transform root)
        {
            GameObject gun = Make("SWAS_TacticalRevolver", root, Vector3.zero);
            gun.AddComponent<Rigidbody>();
            var revolver = gun.AddComponent<SWAS_TacticalRevolver>();
            revolver.ObjectWrapper = Wrapper(gun);
            Box("Frame", gun.transform, Vector3.zero, new Vector3(0.04f, 0.12f, 0.2f));
            // Frame spans z -0.1 to 0.1 and Barrel spans z 0.1 to 0.3 (centre 0.2, depth 0.2), so
            // the muzzle at z 0.08 is 0.02 behind the barrel's back face. A projectile leaving
            // straight ahead meets Barrel first, and Program's plain bullet stops there.
            Box("Barrel", gun.transform, new Vector3(0f, 0.03f, 0.2f), new Vector3(0.03f, 0.03f, 0.2f));
            // Ring becomes the ring controller's only RingCollider below.
            BoxCollider ring = Box("Ring", gun.transform, new Vector3(0f, -0.08f, 0f), new Vector3(0.06f, 0.02f, 0.06f));
            // The muzzle sits inside the frame, just behind the barrel's collider.
            revolver.MuzzlePos = Make("MuzzlePos", gun.transform, new Vector3(0f, 0.03f, 0.08f)).transform;

            Transform cylinder = Make("Cylinder", gun.transform, new Vector3(0f, 0.03f, 0f)).transform;
            // Eight chambers sit on a circle of radius 0.012 at 45 degree steps. Chamber 0 is at
            // (0, 0.012) and chamber 2, at a = π/2, is at (0.012, 0).
            for (int i = 0; i < 8; i++)
            {
                double a = i * System.Math.PI / 4.0;
                var chamber = Make("Chamber_" + i, cylinder, new Vector3(0.012f * (float)System.Math.Sin(a), 0.012f * (float)System.Math.Cos(a), 0f)).AddComponent<FVRFireArmChamber>();
                // Every chamber takes Key rounds of class Standard, the pair registered for
                // SWAS_KeyRound, so a lookup in AM by a chamber's type and class finds that round.
                // Program puts a plain round in with SetRound, which does not check the type.
                chamber.RoundType = FireArmRoundType.Key;
                chamber.AutoChamberClass = FireArmRoundClass.Standard;
            }

            var slides = new List<Rigidbody>();
            var swings = new List<Rigidbody>();
            var keyColliders = new List<Collider>();
            Transform keys = Make("Keys", gun.transform, new Vector3(0f, -0.08f, 0f)).transform;
            for (int i = 1; i <= 3; i++)
            {
                // The three keys sit 0.015 apart along x: at -0.015, 0 and 0.015 for i = 1, 2 and
                // 3.
                GameObject slide = Make("Key_" + i + "_Slide", keys, new Vector3(0.015f * (i - 2), 0f, 0f));
                slides.Add(slide.AddComponent<Rigidbody>());
                HingeJoint hinge = slide.AddComponent<HingeJoint>();
                hinge.useLimits = true;
                // Each slide's hinge lets it swing at most 60 degrees either way.
                hinge.limits = new JointLimits { min = -60f, max = 60f };
                // The swing is a child of its slide, 0.04 below it, and carries the blade
                // collider. Slides, swings and blades are collected in the same order, so
                // Slides[k], Swings[k] and KeyColliders[k] belong to one key.
                GameObject swing = Make("Key_" + i + "_Swing", slide.transform, new Vector3(0f, -0.04f, 0f));
                swings.Add(swing.AddComponent<Rigidbody>());
                BoxCollider blade = swing.AddComponent<BoxCollider>();
                blade.size = new Vector3(0.01f, 0.05f, 0.002f);
                keyColliders.Add(blade);
            }

            GameObject recoilHolder = Make("RecoilHolder", gun.transform, Vector3.zero);
            // GripPose at (0, -0.05, 0.12) is exactly where BuildRange puts LeftHand, while
            // RightHand sits at (0, -0.05, 0). A copy spawned at the origin without rotation
            // therefore has the left hand on its grip pose.
            GameObject gripPose = Make("GripPose", gun.transform, new Vector3(0f, -0.05f, 0.12f));
            FVRFireArmAttachmentMount rail = Make("Rail", gun.transform, new Vector3(0f, 0.06f, 0.1f)).AddComponent<FVRFireArmAttachmentMount>();
            // With a scale of 1.2, the rail is a mount whose scale is not one when Program calls
            // ScaleToMount on it.
            rail.transform.localScale = new Vector3(1.2f, 1.2f, 1.2f);
            rail.Parent = rail.MyObject = revolver;
            revolver.AttachmentMounts.Add(rail);

            var ringController = gun.AddComponent<KeyRingController>();
            ringController.Firearm = revolver;
            ringController.Slides = slides.ToArray();
            ringController.Swings = swings.ToArray();
            ringController.KeyColliders = keyColliders.ToArray();
            ringController.RingColliders = new Collider[] { ring };
            // The keys knock against each other.
            ringController.SolidColliders = keyColliders.ToArray();
            // Added after the ring controller, so its key settings are the ones that stay.
            gun.AddComponent<SWAS_KeyCollisionFilter>().DebugRescue = true;
            // The stabilizer and GameRecoil get the same RecoilHolder transform, so both act on
            // one pose.
            var stabilizer = gun.AddComponent<TwoHandStabilizer>();
            stabilizer.Firearm = revolver;
            stabilizer.RecoilHolder = recoilHolder.transform;
            stabilizer.GripPose = gripPose.transform;
            stabilizer.Debug = true;
            gun.AddComponent<GameRecoil>().Holder = recoilHolder.transform;
            return revolver;
        }

        /// <summary>A damageable target and two walls down range, two hands and a quickbelt slot.</summary>
        void BuildRange()
        {
            // The target stands 3 units ahead of the origin, and its kinematic Rigidbody is not
            // moved by gravity or forces.
            Target = Make("Target", null, new Vector3(0f, 0f, 3f));
            Target.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.2f, 0.1f);
            Target.AddComponent<Rigidbody>().isKinematic = true;
            Target.AddComponent<DamageableTarget>();
            Walls = new GameObject[2];
            for (int i = 0; i < 2; i++)
            {
                // The walls stand at z 8 and 14, each 6 by 4 and 0.3 thick, so a shot straight
                // down the z axis meets the target, the first wall and then the second.
                Walls[i] = Make("Wall_" + (i + 1), null, new Vector3(0f, 0f, 8f + 6f * i));
                Walls[i].layer = 19;
                Walls[i].AddComponent<BoxCollider>().size = new Vector3(6f, 4f, 0.3f);
            }
            RightHand = Make("RightHand", null, new Vector3(0f, -0.05f, 0f)).AddComponent<FVRViveHand>();
            LeftHand = Make("LeftHand", null, new Vector3(0f, -0.05f, 0.12f)).AddComponent<FVRViveHand>();
            // Each hand names the other as OtherHand, so either one reaches its partner.
            RightHand.OtherHand = LeftHand;
            LeftHand.OtherHand = RightHand;
            Slot = Make("QuickbeltSlot", null, new Vector3(0.2f, -0.3f, 0f)).AddComponent<FVRQuickBeltSlot>();
        }
    }

    /// <summary>Something in the range that takes damage.</summary>
    public class DamageableTarget : MonoBehaviour, IFVRDamageable
    {
    }

    /// <summary>
    /// The game's recoil: each Update it reads the recoil holder's local pose, eases it back to rest and adds
    /// any new kick. <see cref="Seen"/> is the pose it read last.
    /// </summary>
    public class GameRecoil : MonoBehaviour
    {
        public Transform Holder;
        /// <summary>
        /// Kick pushes the holder back along z once and is cleared by the Update that applies it.
        /// </summary>
        public float Kick;
        public Vector3 Seen, Written;

        private void Update()
        {
            // Seen is read fresh each frame, so any other writer to the holder between two Updates
            // shows up here.
            Seen = Holder.localPosition;
            // Lerp's t is 10·deltaTime, so at 1/60 s each frame pulls the pose a sixth of the way
            // to rest. Lerp clamps t to 1, so a frame of 0.1 s or longer snaps the pose to zero
            // before the kick is added. For example, Seen z 0 with Kick 0.05 gives Written z
            // -0.050, and read back the next frame, -0.050 eases to about -0.042.
            Written = Vector3.Lerp(Seen, Vector3.zero, 10f * Time.deltaTime) + new Vector3(0f, 0f, -Kick);
            Holder.localPosition = Written;
            Kick = 0f;
        }
    }
}
