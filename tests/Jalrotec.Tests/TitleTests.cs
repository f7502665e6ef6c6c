/*
 * Boots with chosen save JSON and drives the title by keyboard. It checks what the title scene
 * builds, how its steps pick the fighter and difficulty, the archive's auto-skip toggle, and how
 * out-of-range saved values are corrected on load and written back.
 */
using System.Linq;
using Jalrotec;
using UnityEngine;
using Xunit;

namespace Jalrotec.Tests
{
    /// <summary>The start, the title menu, the archive and the save, through the keyboard.</summary>
    public class TitleTests
    {
        [Fact]
        public void StartBuildsTheCityHudSoundHeroAndEnemiesForTheSavedNight()
        {
            // Difficulty 2 loads as Hell, and enemies are already placed for that night on the
            // title.
            var g = Harness.Boot("{\"difficulty\":2}");
            Harness.Frames(3);
            Assert.Empty(Harness.Errors);
            Assert.Equal(GameMode.Title, g.Mode);
            Assert.True(g.World.Gate && g.World.Priest && g.World.Chest && g.World.UsingImportedBus && g.World.VillageBuildings > 0);
            Assert.True(g.Effects.Imported.Ready && g.Effects.Status.Ready && g.GetComponent<GameHUD>().FontIsBundled);
            Assert.NotNull(g.World.Camera.GetComponent<ScreenGrade>());
            Assert.True(g.Obstacles.Count >= 8);
            Assert.Equal(new Vector3(11f, 0f, 1.5f), g.Hero.Position);
            Assert.Equal(Difficulty.Hell, g.Save.difficulty);
            Assert.Equal(StageRules.Placements(Difficulty.Hell).Length, g.Enemies.Count);
            Assert.Contains("M A R T I A L   N O C T U R N E", Screen.Text);
            Assert.True(g.GetComponents<AudioSource>().Any(s => s.isPlaying && s.loop), "the synthesised score plays");
        }

        [Fact]
        public void TitleStepsChooseFighterAndNightThenStartTheRunAndQuitEndsTheProgram()
        {
            var g = Harness.Boot();
            Harness.Press("enter");
            Assert.Equal(1, g.TitleStep);
            // The hero's spec swaps at once. From index 1, left gives 0, and a second left wraps
            // to 2.
            Harness.Press("right");
            Assert.Equal(1, g.Selected);
            Assert.Equal(GameData.Fighters[1].Name, g.Hero.Spec.Name);
            Harness.Press("left"); Harness.Press("left");
            Assert.Equal(2, g.Selected);
            Harness.Press("enter");
            Assert.Equal(2, g.TitleStep);
            // Right on the night step changes the difficulty and re-places the enemies to match.
            Harness.Press("right");
            Assert.Equal(Difficulty.Normal, g.Save.difficulty);
            Assert.Equal(StageRules.Placements(Difficulty.Normal).Length, g.Enemies.Count);
            // Escape backs up one step; two enters then start the run with the chosen fighter
            // kept.
            Harness.Press("escape");
            Assert.Equal(1, g.TitleStep);
            Harness.Press("enter"); Harness.Press("enter");
            Assert.Equal(GameMode.Prologue, g.Mode);
            Assert.Equal(2, g.Selected);
            Assert.Empty(Harness.Errors);

            g = Harness.Boot();
            // Two tabs reach quit; ExitCode stays null until enter.
            Harness.Press("tab"); Harness.Press("tab");
            Assert.Null(PlayerLoop.ExitCode);
            Harness.Press("enter");
            Assert.Equal(0, PlayerLoop.ExitCode);
        }

        [Fact]
        public void ArchiveTogglesAutoSkipOnceThePrologueWasSeenAndSavesAtOnce()
        {
            var g = Harness.Boot();
            // Without introSeen the archive only shows its locked text.
            Harness.Press("tab"); Harness.Press("enter");
            Assert.Equal(GameMode.Gallery, g.Mode);
            Assert.Contains("서장을 플레이하면 기록이 열립니다.", Screen.Text);
            Harness.Press("enter");
            Assert.Equal(GameMode.Title, g.Mode);

            g = Harness.Boot("{\"introSeen\":true}");
            Harness.Press("tab"); Harness.Press("enter");
            // Once the prologue was seen, enter toggles autoSkip and writes the save immediately.
            Harness.Press("enter");
            Assert.True(g.Save.autoSkip);
            Assert.True(SaveData.Read().autoSkip);
            Harness.Press("down"); Harness.Press("enter");
            Assert.Equal(GameMode.Title, g.Mode);
        }

        [Fact]
        public void SaveIsWrittenUnderItsKeyAndReadBackClamped()
        {
            // Load corrects each field: silver -5 to 0, skill levels 9 to 4 and -1 to 0, volume 3
            // to 1, and difficulty 7 to Begin rather than the top value. cleared is kept.
            var g = Harness.Boot("{\"silver\":-5,\"skillLevels\":[9,-1,2],\"volume\":3,\"difficulty\":7,\"cleared\":true}");
            Assert.Equal(0, g.Save.silver);
            Assert.Equal(new[] { 4, 0, 2 }, g.Save.skillLevels);
            Assert.Equal(1f, g.Save.volume);
            Assert.Equal(Difficulty.Begin, g.Save.difficulty);
            Assert.True(g.Save.cleared);
            // Changing the night rewrites the save at once under its key, and cleared survives.
            Harness.Press("enter"); Harness.Press("enter"); Harness.Press("right");
            var saved = JsonUtility.FromJson<SaveData>(Harness.Saved());
            Assert.Equal(Difficulty.Normal, saved.difficulty);
            Assert.True(saved.cleared);

            // A skill array of the wrong length becomes three zeros, and non-JSON text falls back
            // to defaults such as volume 0.65.
            g = Harness.Boot("{\"skillLevels\":[1,1]}");
            Assert.Equal(new[] { 0, 0, 0 }, g.Save.skillLevels);
            g = Harness.Boot("not json");
            Assert.Equal(0.65f, g.Save.volume);
        }
    }
}
