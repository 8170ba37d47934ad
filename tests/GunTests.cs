/*
 * Exercises SWAS_KeyCollisionFilter and its neighbours on the tactical revolver: preloading of
 * chambers, ignored collisions between gun and key parts, restarting bullets stopped by their own
 * barrel, the remembered loading pattern of spawn-lock copies, the despawn timer, and gravity
 * while held. In a States string each character is one chamber: L is loaded, S is spent and . is
 * empty, as the fired chambers and the fresh gun show. Tests that change P.Revolver or its filter
 * change the prefab itself, so every later SpawnGun in the same test sees that change.
 */
using System.Linq;
using FistVR;
using UnityEngine;
using Xunit;

namespace SWAS.Tests
{
    /// <summary>SWAS_KeyCollisionFilter on the revolver: jobs 1, 2, 5, 6, 7 and 8.</summary>
    public class GunTests : SceneTest
    {
        [Fact]
        public void Job1_PreloadLoadsEveryEmptyChamberTwoFramesAfterSpawn()
        {
            // A tracer copy of the key round is registered so that AM has a Tracer class for the
            // Key type.
            FVRFireArmRound tracer = Object.Instantiate(P.KeyRound);
            tracer.RoundClass = FireArmRoundClass.Tracer;
            AM.RegisterRound(tracer);
            FVRFireArmChamber[] prefab = Chambers(P.Revolver);
            // AutoChamberClass is set on the prefab's chambers before instantiating: chamber 3
            // gets a class AM knows and chamber 4 gets one it does not.
            prefab[3].AutoChamberClass = FireArmRoundClass.Tracer;
            prefab[4].AutoChamberClass = FireArmRoundClass.HollowPoint;

            SWAS_TacticalRevolver gun = Object.Instantiate(P.Revolver);
            // Two frames after spawn every chamber is still empty; the rounds appear on the third
            // frame.
            Engine.Step(Frame);
            Engine.Step(Frame);
            Assert.Equal("........", States(gun));
            Engine.Step(Frame);

            Assert.Equal("LLLLLLLL", States(gun));
            FVRFireArmChamber[] c = Chambers(gun);
            // Chamber 0, whose class was left unset, gets a Standard key round.
            Assert.Equal(FireArmRoundType.Key, c[0].GetRound().RoundType);
            Assert.Equal(FireArmRoundClass.Standard, c[0].GetRound().RoundClass);
            Assert.Equal(FireArmRoundClass.Tracer, c[3].GetRound().RoundClass);
            // HollowPoint is not in AM's table: the first class it has for the type.
            Assert.Equal(FireArmRoundClass.Standard, c[4].GetRound().RoundClass);
        }

        [Fact]
        public void Job2_GunAndKeyCollidersIgnoreEachOtherAndKeyBodiesAreSteadied()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            Collider[] all = gun.GetComponentsInChildren<Collider>(true);
            // Key colliders are picked by the Key_ name prefix and the rest count as the gun's
            // body, three of each.
            Collider[] keys = all.Where(c => c.name.StartsWith("Key_")).ToArray();
            Collider[] body = all.Except(keys).ToArray();
            Assert.Equal(3, keys.Length);
            Assert.Equal(new[] { "Frame", "Barrel", "Ring" }, body.Select(c => c.name));
            // Every body and key pair ignores each other, while body parts still collide with one
            // another.
            foreach (Collider g in body)
                foreach (Collider k in keys) Assert.True(Physics.GetIgnoreCollision(g, k));
            Assert.False(Physics.GetIgnoreCollision(body[0], body[1]));

            var filter = gun.GetComponent<SWAS_KeyCollisionFilter>();
            Rigidbody[] bodies = gun.GetComponentsInChildren<Rigidbody>(true);
            // The first Rigidbody found keeps 7, while every other one is capped at
            // MaxKeyAngularVelocity.
            Assert.Equal(7f, bodies[0].maxAngularVelocity);
            Assert.All(bodies.Skip(1), b => Assert.Equal(filter.MaxKeyAngularVelocity, b.maxAngularVelocity));
            Rigidbody slide = gun.GetComponent<KeyRingController>().Slides[0], swing = gun.GetComponent<KeyRingController>().Swings[0];
            // Slides get SlideInertia on x and z; the swing keeps an inertia of 1 on x.
            Assert.Equal(filter.SlideInertia, slide.inertiaTensor.x);
            Assert.Equal(filter.SlideInertia, slide.inertiaTensor.z);
            Assert.Equal(1f, swing.inertiaTensor.x);
        }

