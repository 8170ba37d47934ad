/*
 * Covers spawn-lock copies that carry their attachments, the key ring in and out of the quickbelt,
 * and two-hand recoil damping. Mount builds an attachment from a prefab, sets its flags, scales it
 * and attaches it; the tests nest these calls to build an adapter holding a suppressor. Position
 * checks compare points in each gun's local space with Near, so a rotated original can be matched
 * against its copy. The two-hand tests move P.LeftHand and read TwoHandStabilizer and GameRecoil
 * after a few frames.
 */
using System.Collections.Generic;
using System.Linq;
using FistVR;
using SWAS.Example;
using UnityEngine;
using Xunit;

namespace SWAS.Tests
{
    /// <summary>Spawn-lock copies, the key ring and two hands: jobs 9, 15 and 16.</summary>
    public class HandlingTests : SceneTest
    {
        /// <summary>
        /// Equal within 0.1 mm.
        /// </summary>
        static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 1e-4f;

        FVRFireArmAttachment Mount(FVRFireArmAttachment prefab, FVRFireArmAttachmentMount on, params string[] flags)
        {
            FVRFireArmAttachment a = Object.Instantiate(prefab);
            // Each flag becomes a dictionary key with the value x; only the keys are checked
            // later.
            a.ConfigureFromFlagDic(flags.ToDictionary(f => f, f => "x"));
            a.ScaleToMount(on);
            a.AttachToMount(on, false);
            return a;
        }

        [Fact]
        public void Job9_AttachmentsFollowASpawnLockCopy()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            // The original is turned 90 degrees, so positions can only match in each gun's local
            // space.
            gun.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            FVRFireArmAttachmentMount rail = gun.AttachmentMounts[0];
            // The adapter carries GUID and QuickBeltSpecialStateEngaged along with Finish; on the
            // copy only Finish remains, and the original's flags are unchanged.
            FVRFireArmAttachment adapter = Mount(P.Adapter, rail, "GUID", "QuickBeltSpecialStateEngaged", "Finish");
            adapter.transform.localPosition = new Vector3(0f, 0f, 0.02f);
            FVRFireArmAttachment suppressor = Mount(P.Suppressor, adapter.AttachmentMounts[0], "GUID", "Baffles");
            suppressor.transform.localPosition = new Vector3(0f, 0.01f, 0f);

            var copy = gun.DuplicateFromSpawnLock(P.RightHand).GetComponent<SWAS_TacticalRevolver>();

            FVRFireArmAttachmentMount copyRail = copy.AttachmentMounts[0];
            FVRFireArmAttachment a = copyRail.AttachmentsList.Single();
            Assert.Same(copyRail.transform, a.transform.parent);
            Assert.Equal(new[] { "Finish" }, a.GetFlagDic().Keys);
            // The copied adapter has a lossy scale of 1.2 here, against 1 when the prefab's mount
            // has CanRescale off.
            Assert.Equal(1.2f, a.transform.lossyScale.x, 4);
            Assert.True(Near(gun.transform.InverseTransformPoint(adapter.transform.position), copy.transform.InverseTransformPoint(a.transform.position)));
            FVRFireArmAttachment s = a.AttachmentMounts[0].AttachmentsList.Single();
            // The nested attachment comes back as a Suppressor placed at its mount's position, so
            // the original's 1 cm offset is not kept, unlike the adapter's offset.
            Assert.IsType<Suppressor>(s);
            Assert.Equal(new[] { "Baffles" }, s.GetFlagDic().Keys);
            Assert.True(Near(a.AttachmentMounts[0].transform.position, s.transform.position));
            Assert.Equal(new[] { "GUID", "QuickBeltSpecialStateEngaged", "Finish" }, adapter.GetFlagDic().Keys);
        }

        [Fact]
        public void AttachmentCopyRules()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            FVRFireArmAttachmentMount rail = gun.AttachmentMounts[0];
            // One that cannot be spawned is skipped and the copy still comes back with the rest.
            FVRFireArmAttachment broken = Mount(P.Adapter, rail);
            // Without an ObjectWrapper this adapter cannot be spawned, so the copy carries only
            // the second one.
            broken.ObjectWrapper = null;
            Mount(P.Adapter, rail);
            P.Revolver.AttachmentMounts[0].CanRescale = false;
            GameObject copy = gun.DuplicateFromSpawnLock(P.RightHand);
            FVRFireArmAttachment a = copy.GetComponent<FVRPhysicalObject>().AttachmentMounts[0].AttachmentsList.Single();
            Assert.Equal(1f, a.transform.lossyScale.x, 4);

