/*
 * Runs an unattended, recorded demo playthrough configured from command-line arguments. Start
 * attaches a DemoAudioCapture to the camera, starts FFmpeg reading raw RGB frames from its
 * standard input, resets the save and begins at the title. OpenFromTitle then steps through the
 * menus and narrated prologue pages, while Update writes progress snapshots and plays the hero by
 * building an InputFrame every frame. CaptureFrames reads back each rendered frame, paced by the
 * audio DSP clock, and hands it to a background thread that pipes it to FFmpeg, with byte buffers
 * recycled through a second queue. Finish drains the pipeline, writes the audio, result JSON and
 * encoder log, and quits with a pass/fail exit code.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Jalrotec
{
    /// <summary>
    /// An order of -500 runs this Update, which sets g.TestInput, before scripts at the default
    /// order of zero.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public class DemoRecording : MonoBehaviour
    {
        /// <summary>
        /// Serialized by JsonUtility into recording.json when Finish runs. The fields are public so
        /// that JsonUtility includes them.
        /// </summary>
        [Serializable] class RecordingResult
        {
            public bool passed, allSkillsUnlocked, fromTitle, openingPlayed, endingNarration;
            public string character, difficulty, mode, error;
            public int characterIndex, kills, deaths, frames, uniqueFrames, width, height, fps, prologuePages;
            public float gameSeconds, videoSeconds, audioPeak;
            public double audioSeconds, audioOffset;
        }
        /// <summary>
        /// Written to progress.json with a screenshot about every ten real-time seconds while
        /// recording.
        /// </summary>
        [Serializable] class RecordingProgress { public string mode; public int kills; public float seconds, hp, x, z, bossHP; }
        /// <summary>
        /// copies is the number of consecutive video frames this one image fills, so the video
        /// length keeps pace with the audio clock even when captures are skipped.
        /// </summary>
        class Frame { public byte[] bytes; public int copies; }
        Game g;
        DemoAudioCapture audioCapture;
        Texture2D texture;
        Process encoder;
        Thread writer;
        /// <summary>
        /// frames passes images from the main thread to the writer thread. buffers returns written
        /// arrays for reuse, and wake lets CaptureFrames rouse the sleeping writer.
        /// </summary>
        readonly ConcurrentQueue<Frame> frames = new ConcurrentQueue<Frame>();
        readonly ConcurrentQueue<byte[]> buffers = new ConcurrentQueue<byte[]>();
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// Volatile because the writer thread reads it. Clearing it lets the writer drain what is
        /// queued, then close FFmpeg's input.
        /// </summary>
        volatile bool writing;
        readonly StringBuilder encoderLog = new StringBuilder();
        /// <summary>
        /// Any non-empty error ends the run at the next Update and makes Finish report failure.
        /// </summary>
        string error = "", output, ffmpeg;
        bool recording, finishing, sawTitle, sawOpening, sawEndingVoice;
        int character, width, height, frameCount, uniqueFrames, prologuePages;
        float victoryAt = -1;
        const int Fps = 30;
        const float TitleHold = 5.5f, FighterHold = 5.5f, DifficultyHold = 4f, PageBeat = 0.9f, VoiceStartLimit = 2.5f, EndingLimit = 26f;
        const float IaiHoldLimit = 1.6f;
        double startDsp;
        float startTime, previewSeconds, nextProgress, nextPositionCheck, stuckFor, iaiHeld;
        Vector3 previousPosition;
        /// <summary>
        /// Returns the token following the first exact match of key. For example, "--record-seconds
        /// 20" yields "20". It falls back when the key is absent or is the last argument.
        /// </summary>
        string Arg(string key, string fallback)
        {
            var args = Environment.GetCommandLineArgs();
            var index = Array.IndexOf(args, key);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
        }
        void Awake()
        {
            g = GetComponent<Game>();
            Application.logMessageReceived += OnLog;
        }
        /// <summary>
        /// Each logged error, exception or assert overwrites error, so a failure anywhere in the
        /// game stops the recording on the next Update.
        /// </summary>
        void OnLog(string message, string stack, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert) error = message + "\n" + stack;
        }
        IEnumerator Start()
        {
            output = Path.GetFullPath(Arg("--record-output", "Recordings/Demo"));
            Directory.CreateDirectory(output);
            ffmpeg = Arg("--record-ffmpeg", "");
            // int.Parse throws on non-numeric input. The clamp keeps the index within the three
            // character branches used in Update.
            character = Mathf.Clamp(int.Parse(Arg("--record-character", "0")), 0, 2);
            // The invariant culture makes "2.5" parse with a dot whatever the machine locale. Zero
            // disables preview mode.
            previewSeconds = float.Parse(Arg("--record-seconds", "0"), CultureInfo.InvariantCulture);
            // Finish copes with encoder, writer and audioCapture still being null on this path.
            if (!File.Exists(ffmpeg))
            {
                error = "FFmpeg executable was not supplied."; Finish(); yield break;
            }
            yield return new WaitForSecondsRealtime(1f);
            AudioListener.pause = false;
            // OnAudioFilterRead on the camera's GameObject receives the audio filtered at that
            // object, which is what gets written to audio.wav.
            audioCapture = g.World.Camera.gameObject.AddComponent<DemoAudioCapture>();
            width = Screen.width; height = Screen.height;
            // RGB24 means 3 bytes per pixel, matching FFmpeg's rgb24 input and the buffer size
            // used in CaptureFrames.
            texture = new Texture2D(width, height, TextureFormat.RGB24, false);
            // FFmpeg takes raw frames from pipe:0 at Fps and is told to ignore audio with -an.
            // vflip is needed because raw texture rows start from the bottom.
            var start = new ProcessStartInfo(ffmpeg,
                "-hide_banner -loglevel warning -y -f rawvideo -pixel_format rgb24 -video_size " +
                width + "x" + height + " -framerate " + Fps + " -i pipe:0 -an -vf vflip -c:v libx264 -preset veryfast -crf 20 -pix_fmt yuv420p " +
                Quote(Path.Combine(output, "video.mp4")))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardError = true };
            encoder = new Process { StartInfo = start };
            // Output lines arrive on another thread, hence the lock, which Finish also takes
            // before writing encoder.log.
            encoder.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (encoderLog) { encoderLog.AppendLine(e.Data); } };
            encoder.Start();
            encoder.BeginErrorReadLine();
            writing = true;
            writer = new Thread(WriteFrames) { IsBackground = true, Name = "Jalrotec video encoder" };
            writer.Start();
            // Replaces the save so every run starts alike, with the intro unseen, auto-skip off
            // and Begin difficulty.
            g.Save = new SaveData
            {
                introSeen = false,
                autoSkip = false,
                difficulty = Difficulty.Begin,
                volume = 0.75f
            };
            g.Mode = GameMode.Title;
            g.TitleStep = 0;
            g.SelectCharacter(character);
            // The DSP start time anchors frame pacing and the reported audio offset. The real-time
            // start drives the progress, preview and twelve-minute checks in Update.
            startDsp = AudioSettings.dspTime;
            startTime = Time.realtimeSinceStartup;
            audioCapture.Begin();
            recording = true;
            previousPosition = g.Hero.Position;
            StartCoroutine(CaptureFrames());
            StartCoroutine(OpenFromTitle());
        }
        IEnumerator OpenFromTitle()
        {
            var hud = g.GetComponent<GameHUD>();
            if (!hud)
            {
                error = "The title menu was not available to the recorder.";
                Finish();
                yield break;
            }
            yield return new WaitForSecondsRealtime(TitleHold);
            if (!recording) yield break;
            hud.ActivateFocus();
            // sawTitle is reported as fromTitle and holds only if ActivateFocus moved TitleStep to
            // 1.
            sawTitle = g.TitleStep == 1;
            yield return new WaitForSecondsRealtime(FighterHold);
            if (!recording) yield break;
            hud.AdvanceTitleStep();
            yield return new WaitForSecondsRealtime(DifficultyHold);
            if (!recording) yield break;
            hud.AdvanceTitleStep();
            if (g.Mode != GameMode.Prologue)
            {
                error = "The title steps did not reach the prologue.";
                Finish();
                yield break;
            }
            // Sets the chosen character's skill level to 4, which Finish reports as
            // allSkillsUnlocked.
            g.Save.skillLevels[character] = 4;
            previousPosition = g.Hero.Position;
            // Each page waits for its narration plus PageBeat. If the page or mode changed
            // meanwhile, the loop re-reads the page instead of advancing, so no page is skipped
            // twice.
            while (recording && g.Mode == GameMode.Prologue)
            {
                var page = g.IntroPage;
                yield return WaitForVoice(StoryVoice.Prologue, page);
                if (!recording || g.Mode != GameMode.Prologue || g.IntroPage != page) continue;
                yield return new WaitForSecondsRealtime(PageBeat);
                if (!recording || g.Mode != GameMode.Prologue || g.IntroPage != page) continue;
                prologuePages++;
                g.AdvanceIntro();
            }
            // Only true when the loop ended because the mode became Opening while still recording.
            sawOpening = recording && g.Mode == GameMode.Opening;
        }
        /// <summary>
        /// Waits up to VoiceStartLimit unscaled seconds for the narration line to begin, then waits
        /// until it stops. A line that never starts costs about 2.5 seconds.
        /// </summary>
        IEnumerator WaitForVoice(StoryVoice section, int index)
        {
            var waited = 0f;
            while (recording && waited < VoiceStartLimit && !Speaking(section, index))
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            while (recording && Speaking(section, index)) yield return null;
        }
        bool Speaking(StoryVoice section, int index)
        {
            return g.Sound.NarrationSection == section && g.Sound.NarrationIndex == index && g.Sound.NarrationPlaying;
        }
        IEnumerator CaptureFrames()
        {
            var end = new WaitForEndOfFrame();
            while (recording)
            {
                yield return end;
                if (!recording) break;
                // Sets error and stops capturing, since buffers and FFmpeg's video size are fixed
                // to the starting dimensions.
                if (Screen.width != width || Screen.height != height)
                {
                    error = "The recording window changed size.";
                    yield break;
                }
                // Derives the frame due now from the audio clock. At 1.0 s after startDsp the
                // target is floor(30) + 1 = 31, so if frameCount is 29 this image is written with
                // copies = 2.
                var targetFrame = (int)Math.Floor((AudioSettings.dspTime - startDsp) * Fps) + 1;
                // Skips capture while four frames are already queued. The next capture's copies
                // then covers the gap.
                if (targetFrame > frameCount && frames.Count < 4)
                {
                    byte[] bytes;
                    if (!buffers.TryDequeue(out bytes)) bytes = new byte[width * height * 3];
                    // Copies the finished back buffer into the texture's CPU data, which
                    // GetRawTextureData then reads.
                    texture.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                    texture.GetRawTextureData<byte>().CopyTo(bytes);
                    frames.Enqueue(new Frame { bytes = bytes, copies = targetFrame - frameCount });
                    frameCount = targetFrame;
                    uniqueFrames++;
                    wake.Set();
                }
            }
        }
        /// <summary>
        /// Runs on the background thread and keeps looping until writing is cleared and the queue
        /// is empty, so frames queued before Finish are still written. The 50 ms wait bounds how
        /// late it notices the flag. Closing the input ends FFmpeg's stream so it can finalize the
        /// file and exit.
        /// </summary>
        void WriteFrames()
        {
            try
            {
                var input = encoder.StandardInput.BaseStream;
                while (writing || !frames.IsEmpty)
                {
                    Frame frame;
                    if (!frames.TryDequeue(out frame)) { wake.WaitOne(50); continue; }
                    for (int i = 0; i < frame.copies; i++) input.Write(frame.bytes, 0, frame.bytes.Length);
                    buffers.Enqueue(frame.bytes);
                }
                input.Close();
            }
            catch (Exception e) { error = "Video encoder: " + e.Message; }
        }
        void Update()
        {
            if (finishing) return;
            if (!string.IsNullOrEmpty(error)) { Finish(); return; }
            if (!recording) return;
            var elapsed = Time.realtimeSinceStartup - startTime;
            // nextProgress starts at 0, so the first snapshot is written on the first recording
            // Update, then every ten seconds.
            if (elapsed >= nextProgress)
            {
                nextProgress = elapsed + 10;
                var progress = new RecordingProgress
                {
                    seconds = elapsed,
                    mode = g.Mode.ToString(),
                    kills = g.Kills,
                    hp = g.Hero.HP,
                    x = g.Hero.Position.x,
                    z = g.Hero.Position.z,
                    bossHP = g.Boss ? g.Boss.HP : 0
                };
                File.WriteAllText(Path.Combine(output, "progress.json"), JsonUtility.ToJson(progress, true));
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "progress.png"));
            }
            // In preview mode the run ends after previewSeconds, and Finish counts it as passed if
            // no error was set.
            if (previewSeconds > 0 && elapsed >= previewSeconds) { Finish(); return; }
            if (elapsed > 720) { error = "Recording did not reach victory within twelve minutes."; Finish(); return; }
            if (g.Mode == GameMode.Dead) { error = "The recording fighter died."; Finish(); return; }
            if (g.Mode == GameMode.Victory)
            {
                if (victoryAt < 0) victoryAt = Time.realtimeSinceStartup;
                var victoryElapsed = Time.realtimeSinceStartup - victoryAt;
                var endingNarrationEnded = g.Sound.NarrationSection == StoryVoice.Ending &&
                                            g.Sound.NarrationIndex >= 1 && !g.Sound.NarrationPlaying;
                if (endingNarrationEnded) sawEndingVoice = true;
                if (victoryElapsed > EndingLimit || (endingNarrationEnded && victoryElapsed > 4)) Finish();
                return;
            }
            if (g.Mode != GameMode.Playing) return;
            var hero = g.Hero;
            var enemy = g.NearestEnemy(hero.Position, 150);
            var input = new InputFrame();
            // While the iai charge runs, Skill1 stays held until it has been held IaiHoldLimit
            // seconds or the charge reaches 0.95. Returning early keeps other actions from
            // interrupting it.
            if (hero.IaiCharging)
            {
                iaiHeld += Time.unscaledDeltaTime;
                input.Skill1Held = iaiHeld < IaiHoldLimit && hero.IaiChargeAmount < 0.95f;
                if (enemy) input.Move = (enemy.Position - hero.Position).normalized;
                g.TestInput = input;
                return;
            }
            // Without an enemy within 150 units the hero walks along +x. With one, it closes in
            // until within 70% of reach (1.4 units at reach 2) and attacks inside reach + 0.6.
            if (enemy)
            {
                var delta = enemy.Position - hero.Position;
                var distance = delta.magnitude;
                input.Move = distance > hero.Spec.Reach * .7f ? delta.normalized : Vector3.zero;
                var inRange = distance < hero.Spec.Reach + .6f;
                // A braced enemy draws a heavy attack, and any other enemy in range draws a light
                // one.
                input.Heavy = inRange && enemy.Braced;
                input.Light = inRange && !input.Heavy;
                // A hard-stance windup within 10 units of a boss or 4 of another enemy makes the
                // hero back off and dash if able, dropping attacks.
                var danger = enemy.Windup > 0 && enemy.Stance == Stance.Hard &&
                             distance < (enemy.Boss ? 10 : 4);
                if (danger)
                {
                    input.Move = (hero.Position - enemy.Position).normalized;
                    if (!enemy.Boss) input.Move = (input.Move + Vector3.back).normalized;
                    input.Dash = hero.DashCooldown <= 0;
                    input.Heavy = input.Light = false;
                }
                // Uses a potion below 48% of max HP, even while retreating.
                if (hero.HP < hero.MaxHP * .48f && hero.Potions > 0) input.Potion = true;
                // A full Qi gauge of 100 triggers the ultimate, which takes precedence over each
                // character's skill choice.
                if (!danger && hero.Qi >= 100) input.Ultimate = true;
                else if (!danger && character == 0)
                {
                    if (enemy.Windup > 0 && distance < 3.5f) input.Skill2 = true;
                    else if (hero.Buff <= 0 && enemy.Boss) input.Skill3 = true;
                    else if (hero.SkillCooldown <= 0 && hero.AttackCooldown <= 0 && distance > 2.6f && distance < 7)
                    {
                        input.Skill1 = true;
                        // Resets the hold timer when the iai charge is started, for the charging
                        // branch above.
                        iaiHeld = 0;
                    }
                }
                else if (!danger && character == 1)
                {
                    // This character strikes while gliding only within 2 units, and uses Skill3
                    // beyond 6 units. Otherwise it uses Skill1 when more than one live enemy is
                    // within 4.5 units, and Skill2 when not.
                    if (hero.Gliding) input.Light = input.Heavy = distance < 2;
                    else if (distance > 6) { input.Skill3 = true; input.Heavy = input.Light = false; }
                    else if (g.Enemies.FindAll(e => e && !e.Dead && Vector3.Distance(e.Position, hero.Position) < 4.5f).Count > 1) input.Skill1 = true;
                    else input.Skill2 = true;
                }
                else if (!danger && character == 2)
                {
                    // HeavyHeld is kept until ChargeAmount reaches 0.82. Releasing it ends the
                    // charge.
                    if (hero.Charging) { input.Light = input.Heavy = false; input.HeavyHeld = hero.ChargeAmount < .82f; }
                    else if (hero.ChargeReady > 0) { input.Light = false; input.Heavy = input.HeavyHeld = true; }
                    else if (enemy.Braced) input.Skill1 = true;
                    else if (enemy.Mini || enemy.Boss) input.Skill3 = true;
                }
            }
            else input.Move = Vector3.right;
            // Checked once a second. stuckFor grows while movement is requested but the hero moved
            // under 0.25 units, and two such seconds trigger a dash.
            if (elapsed >= nextPositionCheck)
            {
                nextPositionCheck = elapsed + 1;
                stuckFor = input.Move.sqrMagnitude > .1f && Vector3.Distance(previousPosition, hero.Position) < .25f ? stuckFor + 1 : 0;
                previousPosition = hero.Position;
            }
            if (stuckFor >= 2 && hero.DashCooldown <= 0)
            {
                input.Dash = true; stuckFor = 0;
            }
            g.TestInput = input;
        }
        /// <summary>
        /// Guarded by finishing so it runs once. The writer is joined first so FFmpeg's input is
        /// closed before waiting for it to exit, and each failure, including the audio checks, is
        /// appended to error.
        /// </summary>
        void Finish()
        {
            if (finishing) return;
            finishing = true;
            recording = false;
            writing = false;
            wake.Set();
            double audioSeconds = 0;
            try
            {
                writer?.Join(30000);
                if (encoder != null)
                {
                    if (!encoder.WaitForExit(30000)) throw new Exception("Encoder timeout.");
                    if (encoder.ExitCode != 0) throw new Exception("Encoder exit " + encoder.ExitCode);
                }
                if (audioCapture) audioSeconds = audioCapture.Finish(Path.Combine(output, "audio.wav"));
                if (audioCapture && audioCapture.Peak < .001f) throw new Exception("The recorded game audio was silent.");
            }
            catch (Exception e) { error += "\n" + e.Message; }
            var success = string.IsNullOrEmpty(error) && (g.Mode == GameMode.Victory || previewSeconds > 0);
            // audioOffset is the delay from startDsp to the first captured audio block, floored at
            // zero.
            var result = new RecordingResult
            {
                passed = success,
                character = g.Hero.Spec.Name,
                characterIndex = character,
                difficulty = "Begin",
                allSkillsUnlocked = g.Save.skillLevels[character] == 4,
                fromTitle = sawTitle,
                prologuePages = prologuePages,
                openingPlayed = sawOpening,
                endingNarration = sawEndingVoice,
                kills = g.Kills,
                deaths = g.Deaths,
                mode = g.Mode.ToString(),
                gameSeconds = g.RunTime,
                videoSeconds = frameCount / (float)Fps,
                audioSeconds = audioSeconds,
                audioOffset = audioCapture ? Math.Max(0, audioCapture.FirstDsp - startDsp) : 0,
                audioPeak = audioCapture ? audioCapture.Peak : 0,
                frames = frameCount,
                uniqueFrames = uniqueFrames,
                width = width,
                height = height,
                fps = Fps,
                error = error
            };
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "recording.json"), JsonUtility.ToJson(result, true));
            lock (encoderLog) File.WriteAllText(Path.Combine(output, "encoder.log"), encoderLog.ToString());
            // Exits with 0 on pass and 1 otherwise, so a calling script can test the result.
            Application.Quit(success ? 0 : 1);
        }
        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes any embedded quotes for the
        /// FFmpeg argument line.
        /// </summary>
        static string Quote(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; }
        /// <summary>
        /// Clearing the flags and signalling wake lets the writer thread drain the queue and leave
        /// its loop.
        /// </summary>
        void OnDestroy()
        {
            Application.logMessageReceived -= OnLog;
            recording = writing = false;
            wake.Set();
            if (texture) Destroy(texture);
        }
    }
}