        [Fact]
        public void GivenListsAreKeptAndOnlyTheirPairsIgnored()
        {
            // When GunColliders and KeyColliders are filled on the prefab, only the listed pair,
            // Frame with Key_1_Swing, is ignored; Barrel and Key_2_Swing are left colliding.
            var prefabFilter = P.Revolver.GetComponent<SWAS_KeyCollisionFilter>();
            prefabFilter.GunColliders = new[] { Part(P.Revolver, "Frame") };
            prefabFilter.KeyColliders = new[] { Part(P.Revolver, "Key_1_Swing") };
            SWAS_TacticalRevolver gun = SpawnGun();
            Assert.True(Physics.GetIgnoreCollision(Part(gun, "Frame"), Part(gun, "Key_1_Swing")));
            Assert.False(Physics.GetIgnoreCollision(Part(gun, "Barrel"), Part(gun, "Key_1_Swing")));
            Assert.False(Physics.GetIgnoreCollision(Part(gun, "Frame"), Part(gun, "Key_2_Swing")));
        }

        /// <summary>
        /// Puts a plain round into the given chamber and fires that chamber, returning the bullet.
        /// </summary>
        BallisticProjectile FirePlain(SWAS_TacticalRevolver gun, int chamber)
        {
            FVRFireArmChamber c = Chambers(gun)[chamber];
            c.SetRound(Object.Instantiate(P.PlainRound), false);
            return gun.Fire(c);
        }

