/*
 * Checks how an Actor's body answers to time and hits in a paused run: the hero's model scale and
 * eye height, turning toward a direction by a fraction, hit stun with an emissive flash that fades
 * to nothing, the head staying near rest, and each enemy kind's legs and the ghoul's arm moving.
 * Each test builds the run with Paused and then calls Tick itself, so only what the test ticks
 * advances. Bone finds a named transform under an actor, and Glow reads the flash from the skinned
 * renderer's property block.
 */
using System;
using Jalrotec;
using UnityEngine;
using Xunit;

namespace Jalrotec.Tests
{
    /// <summary>Actor, the body of the hero and the enemies: model, facing, hit stun and flash, procedural pose, head and eye.</summary>
    public class ActorTests
    {
        /// <summary>
        /// Starts a run on fresh save data, skips the intro and opening, then sets Paused, because
        /// these tests tick actors by hand.
        /// </summary>
        static Game Paused()
        {
            var g = Harness.Boot();
            g.Save = new SaveData(); g.StartRun(); g.FinishIntro(); g.CompleteOpening();
            g.Mode = GameMode.Paused;
            return g;
        }
        /// <summary>
        /// Array.Find gives null when no transform has the name. GetComponentsInChildren without
        /// true also skips inactive bones.
        /// </summary>
        static Transform Bone(Component actor, string name) => Array.Find(actor.GetComponentsInChildren<Transform>(), t => t.name == name);
        /// <summary>
        /// The flash is the brightest channel of _EmissionColor in the first skinned renderer's
        /// block, so 0 means no flash.
        /// </summary>
        static float Glow(Component actor)
        {
            var block = new MaterialPropertyBlock();
            actor.GetComponentInChildren<SkinnedMeshRenderer>().GetPropertyBlock(block);
            return block.GetColor("_EmissionColor").maxColorComponent;
        }

        [Fact]
        public void HeroModelFacesHitsFlashesAndRecoversWithItsHeadInLine()
        {
            var g = Paused();
            var hero = g.Hero;
            var model = hero.transform.Find(hero.Spec.Model);
            Assert.Equal(Vector3.one * 1.22f, model.localScale);
            Assert.True(hero.EyePosition.y > 1.5f && hero.EyePosition.y < 2.4f);
            hero.Face(Vector3.back, 1f);
            Assert.True(Vector3.Distance(hero.transform.forward, Vector3.back) < 1e-4f);
            hero.Face(Vector3.right, 0.5f);
            // Face with 0.5 turns halfway. From back to right is 90 degrees, so forward ends 45
            // degrees off back.
            Assert.Equal(45f, Vector3.Angle(hero.transform.forward, Vector3.back), 2);
            Assert.True(hero.HeadTwist < 1f && hero.HeadTilt < 1f);

            hero.TakeHit(10f, hero.Position + Vector3.right, true);
            Assert.True(hero.Stun > 0f);
            Assert.True(Glow(hero) > 0.5f);
            // 80 ticks of 10 ms make 0.8 s, enough for stun and flash to reach exactly zero.
            for (int i = 0; i < 80; i++) hero.Tick(new InputFrame(), 0.01f);
            Assert.Equal(0f, hero.Stun);
            Assert.Equal(0f, Glow(hero));
            Assert.True(hero.HeadTwist < 16f && hero.HeadTilt < 45f);
        }

        [Fact]
        public void EachEnemyKindWalksStrikesAndRecoilsThroughItsProceduralPose()
        {
            var g = Paused();
            g.Hero.transform.position = new Vector3(10f, 0f, 0f);
            foreach (EnemyKind kind in Enum.GetValues(typeof(EnemyKind)))
            {
                var enemy = g.Spawn(kind, new Vector3(16f, 0f, 0f));
                // The model is the actor's first child. The skeleton's model is named
                // BoneSkeleton, and every other kind's model is named after the kind.
                Assert.Equal(kind == EnemyKind.Skeleton ? "BoneSkeleton" : kind.ToString(), enemy.transform.GetChild(0).name);
                // A long cooldown keeps the enemy from starting an attack, so it only walks toward
                // the hero at x 10.
                enemy.Cooldown = 10f;
                var leg = Bone(enemy, "LegL");
                enemy.Tick(0.1f); var stride = leg.localRotation; enemy.Tick(0.1f);
                Assert.Equal(1f, enemy.WalkAmount);
                Assert.True(Quaternion.Angle(stride, leg.localRotation) > 0.5f, kind + " legs swing while walking");
                enemy.TakeHit(1f, false, enemy.Position + enemy.transform.forward * -1f);
                Assert.True(Glow(enemy) > 0.5f, kind + " flashes");
                for (int i = 0; i < 10; i++) enemy.Tick(0.1f);
                Assert.Equal(0f, Glow(enemy));
                Assert.Equal(0f, enemy.Stun);
                Assert.True(enemy.HeadTwist < 16f && enemy.HeadTilt < 45f);
            }
            var ghoul = g.Spawn(EnemyKind.Ghoul, g.Hero.Position + Vector3.right * 1.5f);
            var arm = Bone(ghoul, "ArmR");
            ghoul.Tick(0.01f); var rest = arm.localRotation;
            ghoul.Cooldown = 0f;
            // Waits up to 400 ticks of 20 ms (8 s) and stops at the first tick where the strike
            // pose has begun.
            for (int i = 0; i < 400 && ghoul.AttackPose <= 0f; i++) ghoul.Tick(0.02f);
            Assert.True(ghoul.AttackPose > 0f);
            Assert.True(Quaternion.Angle(rest, arm.localRotation) > 20f, "the strike throws the arm");
            // Another 0.6 s lets the strike end and the pose fall back to 0.
            for (int i = 0; i < 30; i++) ghoul.Tick(0.02f);
            Assert.Equal(0f, ghoul.AttackPose);
        }
    }
}