            // Mounts at the same path pair in order, an empty one too.
            var twin = new GameObject("Rail").AddComponent<FVRFireArmAttachmentMount>();
            // The extra mount sits at the same path as the first, and the adapter on mount 1 comes
            // back on mount 1 while mount 0 stays empty.
            twin.transform.SetParent(P.Revolver.transform, false);
            twin.Parent = twin.MyObject = P.Revolver;
            P.Revolver.AttachmentMounts.Add(twin);
            gun = SpawnGun();
            Mount(P.Adapter, gun.AttachmentMounts[1]);
            List<FVRFireArmAttachmentMount> mounts = gun.DuplicateFromSpawnLock(P.RightHand).GetComponent<FVRPhysicalObject>().AttachmentMounts;
            Assert.Empty(mounts[0].AttachmentsList);
            Assert.Single(mounts[1].AttachmentsList);
        }

        [Fact]
        public void Job15_KeysHangStraightDownAndStillInTheQuickbeltAndSwingFreeOutside()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            KeyRingController ring = gun.GetComponent<KeyRingController>();
            // Keys ignore the ring colliders but still collide with SolidColliders.
            Assert.True(Physics.GetIgnoreCollision(ring.KeyColliders[0], ring.RingColliders[0]));
            Assert.False(Physics.GetIgnoreCollision(ring.KeyColliders[0], ring.SolidColliders[1]));

            gun.m_quickbeltSlot = P.Slot;
            // In a slot and tilted 30 degrees, every key body turns kinematic and slide 1 is posed
            // so its down points at world down.
            gun.transform.rotation = Quaternion.Euler(-30f, 0f, 0f);
            Play(0.1f);
            Assert.All(ring.Slides.Concat(ring.Swings), b => Assert.True(b.isKinematic));
            Assert.True(Near(Vector3.down, ring.Slides[1].transform.TransformDirection(Vector3.down)));

            // At a 90 degree tilt the pose is clamped to 60 degrees about x, and the angular
            // velocity set just before has no effect.
            gun.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            ring.Slides[1].angularVelocity = Vector3.one;
            Play(0.1f);
            Quaternion limit = Quaternion.Euler(60f, 0f, 0f), pose = ring.Slides[1].transform.localRotation;
            Assert.Equal(limit.x, pose.x, 4);
            Assert.Equal(limit.w, pose.w, 4);

            // Out of the slot the bodies are dynamic again and the slide's angular velocity is
            // zero.
            gun.m_quickbeltSlot = null;
            Play(0.1f);
            Assert.False(ring.Slides[1].isKinematic);
            Assert.False(ring.Swings[1].isKinematic);
            Assert.Equal(Vector3.zero.sqrMagnitude, ring.Slides[1].angularVelocity.sqrMagnitude);
        }

        [Fact]
        public void Job16_TwoHandsDampTheRecoilAndTheGameSeesItsRawPose()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            gun.m_hand = P.RightHand;
            // Only the right hand is set, yet after 0.3 s the stabilizer reports two hands, so the
            // left hand's starting place already counts.
            Play(0.3f);
            Assert.True(gun.GetComponent<TwoHandStabilizer>().IsTwoHanded);
            GameRecoil recoil = gun.GetComponent<GameRecoil>();
            // With a 0.05 kick the game writes -0.05 on z while the holder moves only -0.02, and
            // on the next frame the game reads back its own -0.05.
            recoil.Kick = 0.05f;
            Engine.Step(Frame);
            Assert.Equal(-0.05f, recoil.Written.z, 4);
            Assert.Equal(-0.02f, recoil.Holder.localPosition.z, 4);
            Engine.Step(Frame);
            Assert.Equal(-0.05f, recoil.Seen.z, 4);
        }

        [Fact]
        public void TwoHandDetection()
        {
            SWAS_TacticalRevolver gun = SpawnGun();
            TwoHandStabilizer stabilizer = gun.GetComponent<TwoHandStabilizer>();
            gun.m_hand = P.RightHand;
            // Moves the left hand 5 cm below the axis at the given z, waits 0.3 s and returns the
            // flag; each call starts from the state the previous call left.
            bool At(float z)
            {
                P.LeftHand.transform.position = new Vector3(0f, -0.05f, z);
                Play(0.3f);
                return stabilizer.IsTwoHanded;
            }
            // Hysteresis: 0.2 m apart is too far to join, but close enough to stay together.
            Assert.False(At(0.2f));
            Assert.True(At(0.12f));
            Assert.True(At(0.2f));
            Assert.False(At(0.25f));

            // The alternate grip, or holding part of this gun, counts at any distance.
            gun.AltGrip = new GameObject("AltGrip").AddComponent<FVRAlternateGrip>();
            Assert.True(At(1f));
            gun.AltGrip = null;
            P.LeftHand.CurrentInteractable = gun;
            Assert.True(At(1f));
            // Holding something else does not, even close by.
            P.LeftHand.CurrentInteractable = new GameObject("Other").AddComponent<FVRPhysicalObject>();
            // A different object held close by does not make the gun two-handed.
            Assert.False(At(0.12f));
        }
    }
}