        [Fact]
        public void Job5_BulletStoppedByOwnBarrelIsPutBackInFlight()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            // The bullet from chamber 2 first stops on the barrel. One frame later it is moving
            // again from 3 cm ahead of the muzzle at 300 m/s with its last hit cleared, and within
            // 0.05 s it reaches the Target.
            BallisticProjectile bullet = FirePlain(gun, 2);
            Engine.Step(Frame);
            Assert.True(bullet.m_isMoving);
            Assert.Null(bullet.m_lastColliderHit);
            Vector3 restart = gun.MuzzlePos.position + gun.MuzzlePos.forward * 0.03f;
            Assert.True(Vector3.Distance(restart, bullet.transform.position) < 1e-4f);
            Assert.Equal(300f, bullet.m_velocity.magnitude, 1);
            Play(0.05f);
            Assert.Equal("Target", bullet.m_lastColliderHit.name);
        }

        [Fact]
        public void RescueSkipsPierceKeysOtherCollidersAndStopsAtTheCap()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            // An enabled SWAS_Pierce that lands on the barrel is left to it.
            SWAS_Pierce pierce = P.PlainBullet.gameObject.AddComponent<SWAS_Pierce>();
            // With both limits at 0, the bullet carrying an enabled SWAS_Pierce stays on the
            // barrel, showing the restart leaves it alone.
            pierce.MaxSelfHits = 0;
            pierce.MaxPierces = 0;
            BallisticProjectile landed = FirePlain(gun, 1);
            Play(0.1f);
            Assert.Equal("Barrel", landed.m_lastColliderHit.name);
            pierce.enabled = false;

            // A collider of the gun ahead of the barrel stops it again each time, up to MaxRescuesPerBullet;
            // one that is not the gun's is left alone.
            BoxCollider cap = new GameObject("Cap").AddComponent<BoxCollider>();
            // As a child of the gun placed 0.35 m forward, the cap stops each restarted bullet
            // again.
            cap.transform.SetParent(gun.transform, false);
            cap.transform.localPosition = new Vector3(0f, 0.03f, 0.35f);
            cap.size = new Vector3(0.1f, 0.1f, 0.05f);
            // While the cap belongs to the gun, the bullet is restarted 8 times in all and then
            // stays on the cap.
            Assert.Equal(8, Rescues(gun, FirePlain(gun, 2)));
            // Unparented but kept in place, the cap no longer belongs to the gun, so only the
            // barrel stop is restarted and the count is 1.
            cap.transform.SetParent(null, true);
            Assert.Equal(1, Rescues(gun, FirePlain(gun, 3)));
        }

        /// <summary>
        /// Steps 15 frames and counts each frame in which the bullet is moving within 1 cm of the
        /// restart point 3 cm ahead of the muzzle. It then requires that the bullet ended on Cap.
        /// </summary>
        static int Rescues(FVRFireArm gun, BallisticProjectile bullet)
        {
            Vector3 restart = gun.MuzzlePos.position + gun.MuzzlePos.forward * 0.03f;
            int rescues = 0;
            for (int i = 0; i < 15; i++)
            {
                Engine.Step(Frame);
                if (bullet.m_isMoving && Vector3.Distance(bullet.transform.position, restart) < 0.01f) rescues++;
            }
            Assert.Equal("Cap", bullet.m_lastColliderHit.name);
            return rescues;
        }

        [Fact]
        public void UnlaunchedBulletIsLaunchedOnlyWithinTheWindow()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            // With MuzzleVelocityBase 0 on the prefab, firing chamber 1 opens the window, and a
            // bullet instantiated at the muzzle right after is given 200 m/s along its own
            // forward, which here points up.
            P.PlainBullet.MuzzleVelocityBase = 0f;
            Quaternion up = Quaternion.Euler(-90f, 0f, 0f);
            gun.Fire(Chambers(gun)[1]);
            BallisticProjectile bullet = Object.Instantiate(P.PlainBullet, gun.MuzzlePos.position, up);
            Engine.Step(Frame);
            Assert.True(bullet.m_isMoving);
            Assert.Equal(200f, bullet.m_initialMuzzleVelocity);
            Assert.True(Vector3.Dot(bullet.m_velocity.normalized, Vector3.up) > 0.99f);

            // After 0.5 s the window has closed, and a bullet placed now stays still.
            Play(0.5f);
            BallisticProjectile late = Object.Instantiate(P.PlainBullet, gun.MuzzlePos.position, up);
            Play(0.1f);
            Assert.False(late.m_isMoving);
        }

        [Fact]
        public void Job6_CopyOfSpawnLockedGunLoadsTheRememberedCountInFiringOrder()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            gun.Fire(Chambers(gun)[1]);
            gun.Fire(Chambers(gun)[2]);
            gun.m_isSpawnLock = true;
            // Chambers 1 and 2 are fired and the gun is locked. The copy loads the six unspent
            // rounds starting at chamber 1, giving .LLLLLL., while the original keeps its spent
            // pair.
            Play(0.1f);
            var copy = gun.DuplicateFromSpawnLock(P.RightHand).GetComponent<SWAS_TacticalRevolver>();
            Play(0.1f);
            Assert.Equal("LSSLLLLL", States(gun));
            Assert.Equal(".LLLLLL.", States(copy));
        }

        [Fact]
        public void FiringOrderRules()
        {
            var filter = P.Revolver.GetComponent<SWAS_KeyCollisionFilter>();
            // The order 7 down to 0 loads the last four chambers.
            filter.FiringOrder = new[] { 7, 6, 5, 4, 3, 2, 1, 0 };
            Assert.Equal("....LLLL", LoadedCopy(4));
            // With 7 repeated, the order is not followed and the copy loads from chamber 1 upward,
            // the same as with no order.
            filter.FiringOrder = new[] { 7, 7, 5, 4, 3, 2, 1, 0 };
            Assert.Equal(".LLLL...", LoadedCopy(4));
            filter.FiringOrder = null;
            // FirstChamber 10 wraps to 2 on eight chambers, so chambers 2 to 5 are loaded.
            filter.FirstChamber = 10;
            Assert.Equal("..LLLL..", LoadedCopy(4));
            // -1 wraps to 7, so chambers 7, 0, 1 and 2 are loaded.
            filter.FirstChamber = -1;
            Assert.Equal("LLL....L", LoadedCopy(4));
        }

        /// <summary>A spawn-locked gun holding this many unspent rounds, and what its copy loads.</summary>
        string LoadedCopy(int unspent)
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            FVRFireArmChamber[] c = Chambers(gun);
            // Every chamber from index unspent onward is marked spent, leaving the first unspent
            // chambers loaded.
            for (int i = unspent; i < c.Length; i++) c[i].GetRound().IsSpent = true;
            gun.m_isSpawnLock = true;
            // The gun stays locked for 0.1 s before the copy so that the filter has recorded its
            // state.
            Play(0.1f);
            var copy = gun.DuplicateFromSpawnLock(P.RightHand).GetComponent<SWAS_TacticalRevolver>();
            Play(0.1f);
            string states = States(copy);
            // Both guns are destroyed and a frame is stepped so they do not linger into the next
            // call in the same test.
            Object.Destroy(gun.gameObject);
            Object.Destroy(copy.gameObject);
            Engine.Step(Frame);
            return states;
        }

        [Fact]
        public void RememberedPatternRules()
        {
            // A round the game already put in the copy is taken out where the pattern says empty.
            Chambers(P.Revolver)[0].SetRound(Object.Instantiate(P.KeyRound), false);
            // The prefab's chamber 0 already holds a key round, yet the copy shows .LLLLLL.:
            // chamber 0 is emptied to match six rounds placed from chamber 1.
            Assert.Equal(".LLLLLL.", LoadedCopy(6));
            Chambers(P.Revolver)[0].SetRound(null, false);

            // Unlocked again: the pattern is dropped and a copy loads every chamber.
            SWAS_TacticalRevolver gun = SpawnGun();
            gun.Fire(Chambers(gun)[1]);
            gun.m_isSpawnLock = true;
            Play(0.1f);
            gun.m_isSpawnLock = false;
            Play(0.1f);
            var copy = gun.DuplicateFromSpawnLock(P.RightHand).GetComponent<SWAS_TacticalRevolver>();
            Play(0.1f);
            Assert.Equal("LLLLLLLL", States(copy));

            // A copy with another number of chambers loads every chamber.
            gun.m_isSpawnLock = true;
            Play(0.1f);
            // The ninth chamber is added to the prefab after the pattern for eight was recorded,
            // so the nine-chamber copy loads all nine.
            FVRFireArmChamber extra = new GameObject("Chamber_8").AddComponent<FVRFireArmChamber>();
            extra.transform.SetParent(Chambers(P.Revolver)[0].transform.parent, false);
            extra.RoundType = FireArmRoundType.Key;
            copy = gun.DuplicateFromSpawnLock(P.RightHand).GetComponent<SWAS_TacticalRevolver>();
            Play(0.1f);
            Assert.Equal("LLLLLLLLL", States(copy));
        }

        [Fact]
        public void Job7_DroppedGunThatIsNotFullyLoadedIsDestroyed()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            gun.Fire(Chambers(gun)[1]);
            // With one chamber fired, the dropped gun still exists at 7 s and is gone by 8.5 s.
            Play(7f);
            Assert.True(gun != null);
            Play(1.5f);
            Assert.True(gun == null);
        }

        [Fact]
        public void DespawnTimerIsResetByHandOrSlotAndNeverRunsWhenFull()
        {
            // full is never fired, while held and slotted each lose one round at the start.
            SWAS_TacticalRevolver full = SpawnGun();
            SWAS_TacticalRevolver held = SpawnGun();
            SWAS_TacticalRevolver slotted = SpawnGun();
            held.Fire(Chambers(held)[1]);
            slotted.Fire(Chambers(slotted)[1]);
            Play(6.5f);
            held.m_hand = P.RightHand;
            slotted.m_quickbeltSlot = P.Slot;
            // Hand and slot are held for 0.5 s from 6.5 s and then released. Both guns are still
            // present 4.5 s after release and gone one second later.
            Play(0.5f);
            held.m_hand = null;
            slotted.m_quickbeltSlot = null;
            Play(4.5f);
            Assert.True(held != null && slotted != null);
            Play(1f);
            Assert.True(held == null && slotted == null);
            // The fully loaded gun still exists after 32.5 s in all.
            Play(20f);
            Assert.True(full != null);
        }

        [Fact]
        public void Job8_GravityIsTurnedOffWhileHeld()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            Rigidbody rb = gun.GetComponent<Rigidbody>();
            Assert.True(rb.useGravity);
            // Setting m_hand and stepping one frame is enough to switch gravity off.
            gun.m_hand = P.RightHand;
            Engine.Step(Frame);
            Assert.False(rb.useGravity);
            // Dropped, it falls again.
            gun.m_hand = null;
            Engine.Step(Frame);
            Assert.True(rb.useGravity);
        }
    }
}
