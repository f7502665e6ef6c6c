/*
 * Drives whole runs through key presses on a freshly booted scene and checks modes, narration
 * position, screen text and saved state for the prologue, the arrival scene, the pause menu,
 * death, the ending and the shop. StartRun and Playing are the shared entry points. Each Boot
 * deletes the scratch save file, so nothing carries between tests except the JSON a test seeds.
 */
using Jalrotec;
using UnityEngine;
using Xunit;

namespace Jalrotec.Tests
{
    /// <summary>Prologue, opening, pause, death, victory and the HUD, through the keyboard.</summary>
    public class FlowTests
    {
        /// <summary>
        /// Three enters walk the title through its fighter and night steps and start the run.
        /// Without a saved introSeen this lands on the prologue; with it, on the arrival scene.
        /// </summary>
        static Game StartRun(string saved = null)
        {
            var g = Harness.Boot(saved);
            Harness.Press("enter"); Harness.Press("enter"); Harness.Press("enter");
            return g;
        }
        static Game Playing()
        {
            // introSeen bypasses the prologue. The 0.4 s wait matters because enter is ignored at
            // the very start of the arrival scene. After the skip the hero stands at (1, 0, 0).
            var g = StartRun("{\"introSeen\":true,\"autoSkip\":true}");
            Harness.Seconds(0.4f); Harness.Press("enter");
            Assert.Equal(GameMode.Playing, g.Mode);
            return g;
        }

        [Fact]
        public void PrologueTurnsPagesInStepWithNarrationAndHoldingEscapeSkipsIt()
        {
            var g = StartRun();
            Assert.Equal(GameMode.Prologue, g.Mode);
            Assert.Contains(GameData.PrologueTitles[0], Screen.Text);
            Assert.Equal((StoryVoice.Prologue, 0), (g.Sound.NarrationSection, g.Sound.NarrationIndex));
            // The first press does not turn the page: it fast-forwards page 0 so its timer reaches
            // at least 3.5 s. Only the second press turns to page 1, and narration moves to index
            // 1 with it.
            Harness.Press("j");
            Assert.Equal(0, g.IntroPage);
            Assert.True(g.IntroTime >= 3.5f);
            Harness.Press("j");
            Assert.Equal(1, g.IntroPage);
            Assert.Equal(1, g.Sound.NarrationIndex);
            // Escape must be held: 1.2 s is not enough, but after 1.7 s in total and a release,
            // the opening starts and introSeen is written to the save.
            Input.Type("escape"); Harness.Seconds(1.2f);
            Assert.Equal(GameMode.Prologue, g.Mode);
            Harness.Seconds(0.5f); Input.Type(""); Harness.Frames(1);
            Assert.Equal(GameMode.Opening, g.Mode);
            Assert.True(SaveData.Read().introSeen);

            g = StartRun("{\"introSeen\":true,\"autoSkip\":true}");
            Assert.Equal(GameMode.Opening, g.Mode);
        }

        [Fact]
        public void OpeningWalksOffTheBusWithCaptionsAndEnterSkipsAfterAMoment()
        {
            var g = StartRun("{\"introSeen\":true,\"autoSkip\":true}");
            Assert.Equal(GameMode.Opening, g.Mode);
            Assert.True(Vector3.Distance(g.Hero.Position, g.World.BusExit) < 0.05f);
            // An enter right at the start is ignored; captions and narration are checked after
            // half a second.
            Harness.Press("enter");
            Assert.Equal(GameMode.Opening, g.Mode);
            Harness.Seconds(0.5f);
            Assert.Contains(Soundscape.ArrivalLines[0], Screen.Text);
            Assert.Equal((StoryVoice.Arrival, 0), (g.Sound.NarrationSection, g.Sound.NarrationIndex));
            // Unpausing returns to the opening, not to play.
            Harness.Press("escape");
            Assert.Equal(GameMode.Paused, g.Mode);
            Harness.Press("escape");
            Assert.Equal(GameMode.Opening, g.Mode);
            Harness.Press("enter");
            Assert.Equal(GameMode.Playing, g.Mode);
            Assert.Equal(new Vector3(1f, 0f, 0f), g.Hero.Position);
            Assert.Empty(Harness.Errors);
        }

