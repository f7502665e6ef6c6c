/*
 * Runs the whole game as one MonoBehaviour. A bootstrap creates it after scene load, and Awake
 * builds the world, effects, sound, HUD, hero and enemies. Update then dispatches each frame by
 * Mode: title, prologue, opening, playing, shop, paused or dead. During play, UpdateProgress moves
 * the stage flags (relic, arena ambushes, barrier, checkpoints, gargoyles, gate, boss) forward
 * from the hero's x position and the kill count. Enemies and the player call back in for attack
 * tokens, position clamping, deaths and camera shake. Checkpoints snapshot the save and every
 * enemy so RestartCheckpoint can rebuild the run, and Persist writes the save except in smoke-test
 * or recording runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalrotec
{
    public class Game : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake with no guard, so the last Game to wake is the one every caller reaches.
        /// </summary>
        public static Game Instance;
        public GameMode Mode;
        public SaveData Save;
        public Player Hero;
        public WorldBuilder World;
        public Effects Effects;
        public Soundscape Sound;
        /// <summary>
        /// Now and RunTime advance only in Playing mode, by the hit-stop-scaled step, and StartRun
        /// resets both to zero.
        /// </summary>
        public float Now;
        /// <summary>
        /// Seconds left during which the play step runs at 5% speed. It counts down by unscaled
        /// frame time, not by the slowed step.
        /// </summary>
        public float HitStop;
        /// <summary>
        /// Camera shake amplitude. Update decays it by 2 per second, and Kick raises it to at least
        /// the requested power.
        /// </summary>
        public float Shake;
        public float RunTime;
        /// <summary>
        /// Unscaled time at which the current Notification stops showing; setting it to zero hides
        /// the notice at once.
        /// </summary>
        public float NotificationUntil;
        public float IntroTime;
        /// <summary>
        /// Hold-to-skip progress from 0 to 1. Holding skip for 1.5 seconds reaches 1 and finishes
        /// the intro; releasing resets it to 0.
        /// </summary>
        public float SkipProgress;
        /// <summary>
        /// Title sub-step: step 1 cycles characters, step 2 cycles difficulties, and Pause steps
        /// back toward 0.
        /// </summary>
        public int TitleStep;
        public int Selected;
        public int Kills;
        public int IntroPage;
        public bool GargoylesSummoned;
        public bool GateOpened;
        public bool BossStarted;
        public bool ChestOpened;
        public bool RelicReceived;
        /// <summary>
        /// Arena name whose blocked-path notice was last shown, so the notice appears once per lock
        /// instead of every frame.
        /// </summary>
        private string lockShown;
        public Enemy Boss;
        /// <summary>
        /// One-shot input override: the next Update uses it in place of the read input, then clears
        /// it.
        /// </summary>
        [NonSerialized] public InputFrame? TestInput;
        [NonSerialized] public InputFrame LastInput;
        public bool Testing;
        public int Deaths;
        public const float BusArrivalDuration = 3.3f;
        /// <summary>
        /// Opening length in seconds. OpeningTime is clamped to it, and reaching it completes the
        /// opening.
        /// </summary>
        public const float OpeningDuration = 9.7f;
        /// <summary>
        /// Next id handed out by Spawn. PlaceEnemies resets it to 0, and a checkpoint restore
        /// raises it to at least 100.
        /// </summary>
        private int nextId;
        /// <summary>
        /// Unscaled time before which gamepad stick input cannot move the title selection or switch
        /// lock target again; a debounce for analog input.
        /// </summary>
        private float lockSwitch;
        /// <summary>
        /// Set to 2 seconds when the boss spawns and counted down each frame in Update.
        /// </summary>
        private float bossSilence;
        /// <summary>
        /// Each of these checkpoints is taken at most once per run; the flags are restored from the
        /// checkpoint on restart.
        /// </summary>
        private bool checkpointMid;
        private bool checkpointGate;
        /// <summary>
        /// Last snapshot taken. It is null after victory and after ReturnTitle, and
        /// RestartCheckpoint does nothing while it is null.
        /// </summary>
        private Checkpoint checkpoint;

        [NonSerialized] public GameInput Controls = new GameInput();
        public List<Enemy> Enemies = new List<Enemy>();
        public string Notification = "";
        public string CheckpointName = "도시 입구";
        /// <summary>
        /// One ambush flag per arena. UpdateProgress indexes this array by arena index, so it needs
        /// at least as many entries as StageRules.Arenas.
        /// </summary>
        private readonly bool[] ambushed = new bool[3];
        /// <summary>
        /// Mode to return to from Paused. It also keeps OpeningView and PrologueView true while
        /// those modes are paused.
        /// </summary>
        private GameMode resumeMode = GameMode.Playing;
        /// <summary>
        /// Horizontal direction of the last Kick; the shake oscillates along it.
        /// </summary>
        private Vector3 shakeAxis = Vector3.right;
        /// <summary>
        /// Each entry packs the obstacle centre x, centre z and radius into x, y and z; AddObstacle
        /// always stores 0 in w.
        /// </summary>
        public readonly List<Vector4> Obstacles = new List<Vector4>();

        public bool Recording { get; private set; }
        public float OpeningTime { get; private set; }
        /// <summary>
        /// Largest x the hero may reach. It is 75.8 before the gate, 148 once the gate is open or
        /// the boss has started, and lower while an entered arena still holds enemies.
        /// </summary>
        public float Barrier { get; private set; } = 75.8f;
        /// <summary>
        /// Name of the arena that set Barrier this frame, or null when no arena is holding the hero
        /// back.
        /// </summary>
        public string LockedBy { get; private set; }

        /// <summary>
        /// True in the opening or while paused from it, so the opening camera keeps running during
        /// the pause.
        /// </summary>
        public bool OpeningView => Mode == GameMode.Opening || (Mode == GameMode.Paused && resumeMode == GameMode.Opening);
        public bool PrologueView => Mode == GameMode.Prologue || (Mode == GameMode.Paused && resumeMode == GameMode.Prologue);
        public DifficultyRules Rules => StageRules.For(Save.difficulty);
        /// <summary>
        /// Counts live enemies holding an attack token; Acquire compares this against
        /// Rules.AttackTokens.
        /// </summary>
        public int ActiveTokens => Enemies.FindAll(e => e != null && !e.Dead && e.HasToken).Count;
        /// <summary>
        /// Regular enemies only: minis, the boss and summoned enemies are left out. This count is
        /// passed to Rules.CanOpenGate.
        /// </summary>
        public int LiveRegulars => Enemies.FindAll(e => e != null && !e.Dead && !e.Mini && !e.Boss && !e.Summoned).Count;

        public bool NearShop
        {
            get
            {
                // True within 3.8 units of either of two fixed points, and never once the boss
                // fight has started.
                if (Hero != null && (Vector3.Distance(Hero.Position, new Vector3(34f, 0f, 3.4f)) < 3.8f || Vector3.Distance(Hero.Position, new Vector3(74f, 0f, 3.8f)) < 3.8f))
                    return !BossStarted;
                return false;
            }
        }

        /// <summary>
        /// True within 2.8 units of the chest's fixed spot until the chest is opened.
        /// </summary>
        public bool NearChest => !ChestOpened && Hero != null && Vector3.Distance(Hero.Position, new Vector3(19f, 0f, -4.6f)) < 2.8f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Runs after the first scene load and adds a Game only if the scene has none, so a
            // Game already placed in the scene is used as it is.
            if (FindAnyObjectByType<Game>() == null)
                new GameObject("Martial Nocturne").AddComponent<Game>();
        }

        private void Awake()
        {
            Instance = this;
            // --smoke-test adds the Playtest component and --record-demo adds DemoRecording.
            // Either flag starts from a fresh SaveData instead of reading one, and Persist then
            // never writes.
            var args = Environment.GetCommandLineArgs();
            Testing = Array.Exists(args, a => a == "--smoke-test");
            Recording = Array.Exists(args, a => a == "--record-demo");
            if (Testing) gameObject.AddComponent<Playtest>();
            if (Recording) gameObject.AddComponent<DemoRecording>();
            // vSync is turned off because Unity ignores targetFrameRate while vSyncCount is above
            // zero.
            Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 0;
            QualitySettings.shadows = ShadowQuality.All;
            QualitySettings.shadowDistance = 45f;
            Save = Testing || Recording ? new SaveData() : SaveData.Read();
            // The world is built before the hero and enemies because Spawn clamps through
            // ClampEnemy, which calls World.KeepOutsideBus.
            World = new GameObject("Carpathian old city").AddComponent<WorldBuilder>();
            World.Game = this;
            World.Build();
            Effects = gameObject.AddComponent<Effects>();
            Effects.Game = this;
            Sound = gameObject.AddComponent<Soundscape>();
            Sound.Game = this;
            gameObject.AddComponent<GameHUD>();
            // Starts with fighter 0; SelectCharacter replaces it on the title screen.
            CreateHero(0);
            PlaceEnemies();
        }

        public void SelectCharacter(int index)
        {
            if (Mode != GameMode.Title) return;
            // Wraps the index, so Selected - 1 from 0 gives (−1+3)%3 = 2, and Selected + 1 from 2
            // gives 5%3 = 2... corrected: (2+1+3)%3 = 0.
            Selected = (index + 3) % 3;
            CreateHero(Selected);
            Sound.Chime();
        }

        public void SelectDifficulty(int index)
        {
            if (Mode != GameMode.Title) return;
            // The double modulo maps any integer into 0..2: for −1, −1%3 is −1, plus 3 is 2, and
            // 2%3 stays 2.
            Save.difficulty = (Difficulty)((index % 3 + 3) % 3);
            // Enemy placements depend on difficulty, so the set is rebuilt when the difficulty
            // changes.
            PlaceEnemies();
            Persist();
            Sound.Chime();
        }

        private void CreateHero(int id)
        {
            // Destroy takes effect at the end of the frame, so the old hero object lingers until
            // then while Hero already points to the new one.
            if (Hero != null) Destroy(Hero.gameObject);
            Hero = new GameObject("Player " + GameData.Fighters[id].Name).AddComponent<Player>();
            Hero.Init(this, id);
            // Every child is moved to FigureLayer, the only layer the title camera renders, so the
            // hero stays visible on the title screen.
            foreach (var child in Hero.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = WorldBuilder.FigureLayer;
            // On the title screen the hero stands enlarged at a display spot. StartRun moves it
            // and resets the scale to 1.
            if (Mode == GameMode.Title)
            {
                Hero.transform.position = new Vector3(11f, 0f, 1.5f);
                Hero.transform.localScale = Vector3.one * 2.55f;
            }
        }

        /// <summary>
        /// Resets every piece of run state, respawns enemies, takes the entry checkpoint and enters
        /// Prologue. It jumps straight to Opening when auto-skip is on and the intro has been seen
        /// before.
        /// </summary>
        public void StartRun()
        {
            Sound.StopNarration();
            Save.ResetRunEconomy();
            World.EndOpening();
            OpeningTime = 0f;
            resumeMode = GameMode.Playing;
            Effects.ClearAll();
            HitStop = Shake = bossSilence = 0f;
            NotificationUntil = 0f;
            CreateHero(Selected);
            Hero.transform.position = new Vector3(1f, 0f, 0f);
            Hero.transform.localScale = Vector3.one;
            Kills = Deaths = 0;
            Now = RunTime = 0f;
            GargoylesSummoned = GateOpened = BossStarted = ChestOpened = RelicReceived = false;
            Barrier = 75.8f;
            LockedBy = lockShown = null;
            for (int i = 0; i < ambushed.Length; i++) ambushed[i] = false;
            checkpointMid = checkpointGate = false;
            World.GateOpen = false;
            World.Chest.gameObject.SetActive(true);
            Boss = null;
            PlaceEnemies();
            // Taken after PlaceEnemies so the entry snapshot holds the fresh enemy set.
            TakeCheckpoint("도시 입구", new Vector3(1f, 0f, 0f));
            IntroPage = 0;
            IntroTime = SkipProgress = 0f;
            Mode = GameMode.Prologue;
            if (Save.autoSkip && Save.introSeen) BeginOpening();
            Sound.SyncNarration();
        }

        /// <summary>
        /// Destroys all current enemies, restarts ids at 0 and spawns the placements for the
        /// current difficulty.
        /// </summary>
        private void PlaceEnemies()
        {
            foreach (var enemy in Enemies)
                if (enemy != null) Destroy(enemy.gameObject);
            Enemies.Clear();
            nextId = 0;
            foreach (var placement in StageRules.Placements(Save.difficulty))
                Spawn(placement.Kind, new Vector3(placement.X, 0f, placement.Z));
        }

        /// <summary>
        /// Clamps the position through ClampEnemy (not entering) and gives the enemy the next id.
        /// Enemies are only ever added here; dead ones stay in the list until PlaceEnemies or
        /// RestartCheckpoint clears it.
        /// </summary>
        public Enemy Spawn(EnemyKind kind, Vector3 position, bool summoned = false, int twin = 0)
        {
            var enemy = new GameObject(kind + " " + nextId).AddComponent<Enemy>();
            enemy.Init(this, kind, nextId++, ClampEnemy(position), summoned, twin);
            Enemies.Add(enemy);
            return enemy;
        }

        private void Update()
        {
            // Frame time is capped at 0.05 seconds, so a 0.2-second hitch advances the game by
            // only 0.05.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            var input = Controls.Read();
            if (TestInput.HasValue)
            {
                input = TestInput.Value;
                TestInput = null;
            }
            LastInput = input;

            if (Mode == GameMode.Title)
            {
                // The stick is debounced by lockSwitch, while the arrow keys use GetKeyDown edges
                // and need no debounce. Stick left or up means previous; right or down means next.
                bool padReady = Controls.UsingPad && Time.unscaledTime > lockSwitch;
                bool previous = Input.GetKeyDown(KeyCode.LeftArrow) || (padReady && (input.Move.x < -0.5f || input.Move.z > 0.5f));
                bool next = Input.GetKeyDown(KeyCode.RightArrow) || (padReady && (input.Move.x > 0.5f || input.Move.z < -0.5f));
                // Up and down arrows join the left and right arrows only after the first title
                // step.
                if (TitleStep != 0) previous |= Input.GetKeyDown(KeyCode.UpArrow);
                if (TitleStep != 0) next |= Input.GetKeyDown(KeyCode.DownArrow);
                if ((previous || next) && Controls.UsingPad) lockSwitch = Time.unscaledTime + 0.3f;
                if (TitleStep == 1)
                {
                    if (previous) SelectCharacter(Selected - 1);
                    if (next) SelectCharacter(Selected + 1);
                }
                else if (TitleStep == 2)
                {
                    if (previous) SelectDifficulty((int)Save.difficulty - 1);
                    if (next) SelectDifficulty((int)Save.difficulty + 1);
                }
                // Pause backs out one title step; at step 0 it does nothing.
                if (TitleStep > 0 && input.Pause)
                {
                    TitleStep--;
                    Sound.Chime();
                }
            }
            else if (Mode == GameMode.Prologue)
            {
                IntroTime += dt;
                if (Controls.SkipHeld)
                {
                    // Adds dt/1.5 each frame, so at 60 fps about 90 frames of holding reach 1.
                    SkipProgress += dt / 1.5f;
                    if (SkipProgress >= 1f) FinishIntro();
                }
                else SkipProgress = 0f;
                // Mode is checked again because FinishIntro may already have moved to Opening this
                // frame. A press before 3.5 seconds only fast-forwards IntroTime to 3.5; a later
                // press turns the page.
                if (Mode == GameMode.Prologue && !Controls.SkipHeld && (Input.anyKeyDown || Controls.Confirm || input.Light || input.Heavy))
                {
                    if (IntroTime < 3.5f) IntroTime = 3.5f;
                    else AdvanceIntro();
                }
            }
            else if (Mode == GameMode.Opening)
            {
                if (input.Pause) PauseGame();
                else
                {
                    // Confirm is ignored for the first 0.35 seconds of the opening. After that it
                    // completes the opening at once.
                    OpeningTime = Mathf.Min(OpeningDuration, OpeningTime + dt);
                    ApplyOpeningPose(dt);
                    foreach (var enemy in Enemies)
                        if (enemy != null && !enemy.Dead) enemy.TitlePose(OpeningTime);
                    if (OpeningTime >= OpeningDuration || (OpeningTime > 0.35f && Controls.Confirm))
                        CompleteOpening();
                }
            }
            else if (Mode == GameMode.Playing)
            {
                // Returns before the simulation runs, so no time passes on the frame that pauses.
                if (input.Pause)
                {
                    PauseGame();
                    Sound.Chime();
                    return;
                }
                // The shop takes priority over the chest, and opening the shop skips the rest of
                // the frame.
                if (input.Interact)
                {
                    if (NearShop)
                    {
                        OpenShop();
                        return;
                    }
                    if (NearChest) OpenChest();
                }
                // On a gamepad, |Look| above 1 cycles the lock target with a 0.35-second debounce.
                // Otherwise, when a target is already locked, |Look| above 4 cycles it with a
                // 0.3-second debounce.
                if (Controls.UsingPad && Mathf.Abs(Controls.Look) > 1f && Time.unscaledTime > lockSwitch)
                {
                    Hero.CycleTarget();
                    lockSwitch = Time.unscaledTime + 0.35f;
                }
                else if (Hero.Target != null && Mathf.Abs(Controls.Look) > 4f && Time.unscaledTime > lockSwitch)
                {
                    Hero.CycleTarget();
                    lockSwitch = Time.unscaledTime + 0.3f;
                }
                float step = dt;
                // During hit stop the step is 5% of dt: a 0.016-second frame simulates 0.0008
                // seconds, while HitStop itself drops by the full 0.016.
                if (HitStop > 0f)
                {
                    HitStop -= dt;
                    step *= 0.05f;
                }
                Now += step;
                RunTime += step;
                Hero.Tick(input, step);
                // Mode is checked again because the hero's tick can end play, for example through
                // PlayerDied. Enemies are iterated over a copy because their ticks can spawn
                // enemies into the list.
                if (Mode == GameMode.Playing)
                {
                    foreach (var enemy in Enemies.ToArray())
                        if (enemy != null) enemy.Tick(step);
                }
                // An enemy tick can kill the boss and switch to Victory, so Mode is checked once
                // more before effects and progress run.
                if (Mode == GameMode.Playing)
                {
                    Effects.Tick(step);
                    UpdateProgress();
                }
            }
            else if (Mode == GameMode.Shop)
            {
                if (input.Pause || input.Interact) Mode = GameMode.Playing;
            }
            else if (Mode == GameMode.Paused)
            {
                if (input.Pause) ResumeGame();
            }
            else if (Mode == GameMode.Dead && Controls.Confirm)
            {
                RestartCheckpoint();
            }

            // The backdrop shows only after the first title step. The camera renders just
            // FigureLayer on the title screen and every layer (−1) elsewhere.
            bool showBackdrop = Mode == GameMode.Title && TitleStep > 0;
            World.Camera.cullingMask = Mode == GameMode.Title ? 1 << WorldBuilder.FigureLayer : -1;
            if (World.Backdrop && World.Backdrop.activeSelf != showBackdrop)
                World.Backdrop.SetActive(showBackdrop);
            // The world ticks in every mode. On the title screen it gets Vector3.one as its focus
            // instead of the hero position.
            World.Tick(Mode == GameMode.Title ? Vector3.one : Hero.Position, dt, BossStarted, Mode == GameMode.Title);
            // Runs after World.Tick so the opening camera placement overrides the normal camera.
            if (OpeningView) World.OpeningCamera(Hero, OpeningTime);
            // Applied after the camera is placed: a 58 rad/s sine along shakeAxis plus random
            // jitter. At a decay of 2 per second, a 0.22 shake fades out in 0.11 seconds.
            if (Shake > 0f)
            {
                Shake = Mathf.Max(0f, Shake - dt * 2f);
                float wave = Mathf.Sin(Time.unscaledTime * 58f) * Shake;
                World.Camera.transform.position += shakeAxis * wave * 1.7f + UnityEngine.Random.insideUnitSphere * Shake * 0.3f;
            }
            if (Mode == GameMode.Title)
            {
                // Sways the title hero ±9° of yaw around 124°.
                Hero.transform.rotation = Quaternion.Euler(0f, 124f + Mathf.Sin(Time.unscaledTime * 0.4f) * 9f, 0f);
                if (TitleStep > 0) Hero.TitleDemo(dt);
                foreach (var enemy in Enemies)
                    if (enemy != null && !enemy.Dead) enemy.TitlePose(Time.unscaledTime);
            }
            if (bossSilence > 0f) bossSilence -= dt;
        }

        /// <summary>
        /// Turning past the last prologue page finishes the intro instead of syncing narration.
        /// </summary>
        public void AdvanceIntro()
        {
            if (Mode != GameMode.Prologue) return;
            IntroPage++;
            IntroTime = 0f;
            if (IntroPage >= GameData.Prologue.Length)
            {
                FinishIntro();
                return;
            }
            Sound.SyncNarration();
        }

        /// <summary>
        /// Marks the intro as seen and saves it, which lets auto-skip bypass the prologue on later
        /// runs.
        /// </summary>
        public void FinishIntro()
        {
            if (Mode != GameMode.Prologue) return;
            Save.introSeen = true;
            Persist();
            SkipProgress = 0f;
            BeginOpening();
        }

        private void BeginOpening()
        {
            Sound.StopNarration();
            OpeningTime = 0f;
            Mode = GameMode.Opening;
            NotificationUntil = 0f;
            ApplyOpeningPose(0f);
            if (World.Backdrop) World.Backdrop.SetActive(false);
            World.OpeningCamera(Hero, 0f);
        }

        /// <summary>
        /// Works while paused from the opening too, since OpeningView covers that case. It snaps
        /// the pose and camera to the final frame and clears both TestInput and LastInput before
        /// play begins.
        /// </summary>
        public void CompleteOpening()
        {
            if (!OpeningView) return;
            OpeningTime = OpeningDuration;
            ApplyOpeningPose(0f);
            World.OpeningCamera(Hero, OpeningDuration);
            World.EndOpening();
            Mode = resumeMode = GameMode.Playing;
            TestInput = null;
            LastInput = default(InputFrame);
            Sound.StopNarration();
            Notify("D로 전진 · 좌클릭 약공격 · 우클릭 강공격 · Space 대시", 3.8f);
        }

        /// <summary>
        /// walk goes from 0 to 1 as OpeningTime runs from 0.25 to 2.6. The height falls from
        /// BusExit.y to 0 over the first quarter of the walk, and the facing turns to +x between
        /// 2.3 and 2.9. At OpeningTime 0.5375, walk is about 0.122; walk/0.25 ≈ 0.489, which
        /// smoothsteps to about 0.48, so the hero is at about half of BusExit.y.
        /// </summary>
        private void ApplyOpeningPose(float dt)
        {
            float walk = Mathf.Clamp01((OpeningTime - 0.25f) / 2.35f);
            var start = new Vector3(1f, 0f, 0f);
            Hero.transform.position = Vector3.Lerp(World.BusExit, start, walk);
            var position = Hero.transform.position;
            position.y = World.BusExit.y * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(walk / 0.25f)));
            Hero.transform.position = position;
            float turn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((OpeningTime - 2.3f) / 0.6f));
            Hero.Face(Vector3.Slerp((start - World.BusExit).normalized, Vector3.right, turn), 1f);
            // The sword swings at 0.65 only while walk is strictly between 0 and 1.
            Hero.Sword?.Apply(dt, walk > 0f && walk < 1f ? 0.65f : 0f, false, OpeningTime);
        }

        /// <summary>
        /// Only Playing, Opening and Prologue can pause; a call from any other mode is ignored.
        /// </summary>
        public void PauseGame()
        {
            if (Mode != GameMode.Playing && Mode != GameMode.Opening && Mode != GameMode.Prologue) return;
            resumeMode = Mode;
            Mode = GameMode.Paused;
            Sound.SyncNarration();
        }

        public void ResumeGame()
        {
            if (Mode == GameMode.Paused)
            {
                Mode = resumeMode;
                Sound.SyncNarration();
            }
        }

        /// <summary>
        /// Called each Playing frame after the ticks. It moves the stage forward from hero x and
        /// Kills, and each one-time event is guarded by its own flag.
        /// </summary>
        private void UpdateProgress()
        {
            // Passing x 30 grants the relic even if the shop was never visited.
            if (!RelicReceived && Hero.Position.x > 30f) ReceiveRelic();
            UpdateBarrier();
            for (int i = 0; i < StageRules.Arenas.Length; i++)
            {
                // Each arena ambushes once, after the hero reaches its entry. It triggers when one
                // or two non-mini, non-boss enemies remain live in the span from Entry−7 to
                // Exit+3.5. With zero remaining, the arena counts as cleared and nothing spawns.
                if (ambushed[i] || Hero.Position.x < StageRules.Arenas[i].Entry) continue;
                var arena = StageRules.Arenas[i];
                int remaining = Enemies.FindAll(e => e != null && !e.Dead && !e.Mini && !e.Boss && e.Position.x > arena.Entry - 7f && e.Position.x < arena.Exit + 3.5f).Count;
                if (remaining != 0 && remaining <= 2)
                {
                    ambushed[i] = true;
                    // The centre stays 2 units inside the arena. For an arena from 40 to 55 with
                    // the hero at 41, the centre is 42, so a ghoul comes in at x 38.5 from −z and
                    // a skeleton at 45.5 from +z.
                    float center = Mathf.Clamp(Hero.Position.x, arena.Entry + 2f, arena.Exit - 2f);
                    Ambush(EnemyKind.Ghoul, center - 3.5f, -1f);
                    Ambush(EnemyKind.Skeleton, center + 3.5f, 1f);
                    if (Rules.Difficulty != Difficulty.Begin) Ambush(EnemyKind.Ghoul, center + 1.5f, -1f);
                    Notify(arena.Name + " · 담을 넘어 들어온다", 4f);
                    Sound.Growl();
                    Shake = 0.22f;
                }
            }
            // The notice fires once the hero comes within 2.2 of the barrier, and once per locking
            // arena, tracked by lockShown.
            if (LockedBy != null && Hero.Position.x > Barrier - 2.2f && lockShown != LockedBy)
            {
                lockShown = LockedBy;
                Notify(LockedBy + " · 길이 막혔다. 남은 적을 정리하세요", 5f);
            }
            if (LockedBy == null) lockShown = null;
            // The mid checkpoint needs the hero between x 31 and 38 and no live, non-summoned
            // enemy left behind x 30.
            if (!checkpointMid && Hero.Position.x > 31f && Hero.Position.x < 38f
                && !Enemies.Exists(e => e != null && !e.Dead && !e.Summoned && e.Position.x < 30f))
            {
                checkpointMid = true;
                TakeCheckpoint("성유물 안식처", new Vector3(34f, 0f, 1f));
                Notify("안식처 도착 · 체크포인트 저장 · 신부 가까이에서 T", 6f);
            }
            // Two gargoyles spawn as twins 0 and 1 once Kills reaches the difficulty's threshold.
            if (!GargoylesSummoned && Kills >= Rules.KillThreshold)
            {
                GargoylesSummoned = true;
                Spawn(EnemyKind.Gargoyle, new Vector3(68f, 0f, -2f), false, 0);
                Spawn(EnemyKind.Gargoyle, new Vector3(70f, 0f, 2f), false, 1);
                Notify("가고일이 깨어났다 · 석화하지 않은 한 기를 공격하세요", 7f);
                Sound.Growl();
            }
            // The gate condition is left to the difficulty rules. Opening the gate also spawns the
            // forecourt placements.
            if (!GateOpened && Rules.CanOpenGate(Kills, LiveRegulars, Enemies.FindAll(e => e != null && e.Mini && !e.Dead).Count, GargoylesSummoned))
            {
                GateOpened = World.GateOpen = true;
                Notify("대성당의 문이 열렸다 · 앞뜰이 비어 있지 않다", 7f);
                Sound.Chime();
                foreach (var placement in StageRules.Forecourt(Save.difficulty))
                    Spawn(placement.Kind, new Vector3(placement.X, 0f, placement.Z));
            }
            // Refills HP before taking the gate checkpoint, between x 72 and 80.
            if (GateOpened && !checkpointGate && Hero.Position.x > 72f && Hero.Position.x < 80f)
            {
                checkpointGate = true;
                Hero.HP = Hero.MaxHP;
                TakeCheckpoint("대성당 문 앞", new Vector3(74f, 0f, 1f));
            }
            // Passing x 117 spawns the boss at x 138. From then on ClampPosition keeps the hero at
            // x 116 or beyond.
            if (GateOpened && !BossStarted && Hero.Position.x > 117f)
            {
                BossStarted = true;
                Boss = Spawn(EnemyKind.ZombieLord, new Vector3(138f, 0f, 0f));
                Sound.Silence(2f);
                bossSilence = 2f;
                Notify("좀비 로드 · 시체를 부르는 동안 방어가 무너집니다", 7f);
            }
        }

        /// <summary>
        /// Tokens cap how many enemies attack at once. An enemy that already holds one is always
        /// approved, and others are refused while ActiveTokens has reached the limit.
        /// </summary>
        public bool Acquire(Enemy enemy)
        {
            if (enemy.HasToken) return true;
            if (ActiveTokens >= Rules.AttackTokens) return false;
            enemy.HasToken = true;
            return true;
        }

        public bool InSanctuary(Vector3 p)
        {
            // Two fixed zones, near the same x positions as the shop points; neither counts once
            // the boss has started.
            return !BossStarted && ((Mathf.Abs(p.x - 34f) < 3.1f && p.z > 1.4f) || (Mathf.Abs(p.x - 74f) < 1.7f && p.z > 2.2f));
        }

        /// <summary>
        /// Recomputed from scratch every call. The barrier becomes the smallest Exit among entered
        /// arenas that still hold a live, non-petrified enemy of any kind. For example, with the
        /// barrier at 75.8 and an entered arena ending at 52 that still has enemies, Barrier
        /// becomes 52.
        /// </summary>
        private void UpdateBarrier()
        {
            Barrier = BossStarted || GateOpened ? 148f : 75.8f;
            LockedBy = null;
            if (BossStarted) return;
            foreach (var arena in StageRules.Arenas)
            {
                if (Hero.Position.x < arena.Entry) continue;
                if (Enemies.Exists(e => e != null && !e.Dead && !e.Petrified && e.Position.x > arena.Entry - 7f && e.Position.x < arena.Exit + 3.5f)
                    && arena.Exit < Barrier)
                {
                    Barrier = arena.Exit;
                    LockedBy = arena.Name;
                }
            }
        }

        public void AddObstacle(Vector3 p, float radius)
        {
            Obstacles.Add(new Vector4(p.x, p.z, radius, 0f));
        }

        /// <summary>
        /// Each obstacle in list order pushes the point out to its rim at radius + grow. A point at
        /// the exact centre is pushed along +x. For an obstacle at (10, 0) with radius 1 and grow
        /// 0.42, a point at (10.5, 0) ends at (11.42, 0).
        /// </summary>
        private Vector3 PushOut(Vector3 p, float grow)
        {
            foreach (var obstacle in Obstacles)
            {
                float dx = p.x - obstacle.x;
                float dz = p.z - obstacle.y;
                float reach = obstacle.z + grow;
                float distance = Mathf.Sqrt(dx * dx + dz * dz);
                if (distance >= reach) continue;
                if (distance < 0.0001f)
                    p.x = obstacle.x + reach;
                else
                {
                    p.x = obstacle.x + dx / distance * reach;
                    p.z = obstacle.y + dz / distance * reach;
                }
            }
            return p;
        }

        /// <summary>
        /// Returns the highest quarter-sine bump among the obstacles. The peak at a centre is 0.42
        /// + 0.22·radius (0.64 for radius 1), falling to 0 at radius + 0.55.
        /// </summary>
        public float VaultHeight(Vector3 p)
        {
            float height = 0f;
            foreach (var obstacle in Obstacles)
            {
                float dx = p.x - obstacle.x;
                float dz = p.z - obstacle.y;
                float reach = obstacle.z + 0.55f;
                float distance = Mathf.Sqrt(dx * dx + dz * dz);
                if (distance < reach)
                    height = Mathf.Max(height, Mathf.Sin(Mathf.Clamp01(1f - distance / reach) * Mathf.PI * 0.5f) * (0.42f + obstacle.z * 0.22f));
            }
            return height;
        }

        public Vector3 ClampPosition(Vector3 p, bool vaulting = false)
        {
            // Keeps the hero on the ground, within z ±6.6 and between the start wall (x 116 after
            // the boss starts) and Barrier. Vaulting skips obstacle push-out but not the bus.
            p.y = 0f;
            p.z = Mathf.Clamp(p.z, -6.6f, 6.6f);
            p.x = Mathf.Clamp(p.x, BossStarted ? 116f : -3f, Barrier);
            if (!vaulting) p = PushOut(p, 0.42f);
            p = World.KeepOutsideBus(p, 0.42f);
            return p;
        }

        public Vector3 ClampEnemy(Vector3 p, bool entering = false)
        {
            // Enemies ignore Barrier and may range over x −3 to 148. While entering they get z
            // ±10.6 and skip obstacle push-out.
            p.y = 0f;
            float limit = entering ? 10.6f : 6.55f;
            p.z = Mathf.Clamp(p.z, -limit, limit);
            p.x = Mathf.Clamp(p.x, -3f, 148f);
            if (!entering) p = PushOut(p, 0.36f);
            p = World.KeepOutsideBus(p, 0.36f);
            return p;
        }

        public Enemy Ambush(EnemyKind kind, float x, float side)
        {
            // Spawn clamps the position to the play strip. The transform is then moved out to z
            // ±10.2 off the strip, and Entry walks it back in, since ClampEnemy allows
            // ±10.6 while entering.
            var enemy = Spawn(kind, new Vector3(x, 0f, side * 6.4f));
            enemy.transform.position = new Vector3(x, 0f, side * 10.2f);
            // Faces the arriving enemy toward the strip; Entry = 1.5 is the value handed to the
            // enemy for its walk in.
            enemy.Face(new Vector3(0f, 0f, -side), 1f);
            enemy.Entry = 1.5f;
            Effects.Ripple(enemy.Position, new Color(0.85f, 0.28f, 0.16f), 2.4f, 0.5f);
            Effects.Sparks(enemy.Position + Vector3.up * 1.1f, 14);
            return enemy;
        }

        /// <summary>
        /// Returns the closest enemy strictly within range, skipping dead, resurrecting and
        /// petrified ones, or null when none qualifies.
        /// </summary>
        public Enemy NearestEnemy(Vector3 p, float range)
        {
            Enemy nearest = null;
            float best = range;
            foreach (var enemy in Enemies)
            {
                if (enemy == null || enemy.Dead || enemy.Resurrection > 0f || enemy.Petrified) continue;
                float distance = Vector3.Distance(p, enemy.Position);
                if (distance < best)
                {
                    best = distance;
                    nearest = enemy;
                }
            }
            return nearest;
        }

        public void EnemyDied(Enemy enemy)
        {
            if (!enemy.Summoned)
            {
                // Summoned enemies give nothing. The base silver is 150 for the boss, 60 for a
                // mini, 22 for a skeleton and 10 otherwise, scaled by Rules.Silver. Only regular
                // enemies count toward Kills.
                int silver = Rules.Silver(enemy.Boss ? 150 : enemy.Mini ? 60 : enemy.Kind == EnemyKind.Skeleton ? 22 : 10);
                Save.silver += silver;
                Effects.Label(enemy.Position + Vector3.up * 3f, "+" + silver + " 은화", new Color(0.95f, 0.76f, 0.4f));
                if (!enemy.Mini && !enemy.Boss) Kills++;
            }
            // The boss's death kills every summoned enemy, clears the checkpoint, records the
            // clear, saves and enters Victory.
            if (enemy.Boss)
            {
                foreach (var other in Enemies)
                {
                    if (other != null && other.Summoned)
                    {
                        other.Dead = true;
                        other.CancelAttack();
                    }
                }
                Effects.ClearAll();
                // With the checkpoint gone, RestartCheckpoint does nothing, and ReturnTitle and
                // OnApplicationQuit keep the current Save rather than reverting it.
                checkpoint = null;
                Save.cleared = true;
                Persist();
                Mode = GameMode.Victory;
                Sound.Chime();
            }
        }

        public void OpenChest()
        {
            // Opens once per run; the chest object is hidden, and a restart restores that state
            // from the checkpoint.
            if (ChestOpened) return;
            ChestOpened = true;
            int silver = Rules.Silver(60);
            Save.silver += silver;
            World.Chest.gameObject.SetActive(false);
            Notify("숨겨진 성물함 · 은화 " + silver + " 획득", 3.8f);
            Sound.Chime();
            Effects.Sparks(new Vector3(19f, 0.6f, -4.6f), 24);
        }

        /// <summary>
        /// Shop mode halts the simulation, since Update only watches for Pause or Interact there.
        /// Pending enemy attacks are cancelled, and the relic is granted if it has not been yet.
        /// </summary>
        public void OpenShop()
        {
            Mode = GameMode.Shop;
            foreach (var enemy in Enemies)
                if (enemy != null) enemy.CancelAttack();
            ReceiveRelic();
        }

        private void ReceiveRelic()
        {
            // Once per run: it refills HP, raises Qi to at least 25 and adds
            // GameData.WelcomeSilver to the save.
            if (RelicReceived) return;
            RelicReceived = true;
            Hero.HP = Hero.MaxHP;
            Hero.Qi = Mathf.Max(Hero.Qi, 25f);
            Save.silver += GameData.WelcomeSilver;
            Notify("신부: 성유물과 은화 100을 받으세요. 상점에서 첫 기술을 배울 수 있습니다.", 7f);
            Sound.Chime();
        }

        public bool Purchase(int item)
        {
            // Items: 0 is a full heal for 120, 1 a potion for 80 (at most 3 held), 2 a full Qi
            // refill for 60, and 3 the next skill at the table price. Checks run in order: item
            // range, already full, then silver.
            if (Mode != GameMode.Shop || item < 0 || item > 3) return false;
            int price;
            switch (item)
            {
                case 0: price = 120; break;
                case 1: price = 80; break;
                case 2: price = 60; break;
                // At skill level 4 or above the price is int.MaxValue, but that price is never
                // charged because the level check below returns first.
                default: price = Hero.SkillLevel >= 4 ? int.MaxValue : GameData.SkillPrices[Hero.SkillLevel]; break;
            }
            if (item == 0 && Hero.HP >= Hero.MaxHP)
            {
                Notify("이미 체력이 가득 찼습니다.", 3.8f);
                return false;
            }
            if (item == 1 && Hero.Potions >= 3)
            {
                Notify("포션은 최대 3개까지 소지할 수 있습니다.", 3.8f);
                return false;
            }
            if (item == 2 && Hero.Qi >= 100f)
            {
                Notify("기가 가득 찼습니다.", 3.8f);
                return false;
            }
            if (item == 3 && Hero.SkillLevel >= 4) return false;
            if (Save.silver < price)
            {
                Notify("은화가 부족합니다.", 3.8f);
                return false;
            }
            Save.silver -= price;
            if (item == 0) Hero.HP = Hero.MaxHP;
            if (item == 1) Hero.Potions++;
            if (item == 2) Hero.Qi = 100f;
            if (item == 3) Save.skillLevels[Selected]++;
            Sound.Chime();
            Notify(item == 3 ? Hero.Spec.Skills[Hero.SkillLevel - 1] + " 해금" : "구매 완료", 3.8f);
            // Success takes a checkpoint at the hero's position under the current name, so a later
            // restart keeps the purchase and the spent silver.
            TakeCheckpoint(CheckpointName, Hero.Position);
            Persist();
            return true;
        }

        /// <summary>
        /// Records Save.Copy(), the run counters, the hero's potions and Qi, the flags and a
        /// snapshot of every enemy, including dead ones, then saves.
        /// </summary>
        private void TakeCheckpoint(string name, Vector3 position)
        {
            CheckpointName = name;
            checkpoint = new Checkpoint
            {
                save = Save.Copy(),
                position = position,
                kills = Kills,
                potions = Hero.Potions,
                qi = Hero.Qi,
                gargoyles = GargoylesSummoned,
                gate = GateOpened,
                chest = ChestOpened,
                relic = RelicReceived,
                midCheckpoint = checkpointMid,
                gateCheckpoint = checkpointGate,
                name = name
            };
            // Cloned because ambushed keeps changing after the snapshot; Clone on a bool array
            // copies the values.
            checkpoint.ambushes = (bool[])ambushed.Clone();
            foreach (var enemy in Enemies)
            {
                if (enemy == null) continue;
                checkpoint.enemies.Add(new EnemySnapshot
                {
                    kind = enemy.Kind,
                    id = enemy.Id,
                    twin = enemy.Twin,
                    p = enemy.Position,
                    hp = enemy.HP,
                    resurrection = enemy.Resurrection,
                    dead = enemy.Dead,
                    rebuilt = enemy.Rebuilt,
                    summoned = enemy.Summoned,
                    explosive = enemy.Explosive
                });
            }
            Persist();
        }

        /// <summary>
        /// Rebuilds the run from the snapshot. The hero is recreated fresh with the stored potions
        /// and Qi, and every enemy is respawned from its snapshot.
        /// </summary>
        public void RestartCheckpoint()
        {
            if (checkpoint == null) return;
            World.EndOpening();
            resumeMode = GameMode.Playing;
            // The save is rebuilt from the checkpoint's copy through WithPreferencesFrom, using
            // the current Save.
            Save = checkpoint.save.WithPreferencesFrom(Save);
            Kills = checkpoint.kills;
            GargoylesSummoned = checkpoint.gargoyles;
            GateOpened = World.GateOpen = checkpoint.gate;
            ChestOpened = checkpoint.chest;
            RelicReceived = checkpoint.relic;
            checkpointMid = checkpoint.midCheckpoint;
            checkpointGate = checkpoint.gateCheckpoint;
            CheckpointName = checkpoint.name;
            Array.Copy(checkpoint.ambushes, ambushed, ambushed.Length);
            BossStarted = false;
            Boss = null;
            Effects.ClearAll();
            HitStop = Shake = bossSilence = 0f;
            CreateHero(Selected);
            Hero.transform.position = checkpoint.position;
            Hero.Potions = checkpoint.potions;
            Hero.Qi = checkpoint.qi;
            foreach (var enemy in Enemies)
                if (enemy != null) Destroy(enemy.gameObject);
            Enemies.Clear();
            nextId = 0;
            // Respawned through Spawn, then the snapshot id and state overwrite the new values.
            // Dead enemies are respawned but deactivated, so the list matches the snapshot.
            foreach (var snapshot in checkpoint.enemies)
            {
                var enemy = Spawn(snapshot.kind, snapshot.p, snapshot.summoned, snapshot.twin);
                enemy.Id = snapshot.id;
                enemy.Rebuilt = snapshot.rebuilt;
                enemy.Explosive = snapshot.explosive;
                enemy.HP = snapshot.hp;
                enemy.Resurrection = snapshot.resurrection;
                enemy.Dead = snapshot.dead;
                if (enemy.Dead) enemy.gameObject.SetActive(false);
            }
            // Ids restart at 100 after a restore, or past the highest snapshot id copied back into
            // restored enemies, so later spawns don't collide with them.
            nextId = 100;
            foreach (var snapshot in checkpoint.enemies) nextId = Mathf.Max(nextId, snapshot.id + 1);
            World.Chest.gameObject.SetActive(!ChestOpened);
            Mode = GameMode.Playing;
            // Recomputed at once so ClampPosition uses the restored barrier before the next
            // UpdateProgress.
            UpdateBarrier();
            Notify(checkpoint.name + "에서 다시 시작합니다. 체력이 회복되었습니다.", 3.8f);
        }

        public void Kick(Vector3 direction, float power)
        {
            // Only the horizontal part sets the shake axis; a near-zero direction keeps the old
            // axis but still raises Shake.
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.001f) shakeAxis = direction.normalized;
            Shake = Mathf.Max(Shake, power);
        }

        /// <summary>
        /// Enters Dead mode, where Confirm in Update calls RestartCheckpoint.
        /// </summary>
        public void PlayerDied()
        {
            Deaths++;
            Mode = GameMode.Dead;
            Hero.CurePoison();
            Effects.Status.Clear();
            Effects.Imported.Clear();
            Sound.Growl();
        }

        public void ReturnTitle()
        {
            Sound.StopNarration();
            World.EndOpening();
            resumeMode = GameMode.Playing;
            // Outside victory, the save reverts to the checkpoint's, dropping progress made since
            // the last checkpoint before it is written.
            if (Mode != GameMode.Victory && checkpoint != null)
                Save = checkpoint.save.WithPreferencesFrom(Save);
            checkpoint = null;
            HitStop = Shake = bossSilence = 0f;
            NotificationUntil = 0f;
            Persist();
            Mode = GameMode.Title;
            TitleStep = 0;
            BossStarted = false;
            Effects.ClearAll();
            CreateHero(Selected);
            PlaceEnemies();
            GateOpened = World.GateOpen = false;
            Boss = null;
        }

        public void Persist()
        {
            // Writes only in normal runs; smoke-test and recording runs never touch the stored
            // save.
            if (!Testing && !Recording) Save.Write();
        }

        public void Notify(string text, float seconds = 3.8f)
        {
            Notification = text;
            // Replaces any current notice. It uses unscaled time, so hit stop does not lengthen
            // its display.
            NotificationUntil = Time.unscaledTime + seconds;
        }

        private void OnApplicationFocus(bool focus)
        {
            // Losing focus pauses normal runs; PauseGame ignores modes that cannot pause.
            if (!focus && !Testing && !Recording) PauseGame();
        }

        private void OnApplicationQuit()
        {
            if (Testing || Recording) return;
            (checkpoint != null && Mode != GameMode.Victory ? checkpoint.save.WithPreferencesFrom(Save) : Save).Write();
        }

        /// <summary>
        /// State needed to respawn one enemy on restore: kind, id, twin index, position, HP,
        /// resurrection timer and flags.
        /// </summary>
        [Serializable]
        private class EnemySnapshot
        {
            public EnemyKind kind;
            public int id;
            public int twin;
            public Vector3 p;
            public float hp;
            public float resurrection;
            public bool dead;
            public bool rebuilt;
            public bool summoned;
            public bool explosive;
        }

        /// <summary>
        /// Holds everything RestartCheckpoint restores. Each TakeCheckpoint builds a new instance
        /// rather than editing the old one.
        /// </summary>
        private class Checkpoint
        {
            public SaveData save;
            public Vector3 position;
            public int kills;
            public int potions;
            public float qi;
            public bool gargoyles;
            public bool gate;
            public bool chest;
            public bool relic;
            public bool midCheckpoint;
            public bool gateCheckpoint;
            public bool[] ambushes;
            public string name;
            public List<EnemySnapshot> enemies = new List<EnemySnapshot>();
        }
    }
}
