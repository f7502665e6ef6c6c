/*
 * Checks audio mixing and the screen grade inside the test process. It then launches the player
 * program as a child process to check its smoke-test report, its demo recording files and its exit
 * codes.
 */
using System.IO;
using Jalrotec;
using UnityEngine;
using Xunit;

namespace Jalrotec.Tests
{
    /// <summary>Sound, screen grade, and the smoke test and demo recording run through the player program.</summary>
    public class PlayerTests
    {
        [Fact]
        public void ScoreReachesTheListenerAndNarrationDucksItAndSilenceMutesIt()
        {
            var g = Harness.Boot();
            // The capture records the mix reaching the listener, so its Peak proves the score is
            // actually heard.
            var capture = g.World.Camera.gameObject.AddComponent<DemoAudioCapture>();
            capture.Begin();
            Harness.Seconds(0.5f);
            Assert.True(capture.Peak > 0.01f, "the synthesised score is mixed to the listener");
            Assert.True(g.Sound.UsingRecordedImpacts);
            Harness.Press("enter"); Harness.Press("enter"); Harness.Press("enter");
            Harness.Seconds(1f);
            Assert.True(g.Sound.NarrationPlaying && g.Sound.NarrationClipName == "Prologue01");
            // The first AudioSource is taken as the music. Narration ducks it below 0.05, and
            // Silence drives it near zero within a second.
            var music = g.GetComponents<AudioSource>()[0];
            Assert.True(music.volume < 0.05f, "narration ducks the music");
            g.Sound.Silence(2f);
            Harness.Seconds(1f);
            Assert.True(music.volume < 0.001f);
        }

        [Fact]
        public void ScreenGradeWithoutItsShaderPassesTheImageThrough()
        {
            var g = Harness.Boot();
            var camera = g.World.Camera;
            Assert.True(camera.GetComponent<ScreenGrade>().enabled);
            var target = new RenderTexture(32, 18, 24);
            camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(0.2f, 0.4f, 0.6f, 1f);
            camera.targetTexture = target; camera.Render(); camera.targetTexture = null;
            RenderTexture.active = target;
            var image = new Texture2D(32, 18, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, 32, 18), 0, 0);
            // Background (0.2, 0.4, 0.6) times 255 gives bytes 51, 102, 153. Matching pixel 100,
            // which is row 3, column 4 of the 32-wide image, shows the grade passes colours
            // through unchanged.
            Assert.Equal(new Color32(51, 102, 153, 255), image.GetPixels32()[100]);
            Assert.Empty(Harness.Errors);
        }

        [Fact]
        public void SmokeTestWritesItsReportAndExitsWithPlaytestsCode()
        {
            var output = Directory.CreateTempSubdirectory().FullName;
            var (code, log) = Harness.Player("--smoke-test --offscreen-test --test-output \"" + output + "\"", "", 600);
            var report = File.ReadAllLines(Path.Combine(output, "playtest.txt"));
            // The exit code must agree with the report: 0 when its first line starts with PASS,
            // otherwise 1.
            Assert.Equal(report[0].StartsWith("PASS") ? 0 : 1, code);
            Assert.Contains("Heavy input immediately selects sweep/spinning heel kick/straight 0", report);
            Assert.Contains("Single heavy waits for animated contact 0", report);
            Assert.Contains("Engine: stand-in", report);
        }

        [Fact]
        public void DemoRecordingPreviewEncodesVideoAndTheListenersMixAndAMissingFfmpegFails()
        {
            var output = Directory.CreateTempSubdirectory().FullName;
            var (code, log) = Harness.Player("--record-demo --record-ffmpeg /usr/bin/ffmpeg --record-seconds 8 --record-output \"" + output + "\"", "", 300);
            // A timeout returns -1, which fails here with the captured output as the message.
            Assert.True(code == 0, log);
            var result = File.ReadAllText(Path.Combine(output, "recording.json"));
            Assert.Contains("\"passed\": true", result);
            Assert.DoesNotContain("\"audioPeak\": 0,", result);
            foreach (var file in new[] { "video.mp4", "audio.wav", "progress.json", "progress.png", "encoder.log" })
                Assert.True(File.Exists(Path.Combine(output, file)), file);

            // The second run names an executable that does not exist; it must exit with 1 and say
            // so in recording.json.
            output = Directory.CreateTempSubdirectory().FullName;
            (code, _) = Harness.Player("--record-demo --record-ffmpeg /nowhere/ffmpeg --record-output \"" + output + "\"", "", 120);
            Assert.Equal(1, code);
            Assert.Contains("FFmpeg executable was not supplied.", File.ReadAllText(Path.Combine(output, "recording.json")));
        }
    }
}
