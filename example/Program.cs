/*
 * Runs one scripted session against the prefabs, printing what it observes after each scene. It
 * spawns the revolver, then steps frames through a fixed sequence: a two-handed hold with a recoil
 * kick, a key fired through the range, a plain round, a quickbelt stow, spawn-lock duplication
 * with an adapter and suppressor mounted, and dropping the copy. Every scene starts from the state
 * the one before left, such as which hand holds the gun and what the chambers hold. Behaviours run
 * only inside Engine.Step or Prefabs.Play, so each change is followed by at least one frame before
 * it is read, and Engine.Quit ends the session.
 */
using System.Collections.Generic;
using System.Linq;
using FistVR;
using UnityEngine;

namespace SWAS.Example
{
    /// <summary>Plays one session of the mod through the engine's frame loop, as the game would.</summary>
    public static class Program
    {
        static void Say(string line) => System.Console.WriteLine("== " + line);

        /// <summary>
        /// One character per chamber in hierarchy order: "." empty, "S" spent, "L" loaded. Eight
        /// loaded chambers with the second one fired read "LSLLLLLL".
        /// </summary>
        static string Chambers(FVRFireArm gun) => string.Concat(gun.GetComponentsInChildren<FVRFireArmChamber>(true)
            .Select(c => !c.IsFull ? "." : c.IsSpent ? "S" : "L"));

