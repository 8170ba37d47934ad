/*
 * Checks the effects a fired key leaves in the scene: the keyhole imprint on what it hits, and the
 * trail and spark particles that leave the key when it lands and then fade. Each test sets fields
 * on the shared KeyPrefab before firing, advances the scene with Play or Engine.Step, and then
 * finds the spawned objects with FindObjectsOfType. The quit test sets a private static flag on
 * SWAS_TrailLanding, so it clears that flag by reflection in a finally block to keep later tests
 * from inheriting it.
 */
using System.Linq;
using FistVR;
using UnityEngine;
using Xunit;

namespace SWAS.Tests
{
    /// <summary>What the key leaves behind: jobs 11, 12, 13 and 14.</summary>
    public class EffectsTests : SceneTest
    {
        [Fact]
        public void Job11_ImprintSitsOnTheTargetAndCoolsAndFadesOverItsLifetime()
        {
            // With no pierces allowed the key stops at the target, so exactly one imprint exists
            // and Single can find it.
            KeyPrefab.MaxPierces = 0;
            KeyPrefab.ImprintLifetime = 2f;
            FireKey(SpawnGun());
            Play(0.2f);
            SWAS_KeyholeImprint imprint = Object.FindObjectsOfType<SWAS_KeyholeImprint>().Single();
            // The imprint sits at z 2.94 to three decimals, and a dot product above 0.999 means it
            // faces +z within about 2.6 degrees.
            Assert.Equal(2.94f, imprint.transform.position.z, 3);
            Assert.True(Vector3.Dot(imprint.transform.forward, Vector3.forward) > 0.999f);
            Assert.Same(P.Target.transform, imprint.transform.parent);
            Mesh mesh = imprint.GetComponent<MeshFilter>().sharedMesh;
            // At this point 0.8 s of the 2 s lifetime have passed, so the vertex colour must be
            // part faded and its green must lie strictly between CoolColor and HotColor, with 0.01
            // margins that rule out either end.
            Play(0.6f);
            Color c = mesh.colors[0];
            Assert.InRange(c.a, 0.05f, 0.99f);
            Assert.InRange(c.g, imprint.CoolColor.g + 0.01f, imprint.HotColor.g - 0.01f);
            // 0.2 + 0.6 + 1.3 = 2.1 s is past the lifetime, so both the imprint and its mesh are
            // destroyed and compare equal to null.
            Play(1.3f);
            Assert.True(imprint == null);
            Assert.True(mesh == null);
        }

        [Fact]
        public void ImprintRules()
        {
            // Entry imprints on the target and both walls; with ImprintOnExit, exit ones too.
            FireKey(SpawnGun());
            Play(0.5f);
            // One shot leaves three imprints: one on the target and one on each of the two walls.
            Assert.Equal(3, Object.FindObjectsOfType<SWAS_KeyholeImprint>().Length);
            KeyPrefab.ImprintOnExit = true;
            FireKey(SpawnGun());
            Play(0.5f);
            // The second shot adds six more, an entry and an exit on each of the three surfaces,
            // giving 3 + 6 = 9.
            Assert.Equal(9, Object.FindObjectsOfType<SWAS_KeyholeImprint>().Length);

            // Never more than 24 alive, oldest removed first.
            SWAS_KeyholeImprint[] old = Object.FindObjectsOfType<SWAS_KeyholeImprint>();
            // 9 + 20 = 29 imprints are spawned, so a cap of 24 removes 5; the Take(5) and Skip(5)
            // checks treat the order FindObjectsOfType returns as oldest first.
            for (int i = 0; i < 20; i++)
                SWAS_KeyholeImprint.Spawn(KeyPrefab.ImprintMaterial, 0.1f, 8f, new Vector3(i, 5f, 0f), Vector3.up, Vector3.forward, null);
            // One frame is stepped before counting because Unity destroys objects at the end of a
            // frame.
            Engine.Step(Frame);
            Assert.Equal(24, Object.FindObjectsOfType<SWAS_KeyholeImprint>().Length);
            Assert.All(old.Take(5), im => Assert.True(im == null));
            Assert.All(old.Skip(5), im => Assert.True(im != null));

            // A stretched body gets no imprint child; no material, no imprint.
            P.Target.transform.localScale = new Vector3(1f, 2f, 1f);
            // MaxPierces 0 keeps the key on the stretched target, so the newest imprint is the one
            // on that body.
            KeyPrefab.MaxPierces = 0;
            KeyPrefab.ImprintOnExit = false;
            FireKey(SpawnGun());
            Play(0.2f);
            Assert.Null(Object.FindObjectsOfType<SWAS_KeyholeImprint>().Last().transform.parent);
            KeyPrefab.ImprintMaterial = null;
            // The count is taken before the shot with no material, so it can show that the shot
            // adds nothing.
            int before = Object.FindObjectsOfType<SWAS_KeyholeImprint>().Length;
            FireKey(SpawnGun());
            Play(0.2f);
            Assert.Equal(before, Object.FindObjectsOfType<SWAS_KeyholeImprint>().Length);
            Assert.Null(SWAS_KeyholeImprint.Spawn(null, 0.1f, 8f, Vector3.zero, Vector3.up, Vector3.forward, null));
        }