        [Fact]
        public void PauseFreezesTheRunAndItsMenuResumesRestartsOrReturnsToTitle()
        {
            var g = Playing();
            // Holding d for 0.3 s carries the hero from x = 1 past 1.5. While paused, the same
            // hold must leave both the position and the game clock Now exactly unchanged.
            Input.Type("d"); Harness.Seconds(0.3f); Input.Type(""); Harness.Frames(1);
            float x = g.Hero.Position.x, now = g.Now;
            Assert.True(x > 1.5f);
            Harness.Press("escape");
            Assert.Equal(GameMode.Paused, g.Mode);
            Assert.Contains("잠시, 숨을 고르다", Screen.Text);
            Input.Type("d"); Harness.Seconds(0.2f); Input.Type(""); Harness.Frames(1);
            Assert.Equal((x, now), (g.Hero.Position.x, g.Now));
            Harness.Press("enter");
            Assert.Equal(GameMode.Playing, g.Mode);
            // Escape, down, enter restarts straight into Playing at (1, 0, 0).
            Harness.Press("escape"); Harness.Press("down"); Harness.Press("enter");
            Assert.Equal(GameMode.Playing, g.Mode);
            Assert.Equal(new Vector3(1f, 0f, 0f), g.Hero.Position);
            var hero = g.Hero; var enemy = g.Enemies[0];
            // Escape, up, enter goes to the title. The old references then equal null through
            // Unity's destroyed-object comparison, and the hero found in the scene is the new one.
            Harness.Press("escape"); Harness.Press("up"); Harness.Press("enter");
            Assert.Equal(GameMode.Title, g.Mode);
            Assert.True(hero == null && enemy == null, "the run's hero and enemies are destroyed");
            Assert.Same(g.Hero, Object.FindAnyObjectByType<Player>());
        }

        [Fact]
        public void DeathWaitsForEnterThenRestartsAtTheLastCheckpointWithItsState()
        {
            var g = Playing();
            g.Hero.transform.position = new Vector3(34f, 0f, 3f);
            g.OpenShop(); g.Save.silver = 500; Assert.True(g.Purchase(1));
            g.Mode = GameMode.Playing;
            // Silver is zeroed after the purchase. The restart restores 420, which is 500 minus
            // the 80 spent, so the checkpoint holds the state after the purchase, not the value at
            // death.
            g.Save.silver = 0;
            g.Hero.TakeHit(10000f, g.Hero.Position + Vector3.right, true);
            Harness.Frames(2);
            Assert.Equal(GameMode.Dead, g.Mode);
            Assert.Contains("밤은 아직 끝나지 않았다", Screen.Text);
            // Five more frames prove the death screen waits for enter instead of timing out.
            Harness.Frames(5);
            Assert.Equal(GameMode.Dead, g.Mode);
            Harness.Press("enter");
            Assert.Equal(GameMode.Playing, g.Mode);
            Assert.Equal(g.Hero.MaxHP, g.Hero.HP);
            Assert.Equal(2, g.Hero.Potions);
            Assert.Equal(500 - 80, g.Save.silver);
            Assert.Equal(1, g.Deaths);
        }

        [Fact]
        public void VictoryPlaysTheEndingSavesClearedAndEnterReturnsToTitle()
        {
            var g = Playing();
            // A 50-damage hit on a boss left with 1 HP ends the fight within two frames.
            g.Boss = g.Spawn(EnemyKind.ZombieLord, g.Hero.Position + Vector3.right * 2f);
            g.Boss.HP = 1f;
            g.Boss.TakeHit(50f, true, g.Hero.Position);
            Harness.Frames(2);
            Assert.Equal(GameMode.Victory, g.Mode);
            Assert.True(JsonUtility.FromJson<SaveData>(Harness.Saved()).cleared);
            Assert.Equal(StoryVoice.Ending, g.Sound.NarrationSection);
            Assert.Contains("DEMO CLEAR", Screen.Text);
            Harness.Press("enter");
            Assert.Equal(GameMode.Title, g.Mode);
            Assert.True(g.Save.cleared);
        }

        [Fact]
        public void HudDrawsBarsShopAndNotices()
        {
            var g = Playing();
            Assert.Contains(g.Hero.Spec.Name, Screen.Text);
            g.Hero.transform.position = new Vector3(34f, 0f, 3f);
            Harness.Press("t");
            Assert.Equal(GameMode.Shop, g.Mode);
            Assert.Contains("S A N C T U A R Y", Screen.Text);
            Assert.Contains("신부: 성유물과 은화 100을 받으세요.", Screen.Text);
            Harness.Press("t");
            Assert.Equal(GameMode.Playing, g.Mode);
        }
    }
}