        public static void Main()
        {
            Prefabs p = Prefabs.Build();

            Say("spawn the revolver");
            SWAS_TacticalRevolver gun = Object.Instantiate(p.Revolver);
            // Six frames. Instantiate already woke the copy's behaviours, and their Start runs at
            // the beginning of the next Step.
            Prefabs.Play(0.1f);
            FVRFireArmChamber[] chambers = gun.GetComponentsInChildren<FVRFireArmChamber>(true);
            // First throws if no collider matches. The first Key_ collider is the blade on
            // Key_1_Swing, since the slides carry no collider.
            Collider frame = gun.GetComponentsInChildren<Collider>(true).First(c => c.name == "Frame");
            Collider blade = gun.GetComponentsInChildren<Collider>(true).First(c => c.name.StartsWith("Key_"));
            Rigidbody slide = gun.GetComponent<KeyRingController>().Slides[0];
            Say("chambers " + Chambers(gun) + "; frame and key ignore each other: " + Physics.GetIgnoreCollision(frame, blade)
                + "; key spin cap " + slide.maxAngularVelocity + ", slide inertia " + slide.inertiaTensor.ToString("F3"));

            Say("hold it two-handed and take a recoil kick");
            // Setting m_hand directly takes the place of a grab; the frames that follow let the
            // gun's behaviours react to it.
            gun.m_hand = p.RightHand;
            Prefabs.Play(0.3f);
            GameRecoil recoil = gun.GetComponent<GameRecoil>();
            recoil.Kick = 0.05f;
            // After a single frame, Written holds exactly this frame's eased pose plus the kick,
            // while Holder shows the pose once every behaviour has had its turn. Any difference
            // between the two comes from another behaviour.
            Engine.Step(Prefabs.FrameTime);
            Say("the game wrote z " + recoil.Written.z.ToString("F3") + ", damped to " + recoil.Holder.localPosition.z.ToString("F3")
                + "; gravity on the held gun: " + gun.GetComponent<Rigidbody>().useGravity);
            // Seen is what GameRecoil found in the holder at the start of its Update, that is, the
            // previous frame's final pose.
            Engine.Step(Prefabs.FrameTime);
            Say("next frame the game read its own write back: z " + recoil.Seen.z.ToString("F3"));

            Say("fire the key through the target and the walls");
            // Fires the second chamber; Fire returns null if that chamber is empty or spent.
            BallisticProjectile key = gun.Fire(chambers[1]);
            // Index 0 assumes the shot spawned at least one flash and one trail.
            SWAS_MuzzleFlash flash = Object.FindObjectsOfType<SWAS_MuzzleFlash>()[0];
            TrailRenderer trail = Object.FindObjectsOfType<TrailRenderer>()[0];
            Say("gun frame shielded on layer " + frame.gameObject.layer + "; the trail is detached: " + (trail.transform.parent == null));
            Engine.Step(Prefabs.FrameTime);
            Say("after a frame the flash light is at " + flash.FlashLight.intensity.ToString("F2") + "; the trail jitters near the key at "
                + trail.transform.position.ToString("F2") + ", width " + trail.widthMultiplier.ToString("F3"));
            // Thirty frames: at 120 units a second the key could cover 60 units, well past the
            // second wall at z 14.
            Prefabs.Play(0.5f);
            Say("frame back on layer " + frame.gameObject.layer + "; key gone: " + (key == null) + "; keyhole imprints "
                + Object.FindObjectsOfType<SWAS_KeyholeImprint>().Length + "; trail fading: " + (trail.GetComponent<SWAS_TrailFade>() != null)
                + "; flash light on: " + flash.FlashLight.enabled);
            // Another 120 frames pass before the check. Unity's overloaded == makes a destroyed
            // object compare equal to null.
            Prefabs.Play(2f);
            Say("flash gone: " + (flash == null) + ", trail gone: " + (trail == null));

            Say("a plain round is stopped by the gun's own barrel");
            // The key round is taken out and the plain round set in its place before the key round
            // is destroyed. Destroy is deferred until the end of a frame.
            FVRFireArmRound keyRound = chambers[2].GetRound();
            chambers[2].SetRound(Object.Instantiate(p.PlainRound), false);
            Object.Destroy(keyRound.gameObject);
            BallisticProjectile bullet = gun.Fire(chambers[2]);
            Prefabs.Play(0.1f);
            // m_lastColliderHit is the collider the bullet stopped on; the 0.1 s is six frames of
            // up to 5 units each.
            Say("the bullet flew on and stopped on " + bullet.m_lastColliderHit.name + " at " + bullet.transform.position.ToString("F2"));

            Say("into the quickbelt");
            gun.m_hand = null;
            gun.m_quickbeltSlot = p.Slot;
            // Tilting the gun 30 degrees about x while it sits in the slot makes the printed
            // direction show whether the keys hang with the gun or with gravity.
            gun.transform.rotation = Quaternion.Euler(-30f, 0f, 0f);
            Prefabs.Play(0.2f);
            Say("key bodies kinematic: " + slide.isKinematic + ", the gun tilted 30 degrees, the keys hang along "
                + slide.transform.TransformDirection(Vector3.down).ToString("F2"));
            // Rotation, slot and hand are restored before playing, so the gun is back in the right
            // hand.
            gun.transform.rotation = Quaternion.identity;
            gun.m_quickbeltSlot = null;
            gun.m_hand = p.RightHand;
            Prefabs.Play(0.2f);
            Say("out of it: kinematic " + slide.isKinematic);

            Say("spawn-lock it with an adapter and a suppressor mounted, and take a copy");
            FVRFireArmAttachment adapter = Object.Instantiate(p.Adapter);
            // The flag keys given here are the ones the copy's attachment is later expected to
            // carry.
            adapter.ConfigureFromFlagDic(new Dictionary<string, string> { { "GUID", "1f2e" }, { "QuickBeltSpecialStateEngaged", "True" }, { "Finish", "Matte" } });
            FVRFireArmAttachmentMount rail = gun.AttachmentMounts[0];
            // ScaleToMount runs against the rail's 1.2 scale before AttachToMount.
            adapter.ScaleToMount(rail);
            adapter.AttachToMount(rail, false);
            Suppressor suppressor = Object.Instantiate(p.Suppressor);
            suppressor.ConfigureFromFlagDic(new Dictionary<string, string> { { "GUID", "77ab" }, { "Baffles", "8" } });
            // The suppressor goes on the adapter's own mount, not on the rail, so it sits two
            // levels below the gun.
            suppressor.AttachToMount(adapter.AttachmentMounts[0], false);
            suppressor.AutoMountWell();
            gun.m_hand = null;
            gun.m_quickbeltSlot = p.Slot;
            // The spawn lock is set while the gun is in the quickbelt slot, and a frame passes
            // before DuplicateFromSpawnLock hands a copy to the left hand.
            gun.m_isSpawnLock = true;
            Prefabs.Play(0.1f);
            var copy = gun.DuplicateFromSpawnLock(p.LeftHand).GetComponent<SWAS_TacticalRevolver>();
            copy.m_hand = p.LeftHand;
            Prefabs.Play(0.1f);
            // Follows the copy's rail to its first attachment, then that attachment's mount to its
            // own first, which is the two-level chain built above.
            FVRFireArmAttachment copied = copy.AttachmentMounts[0].AttachmentsList[0];
            Say("locked gun " + Chambers(gun) + ", copy " + Chambers(copy) + "; copy carries " + copied.name + " with "
                + string.Join(",", copied.GetFlagDic().Keys) + ", which carries " + copied.AttachmentMounts[0].AttachmentsList[0].name);

            Say("drop the part-loaded copy");
            copy.m_hand = null;
            // Frames are stepped until the copy is destroyed or 20 s of game time, 1200 frames,
            // have passed; copy != null turns false once the copy is destroyed.
            float dropped = Time.time;
            while (copy != null && Time.time - dropped < 20f) Engine.Step(Prefabs.FrameTime);
            Say("the copy was removed " + (Time.time - dropped).ToString("F1") + " s after it was dropped");

            Say("quit");
            // Quit calls OnApplicationQuit on every live behaviour and then destroys every object.
            Engine.Quit();
        }
    }
}
