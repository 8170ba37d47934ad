/*
 * Follows a key round from the muzzle: the raycast shield over guns near the shot, the life of the
 * muzzle flash, and how SWAS_Pierce passes targets, its own gun and walls before it lands or
 * despawns. Fields on KeyPrefab or P.KeyProjectile are set before each shot. Shoot fires from a
 * fresh gun and waits 0.5 s before PierceCount, LandCollider and the other results are read. A
 * shielded collider sits on layer 2, Unity's built-in Ignore Raycast layer.
 */
using System.Linq;
using FistVR;
using SWAS.Example;
using UnityEngine;
using Xunit;

namespace SWAS.Tests
{
    /// <summary>The key projectile and what it leaves behind: jobs 3, 4, 10, 11, 12, 13 and 14.</summary>
    public class ProjectileTests : SceneTest
    {
        [Fact]
        public void Job3_ShieldHidesNearbyGunsFromRaycastsForFramesAndTime()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            SWAS_TacticalRevolver far = SpawnGun();
            // A second gun placed 3 m to the side stays on layer 0, so only guns near the shot are
            // shielded.
            far.transform.position = new Vector3(3f, 0f, 0f);
            Collider frame = Part(gun, "Frame"), blade = Part(gun, "Key_1_Swing");
            FireKey(gun);
            Assert.Equal(2, frame.gameObject.layer);
            Assert.Equal(2, blade.gameObject.layer);
            Assert.Equal(0, Part(far, "Frame").gameObject.layer);
            // A ray 0.5 m forward from the muzzle hits nothing while the shield is up.
            Assert.False(Physics.Raycast(gun.MuzzlePos.position, Vector3.forward, 0.5f));
            // Three frames after the shot the layer is still 2; on the fourth frame both colliders
            // are back on 0.
            for (int i = 0; i < 3; i++) Engine.Step(Frame);
            Assert.Equal(2, frame.gameObject.layer);
            Engine.Step(Frame);
            Assert.Equal(0, frame.gameObject.layer);
            Assert.Equal(0, blade.gameObject.layer);
        }

