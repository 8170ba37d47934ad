using System;
using System.Linq;
using FistVR;
using SWAS.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SWAS.Tests
{
    /// <summary>Each test gets a fresh scene with the start's prefabs and range.</summary>
    public abstract class SceneTest : IDisposable
    {
        protected const float Frame = Prefabs.FrameTime;
        protected readonly Prefabs P;

        protected SceneTest()
        {
            Engine.UnloadScene();
            P = Prefabs.Build();
        }

        public void Dispose() => Engine.UnloadScene();

        protected static void Play(float seconds) => Prefabs.Play(seconds);

        /// <summary>A revolver spawned and given the frames to load its chambers.</summary>
        protected SWAS_TacticalRevolver SpawnGun()
        {
            SWAS_TacticalRevolver gun = UnityEngine.Object.Instantiate(P.Revolver);
            Play(0.1f);
            return gun;
        }

        /// <summary>The start's key projectile prefab's SWAS_Pierce; a test sets it before firing.</summary>
        protected SWAS_Pierce KeyPrefab => P.KeyProjectile.GetComponent<SWAS_Pierce>();

        /// <summary>Fires the key round in the first chamber of the firing order.</summary>
        protected static BallisticProjectile FireKey(FVRFireArm gun) => gun.Fire(Chambers(gun)[1]);

        protected static FVRFireArmChamber[] Chambers(Component gun) => gun.GetComponentsInChildren<FVRFireArmChamber>(true);

        /// <summary>One character a chamber in hierarchy order: '.' empty, 'L' loaded, 'S' spent.</summary>
        protected static string States(Component gun) =>
            string.Concat(Chambers(gun).Select(c => !c.IsFull ? "." : c.IsSpent ? "S" : "L"));

        protected static Collider Part(Component gun, string name) =>
            gun.GetComponentsInChildren<Collider>(true).First(c => c.name == name);
    }
}