        [Fact]
        public void Job12_TrailAndParticlesAreHandedOverWhenTheKeyLands()
        {
            KeyPrefab.MaxPierces = 0;
            // MaxPierces 0 makes the key land on the target within the first 0.3 s.
            BallisticProjectile key = FireKey(SpawnGun());
            TrailRenderer trail = Object.FindObjectsOfType<TrailRenderer>().Single();
            ParticleSystem sparks = Object.FindObjectsOfType<ParticleSystem>().Single();
            SWAS_TrailJitter jitter = trail.GetComponent<SWAS_TrailJitter>();
            // Trail and sparks start with no parent; the jitter's Follow is what ties the trail to
            // the key.
            Assert.Null(trail.transform.parent);
            Assert.Null(sparks.transform.parent);
            Assert.Same(key.transform, jitter.Follow);
            Engine.Step(Frame);
            // After one frame the sparks have been moved to the key's z, equal to four decimals.
            Assert.Equal(key.transform.position.z, sparks.transform.position.z, 4);

            Play(0.3f);
            // Once the key has landed, the jitter is off, a SWAS_TrailFade has been added to the
            // trail, and the sparks have stopped emitting.
            Assert.False(jitter.enabled);
            Assert.NotNull(trail.GetComponent<SWAS_TrailFade>());
            Assert.False(sparks.isEmitting);
            // At 0.7 s both objects still exist; by 1.0 s both are gone.
            Play(0.4f);
            Assert.True(trail != null && sparks != null);
            Play(0.3f);
            Assert.True(trail == null && sparks == null);
        }

        [Fact]
        public void TrailHandOverWithoutPierceOnDestroyAndNotOnQuit()
        {
            // Without an enabled SWAS_Pierce, a key that stopped moving has landed.
            KeyPrefab.enabled = false;
            FireKey(SpawnGun());
            Play(0.3f);
            Assert.False(Object.FindObjectsOfType<ParticleSystem>().Single().isEmitting);
            KeyPrefab.enabled = true;

            // A key destroyed in flight still hands over.
            BallisticProjectile key = FireKey(SpawnGun());
            // Last picks the sparks of the newest key, because the first shot's sparks may still
            // be in the scene.
            ParticleSystem sparks = Object.FindObjectsOfType<ParticleSystem>().Last();
            Engine.Step(Frame);
            // The key is destroyed after one frame in flight, and its sparks still stop emitting.
            Object.Destroy(key.gameObject);
            Engine.Step(Frame);
            Assert.False(sparks.isEmitting);

            // When the application quits, nothing is handed over.
            FireKey(SpawnGun());
            sparks = Object.FindObjectsOfType<ParticleSystem>().Last();
            Engine.Step(Frame);
            try
            {
                Engine.Quit();
                // Once Engine.Quit has run, the sparks keep emitting because no hand-over happens.
                Assert.True(sparks.isEmitting);
            }
            finally
            {
                // A new run of the application starts with its statics fresh.
                typeof(SWAS_TrailLanding).GetField("_quitting", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
            }
        }

        [Fact]
        public void Job13_TrailFadeCoolsThinsAndDestroysTheTrail()
        {
            var go = new GameObject("Trail");
            TrailRenderer trail = go.AddComponent<TrailRenderer>();
            // A width of 2 is the base that the fade scales down from.
            trail.widthMultiplier = 2f;
            SWAS_TrailFade fade = go.AddComponent<SWAS_TrailFade>();
            fade.Duration = 1f;
            // At half of the 1 s duration, alpha is between 0.05 and 0.3, green equals a 0.7 blend
            // from white to CoolColor, and width is 2 times halfway from 1 to EndWidth.
            Play(0.5f);
            Gradient g = trail.colorGradient;
            Assert.InRange(g.alphaKeys[0].alpha, 0.05f, 0.3f);
            Assert.Equal(Color.Lerp(Color.white, fade.CoolColor, 0.7f).g, g.colorKeys[0].color.g, 2);
            Assert.Equal(2f * Mathf.Lerp(1f, fade.EndWidth, 0.5f), trail.widthMultiplier, 2);
            // 0.5 + 0.55 = 1.05 s is past the duration, and the whole GameObject is destroyed, not
            // only the component.
            Play(0.55f);
            Assert.True(go == null);

            // With no TrailRenderer on its object, the fade disables itself.
            SWAS_TrailFade alone = new GameObject("NoTrail").AddComponent<SWAS_TrailFade>();
            Assert.False(alone.enabled);
        }

        [Fact]
        public void Job14_TrailJitterWobblesAroundFollowAndFlutters()
        {
            Transform follow = new GameObject("Key").transform;
            follow.position = new Vector3(1f, 2f, 3f);
            var go = new GameObject("Trail");
            go.AddComponent<TrailRenderer>();
            SWAS_TrailJitter jitter = go.AddComponent<SWAS_TrailJitter>();
            jitter.Follow = follow;
            var seen = new System.Collections.Generic.HashSet<float>();
            // Over 30 frames the offset from Follow stays within Amplitude on x and y and at zero
            // on z, and the width stays within WidthFlutter of 1.
            for (int i = 0; i < 30; i++)
            {
                Engine.Step(Frame);
                Vector3 offset = go.transform.position - follow.position;
                Assert.InRange(offset.x, -jitter.Amplitude, jitter.Amplitude);
                Assert.InRange(offset.y, -jitter.Amplitude, jitter.Amplitude);
                Assert.Equal(0f, offset.z, 5);
                Assert.InRange(jitter.Trail.widthMultiplier, 1f - jitter.WidthFlutter, 1f + jitter.WidthFlutter);
                seen.Add(offset.x);
            }
            // More than 20 distinct x offsets in 30 frames shows the wobble changes on nearly
            // every frame instead of holding still.
            Assert.True(seen.Count > 20);
            // With Follow cleared, the trail's local offset stays within 1.5 times Amplitude.
            jitter.Follow = null;
            Engine.Step(Frame);
            Assert.InRange(go.transform.localPosition.magnitude, 0f, jitter.Amplitude * 1.5f);
        }
    }
}