        [Fact]
        public void ShieldKeepsFirstSavedLayerAndLayersChangedMeanwhile()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            // A MinTime of 0.2 s keeps the shield up past its frame count. The second shot one
            // frame later extends it, the frame's layer changed to 5 in the meantime is kept as 5,
            // and the barrel returns to the 4 it had before the first shot.
            gun.GetComponent<SWAS_KeyCollisionFilter>().BulletShieldMinTime = 0.2f;
            Collider frame = Part(gun, "Frame"), barrel = Part(gun, "Barrel");
            barrel.gameObject.layer = 4;
            FireKey(gun);
            Engine.Step(Frame);
            gun.Fire(Chambers(gun)[2]);
            frame.gameObject.layer = 5;
            Play(0.15f);
            Assert.Equal(2, barrel.gameObject.layer);
            Play(0.1f);
            Assert.Equal(5, frame.gameObject.layer);
            Assert.Equal(4, barrel.gameObject.layer);
        }

        [Fact]
        public void Job4_MuzzleFlashFlickersDownThenGoesOutAndIsDestroyed()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            // The first frame's light is below LightPeak. By 0.2 s it is lower, at 0.4 s it is
            // off, and the object lasts past 2.1 s but not 2.3 s.
            FireKey(gun);
            SWAS_MuzzleFlash flash = Object.FindObjectsOfType<SWAS_MuzzleFlash>().Single();
            Engine.Step(Frame);
            float first = flash.FlashLight.intensity;
            Assert.InRange(first, 0.01f, flash.LightPeak);
            Play(0.2f);
            Assert.InRange(flash.FlashLight.intensity, 0.01f, first);
            Play(0.2f);
            Assert.False(flash.FlashLight.enabled);
            Play(1.7f);
            Assert.True(flash != null);
            Play(0.2f);
            Assert.True(flash == null);
        }

        [Fact]
        public void WithoutFlashPrefabOnlyTheShieldRuns()
        {
            // With no FlashPrefab no flash is spawned, yet the frame still moves to layer 2.
            P.KeyProjectile.GetComponent<SWAS_FlashOnFire>().FlashPrefab = null;
            SWAS_TacticalRevolver gun = SpawnGun();
            FireKey(gun);
            Assert.Empty(Object.FindObjectsOfType<SWAS_MuzzleFlash>());
            Assert.Equal(2, Part(gun, "Frame").gameObject.layer);
        }

        [Fact]
        public void Job10_KeyPiercesTargetPhasesWallsAndDespawnsLeavingTheMap()
        {
            // DamageRetained 0.5 halves both mass and air drag on the one pierce through the
            // target, and by 0.04 s the key is already past z 3.05.
            KeyPrefab.DamageRetained = 0.5f;
            SWAS_TacticalRevolver gun = SpawnGun();
            SWAS_Pierce key = FireKey(gun).GetComponent<SWAS_Pierce>();
            BallisticProjectile bp = key.GetComponent<BallisticProjectile>();
            float mass = bp.Mass, drag = bp.AirDragMultiplier;
            Play(0.04f);
            Assert.Equal(1, key.PierceCount);
            Assert.Equal(mass * 0.5f, bp.Mass, 5);
            Assert.Equal(drag * 0.5f, bp.AirDragMultiplier, 5);
            Assert.True(bp.transform.position.z > 3.05f);
            // By about 0.54 s the key has phased through two walls with no further pierce and has
            // despawned, destroying the component.
            Play(0.5f);
            Assert.Equal(2, key.WallPhases);
            Assert.Equal(1, key.PierceCount);
            Assert.True(key.Despawned);
            Assert.True(key == null);
        }

        /// <summary>
        /// Fires from a fresh gun and gives the key 0.5 s to land, pierce or despawn.
        /// </summary>
        SWAS_Pierce Shoot()
        {
            SWAS_Pierce key = FireKey(SpawnGun()).GetComponent<SWAS_Pierce>();
            Play(0.5f);
            return key;
        }

        [Fact]
        public void PierceLimits()
        {
            // With MaxPierces 0 the key lands on the target, which does not count as a wall.
            KeyPrefab.MaxPierces = 0;
            SWAS_Pierce key = Shoot();
            Assert.True(key.IsLanded);
            Assert.Equal("Target", key.LandCollider.name);
            Assert.False(key.LandedOnWall);

            // With solid walls the key pierces the target once and lands on Wall_1.
            KeyPrefab.MaxPierces = 10;
            KeyPrefab.PhaseThroughWalls = false;
            key = Shoot();
            Assert.Equal("Wall_1", key.LandCollider.name);
            Assert.True(key.LandedOnWall);
            Assert.Equal(1, key.PierceCount);

            KeyPrefab.PhaseThroughWalls = true;
            // With one wall phase allowed, the key passes Wall_1 and lands on Wall_2.
            KeyPrefab.MaxWallPhases = 1;
            key = Shoot();
            Assert.Equal("Wall_2", key.LandCollider.name);
        }

        [Fact]
        public void WhatCountsAsAWall()
        {
            KeyPrefab.MaxPierces = 0;
            KeyPrefab.PhaseThroughWalls = false;
            // The wall layer wins over IFVRDamageable.
            P.Target.layer = 19;
            Assert.True(Shoot().LandedOnWall);
            P.Target.layer = 0;
            // Without IFVRDamageable, a kinematic body or none is scenery, a moving one is pierced.
            Object.Destroy(P.Target.GetComponent<DamageableTarget>());
            Engine.Step(Frame);
            Assert.True(Shoot().LandedOnWall);
            P.Target.GetComponent<Rigidbody>().isKinematic = false;
            Assert.False(Shoot().LandedOnWall);
            Object.Destroy(P.Target.GetComponent<Rigidbody>());
            Engine.Step(Frame);
            Assert.True(Shoot().LandedOnWall);
        }

        [Fact]
        public void OwnGunIsPassedWithoutCountingUpToMaxSelfHits()
        {
            // Without SWAS_FlashOnFire the shield does not run, so the key meets its own gun's
            // colliders.
            Object.Destroy(P.KeyProjectile.GetComponent<SWAS_FlashOnFire>());
            Engine.Step(Frame);
            KeyPrefab.MaxPierces = 0;
            SWAS_Pierce key = Shoot();
            Assert.Equal("Target", key.LandCollider.name);
            // It passes the gun, reaches the Target and still has PierceCount 0, so passing its
            // own gun is not counted as a pierce.
            Assert.Equal(0, key.PierceCount);

            // With MaxSelfHits 0 the key stops on its own Barrel.
            KeyPrefab.MaxSelfHits = 0;
            key = Shoot();
            Assert.Equal("Barrel", key.LandCollider.name);
        }

        [Fact]
        public void AfterAWallTheKeyDespawnsPastMaxTotalRangeOrVoidDepth()
        {
            // Wall_2 is moved to z 100 and widened to 6 by 40 m, so the key needs a long flight
            // after Wall_1 to reach it.
            P.Walls[1].transform.position = new Vector3(0f, 0f, 100f);
            P.Walls[1].GetComponent<BoxCollider>().size = new Vector3(6f, 40f, 0.3f);
            // A MaxTotalRange of 20 despawns the key after Wall_1, before it reaches Wall_2.
            KeyPrefab.MaxTotalRange = 20f;
            SWAS_Pierce key = Shoot();
            Assert.True(key.Despawned);
            Assert.Equal(1, key.WallPhases);

            KeyPrefab.MaxTotalRange = 800f;
            // A VoidDepth of 0.2 also despawns it after one phase.
            KeyPrefab.VoidDepth = 0.2f;
            key = Shoot();
            Assert.True(key.Despawned);
            Assert.Equal(1, key.WallPhases);

            // With VoidDepth 250 and range 800 the key is still in play after 0.5 s, with one
            // phase counted.
            KeyPrefab.VoidDepth = 250f;
            key = Shoot();
            Assert.False(key.Despawned);
            Assert.Equal(1, key.WallPhases);
        }
    }
}
