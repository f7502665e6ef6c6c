/*
 * Runs automated gameplay checks against the Game component on the same GameObject and writes a
 * pass or fail report, with screenshots, to an output folder. Start picks which groups of checks
 * run from command-line flags and then runs them in order as coroutines. Every result goes through
 * Check, which either adds the name to the passed list or writes a failure report, asks the
 * application to quit with exit code 1 and throws to stop the running coroutine. Update enforces a
 * realtime watchdog, and OnLog turns any logged error, exception or assert into a failure. Most
 * groups begin from PrepareFighter, drive Player and Enemy directly with fixed-delta Tick calls,
 * and finish by restoring the saved data and returning to the title.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
namespace Jalrotec
{
/// <summary>
/// Start looks up Game with GetComponent, so this component must sit on the same GameObject as
/// Game. Until Start runs, g is null, which is why Write checks it before reading game state.
/// </summary>
public class Playtest : MonoBehaviour
{
    /// <summary>
    /// Assigned at the top of Start from GetComponent&lt;Game&gt;(); OnLog can call Write before
    /// that happens.
    /// </summary>
    Game g;
    /// <summary>
    /// Names of passing checks, in the order they passed. Write copies all of them under the header
    /// lines. CheckSilent never adds to this list.
    /// </summary>
    readonly List<string> passed = new List<string>();
    /// <summary>
    /// Absolute output folder for playtest.txt, the PNG captures and the particle dumps. Awake
    /// resolves it and creates it.
    /// </summary>
    string directory;
    /// <summary>
    /// Becomes true at the first recorded failure and is never reset. It stops the watchdog and
    /// OnLog from writing a second report, and the Victory check after the traversal reads it.
    /// </summary>
    bool failed;
    /// <summary>
    /// Set from the --offscreen-test flag. Capture then renders the world camera into a texture
    /// instead of grabbing the screen, and Write notes which capture mode was used.
    /// </summary>
    bool offscreen;
    /// <summary>
    /// Deadline on Time.realtimeSinceStartup. Update fails the run once the clock passes it. The
    /// traversal in Start moves it later.
    /// </summary>
    float timeout;

    void Awake()
    {
        // Awake runs before Start, so the flags and output folder are ready before any check or
        // capture uses them.
        string[] args = Environment.GetCommandLineArgs();
        offscreen = Array.Exists(args,a=>a=="--offscreen-test");
        // IndexOf returns -1 when the flag is absent. The bounds check on output+1 also sends a
        // trailing "--test-output" that has no value to the default folder, instead of reading
        // past the end of the array.
        int output=Array.IndexOf(args,"--test-output");
        // The default folder is three levels above Application.dataPath, in a folder named
        // Verification. GetFullPath folds the ".." segments into an absolute path.
        directory=output>=0&&output+1<args.Length?Path.GetFullPath(args[output+1]):
            Path.GetFullPath(Path.Combine(Application.dataPath,"..","..","..","Verification"));
        // CreateDirectory does nothing when the folder already exists. It is needed because
        // File.WriteAllBytes and File.WriteAllLines do not create missing folders.
        Directory.CreateDirectory(directory);
        // Wall-clock budget of 280 seconds from Awake, moved when the traversal starts. Realtime is
        // used so that paused or manually ticked game time cannot stall the watchdog.
        timeout=Time.realtimeSinceStartup+280;
        // Zeroes the global listener volume and pauses the listener so a check run plays no sound.
        // The narration checks read clip positions and flags from Soundscape, not what is heard.
        AudioListener.volume=0;
        AudioListener.pause=true;
        // Every Unity log message now reaches OnLog. OnDestroy removes the handler so the static
        // event does not keep calling a destroyed component.
        Application.logMessageReceived+=OnLog;
    }

    void OnDestroy(){Application.logMessageReceived-=OnLog;}

    /// <summary>
    /// Watchdog. It runs every frame, whatever the game mode and time scale.
    /// </summary>
    void Update()
    {
        // When the deadline passes, Check(false) writes the report and then throws inside Update.
        // Unity logs that exception, but failed is already true, so OnLog does not write a second
        // report.
        if(!failed && Time.realtimeSinceStartup>timeout)
            Check(false,"Playtest watchdog timeout");
    }

    /// <summary>
    /// Turns any Error, Exception or Assert log into a failure. Warnings and plain logs are
    /// ignored. Only the first failure writes a report, because of the failed guard.
    /// </summary>
    void OnLog(string message,string stack,LogType type)
    {
        // Check logs its own failure with Debug.LogError after setting failed, so that log line
        // passes through here without overwriting the "FAIL:" report Check already wrote.
        if(!failed&&(type==LogType.Exception||type==LogType.Error||type==LogType.Assert))
        {
            failed=true;
            Write("FAIL: runtime error: "+message);
            // Exit code 1 marks the failure for whatever launched the player. Application.Quit is
            // ignored inside the editor, so there only the report shows the result.
            Application.Quit(1);
        }
    }

    /// <summary>
    /// The single point through which results are recorded. A pass is appended to passed and
    /// logged. A failure sets failed, logs, writes the report, requests quit and throws.
    /// </summary>
    void Check(bool result,string name)
    {
        if(!result)
        {
            // Must be set before Debug.LogError below. Otherwise OnLog would receive that error
            // while failed is still false and replace the report with a "runtime error" line.
            failed=true;
            Debug.LogError("PLAYTEST FAIL: "+name);
            Write("FAIL: "+name);
            Application.Quit(1);
            // Application.Quit does not stop execution at once. Throwing aborts the calling
            // coroutine, so no later step runs against a state already known to be broken. When
            // Check is called inside Capture's try block, that block's finally still restores the
            // camera.
            throw new Exception(name);
        }
        // Passing names accumulate for the whole run. The final report therefore lists every check
        // that passed before the outcome.
        passed.Add(name);
        Debug.Log("PLAYTEST PASS: "+name);
    }

    /// <summary>
    /// Chooses the run from command-line flags. --vfx-test and --narration-test each run only their
    /// own groups and take precedence in that order. Otherwise the heavy, buff and village groups
    /// always run first. Then --revision-test runs a short combat subset and --opening-test stops
    /// after the opening checks. With neither flag, the full suite and the stage traversal follow.
    /// Each path ends by writing "PASS — complete" and quitting with code 0.
    /// </summary>
    IEnumerator Start()
    {
        g=GetComponent<Game>();
        // Realtime wait, so a zero Time.timeScale cannot hold the run before the first check.
        yield return new WaitForSecondsRealtime(2f);
        string[] args=Environment.GetCommandLineArgs();
        // The VFX-only run checks imported effects and poison, then exits without touching the
        // title or traversal.
        if(Array.Exists(args,flag=>flag=="--vfx-test"))
        {
            yield return CheckImportedEffects();
            yield return CheckPoisonAttacks();
            Write("PASS — complete");
            Application.Quit(0);
            yield break;
        }
        // The narration-only run checks story voice playback and then the opening camera, which
        // also checks the arrival narration.
        if(Array.Exists(args,flag=>flag=="--narration-test"))
        {
            yield return CheckStoryNarration();
            yield return CheckOpeningCamera();
            Write("PASS — complete");
            Application.Quit(0);
            yield break;
        }
        // These three groups run ahead of every flag except --vfx-test and --narration-test,
        // including the short --revision-test path.
        yield return CheckHeavyAttacks();
        yield return CheckTimedBuffIndicators();
        yield return CheckVillageBackground();
        // The revision subset covers sword combat, the opening camera, the taekwondo combo, how
        // long kicks hold a straight leg, and the aerial kick.
        if(Array.Exists(args,flag=>flag=="--revision-test"))
        {
            yield return CheckSwordCombat();
            yield return CheckOpeningCamera();
            yield return CheckSeaCombo();
            yield return CheckSeaVisibleExtension();
            yield return CheckAerialKick();
            Write("PASS — complete");
            Application.Quit(0);
            yield break;
        }
        // The first screenshot is taken on the title screen, before any run has started.
        yield return Capture("01-title");
        yield return CheckNewRunEconomy();
        yield return CheckOpeningCamera();
        // This flag ends the run right after the new-game economy and opening camera checks.
        if(Array.Exists(args,flag=>flag=="--opening-test"))
        {
            Write("PASS — complete");
            Application.Quit(0);
            yield break;
        }
        yield return CheckSwordCombat();
        yield return CheckSeaCombo();
        yield return CheckSeaVisibleExtension();
        yield return CheckImportedEffects();
        yield return CheckPoisonAttacks();
        yield return CheckIaiCounterWeavingAndRecoil();
        yield return CheckDashAttacks();
        yield return CheckAerialKick();
        yield return CheckHeadAcrossFighters();
        // CheckBundledFont and CheckImpactAudio are plain methods, not coroutines. They run
        // synchronously in the current frame and are not yielded.
        CheckBundledFont();
        CheckImpactAudio();
        yield return CheckStanceTriangle();
        yield return CheckKneeAndAnkle();
        yield return CheckStreetObstacles();
        yield return CheckBoughtSkeleton();
        yield return CheckGuardAmbushSupportAndSkills();

        // Begin difficulty rules, checked right after CheckGuardAmbushSupportAndSkills has
        // restored the saved difficulty.
        Check(g.Rules.KillThreshold==14,"Begin: fourteen kills trigger the gargoyles");
        // Both values fit a factor of 1.3 on this difficulty: 10 × 1.3 = 13 and 60 × 1.3 = 78.
        Check(g.Rules.Silver(10)==13&&g.Rules.Silver(60)==78,"Begin silver multiplier");
        // The two refused cases pass 14 with a 1 in either of the next two arguments. The accepted
        // case passes 18 with both at zero.
        Check(!g.Rules.CanOpenGate(14,1,0,true)&&!g.Rules.CanOpenGate(14,0,1,true)&&g.Rules.CanOpenGate(18,0,0,true),
            "Gate requires every regular enemy and both gargoyles");
        // Levels 0 to 2 are checked in turn. Each one starts a fresh run, skips the prologue and
        // opening, checks the scaled numbers, and returns to the title before the next level.
        for(int level=0;level<3;level++)
        {
            g.SelectDifficulty(level);
            g.StartRun(); g.FinishIntro(); g.CompleteOpening();
            // Street placements grow by six per level: 18, 24 and 30.
            Check(g.Enemies.Count==18+level*6,"Difficulty street placements "+level);
            // The forecourt adds three placements from level 1 and two more from level 2. For
            // level 2 that is 8 + 3 + 2 = 13.
            Check(StageRules.Forecourt((Difficulty)level).Length==8+(level>0?3:0)+(level>1?2:0),
                "Difficulty forecourt placements "+level);
            // Enemy 0's base maximum health of 66 must be scaled exactly by this level's
            // EnemyHealthScale.
            Check(Mathf.Approximately(g.Enemies[0].MaxHP,66f*g.Rules.EnemyHealthScale),"Difficulty health scaling "+level);
            float health=g.Hero.HP;
            // Hits from one unit to the right with raw damage 20. The loss must equal 20 ×
            // EnemyDamageScale.
            g.Hero.TakeHit(20f,g.Hero.Position+Vector3.right,false);
            Check(Mathf.Approximately(health-g.Hero.HP,20f*g.Rules.EnemyDamageScale),"Difficulty damage scaling "+level);
            // Every enemy up to the token count can acquire an attack slot, and the next one in
            // the list is refused.
            for(int token=0;token<g.Rules.AttackTokens;token++)
                Check(g.Acquire(g.Enemies[token]),"Allowed attacker "+level+"/"+token);
            Check(!g.Acquire(g.Enemies[g.Rules.AttackTokens]),"Attack-token ceiling "+level);
            // The chest reward is measured as the difference in silver, so the starting balance
            // does not matter.
            int silver=g.Save.silver;
            // Opening the chest twice must still pay only one Silver(60).
            g.OpenChest(); g.OpenChest();
            Check(g.Save.silver-silver==g.Rules.Silver(60),"Difficulty chest reward cannot duplicate "+level);
            g.ReturnTitle();
        }
        // Resets to difficulty 0 before the per-character checks.
        g.SelectDifficulty(0);
        // Each fighter's maximum health must come straight from its GameData.Fighters entry, and a
        // close-up is taken of each.
        for(int character=0;character<3;character++)
        {
            g.SelectCharacter(character);
            Check(g.Hero.MaxHP==GameData.Fighters[character].Health,"Character stats "+character);
            yield return Capture("character-0"+(character+1),true);
        }

        // Walks the title, gallery and title-step flow through GameHUD's focus calls, with no
        // pointer input at all.
        GameHUD hud=g.GetComponent<GameHUD>();
        g.ReturnTitle();
        hud.ResetFocus();
        // Focus cycles 0, 1, 2 and back to 0. The checks pin that order: begin, then gallery, then
        // quit.
        Check(hud.Focus==0,"Title focus starts on the begin action");
        hud.CycleTitleFocus();
        Check(hud.Focus==1,"Title focus cycles to the gallery");
        hud.CycleTitleFocus();
        Check(hud.Focus==2,"Title focus cycles to quit");
        hud.CycleTitleFocus();
        Check(hud.Focus==0,"Title focus wraps back to the begin action");
        // One more cycle lands on 1, the gallery, and activating it must switch the mode to
        // Gallery.
        hud.CycleTitleFocus();
        hud.ActivateFocus();
        Check(g.Mode==GameMode.Gallery,"Gallery opens from the title without a mouse");
        // With introSeen cleared, activating focus 0 inside the gallery returns to the title. With
        // introSeen set again, the same action toggles autoSkip instead. The two cases together
        // show the gallery's first action depends on introSeen.
        g.Save.introSeen=false;
        hud.ResetFocus();
        hud.ActivateFocus();
        Check(g.Mode==GameMode.Title,"Gallery returns to the title without a mouse");
        g.Save.introSeen=true;
        g.Mode=GameMode.Gallery;
        hud.ResetFocus();
        // The autoSkip value is saved before the toggle and put back after it, so later checks
        // start from the same preference.
        bool autoSkip=g.Save.autoSkip;
        hud.ActivateFocus();
        Check(g.Save.autoSkip!=autoSkip,"Gallery auto-skip toggles without a mouse");
        g.Save.autoSkip=autoSkip;
        g.Mode=GameMode.Title;
        // TitleStep 0 is the first title step. Activating the begin action moves to step 1, the
        // fighter step. AdvanceTitleStep then moves to step 2, and advancing from step 2 starts
        // the run.
        g.TitleStep=0;
        hud.ResetFocus();
        hud.ActivateFocus();
        Check(g.TitleStep==1,"Title opens the fighter step without a mouse");
        g.SelectCharacter(2);
        Check(g.Selected==2,"The fighter step picks a fighter");
        hud.AdvanceTitleStep();
        Check(g.TitleStep==2,"The fighter step leads to the night step");
        g.SelectDifficulty(1);
        Check(g.Save.difficulty==Difficulty.Normal,"The night step picks a difficulty");
        hud.AdvanceTitleStep();
        // Prologue, Opening and Playing are all accepted, because which one a new run enters
        // depends on the saved intro flags.
        Check(g.Mode==GameMode.Prologue||g.Mode==GameMode.Opening||g.Mode==GameMode.Playing,
            "The night step starts the run without a mouse");
        // ReturnTitle must rewind TitleStep to 0. Fighter, difficulty and focus are then reset so
        // later groups start from fighter 0 on difficulty 0.
        g.ReturnTitle();
        Check(g.TitleStep==0,"Returning to the title rewinds to the first step");
        g.SelectCharacter(0);
        g.SelectDifficulty(0);
        hud.ResetFocus();

        // A fresh SaveData, and the checks that follow expect the level-0 figures: 18 placements,
        // two attack tokens, and incoming damage halved (20 becomes 10).
        g.Save=new SaveData();
        g.SelectCharacter(0);
        g.StartRun(); g.FinishIntro(); g.CompleteOpening();
        Check(g.Enemies.Count==18,"Eighteen street placements before the gate");
        // Short-circuit order matters here. Enemies 0 and 1 each take a token before enemy 2 is
        // refused.
        Check(g.Acquire(g.Enemies[0])&&g.Acquire(g.Enemies[1])&&!g.Acquire(g.Enemies[2]),"Maximum two concurrent attackers");
        // Every enemy gives its token back, so the acquisitions above do not carry into the damage
        // and shop checks.
        foreach(Enemy enemy in g.Enemies) enemy.Release();
        float hp=g.Hero.HP;
        // With Invulnerable above zero, the hit must change nothing.
        g.Hero.Invulnerable=0.3f;
        g.Hero.TakeHit(20f,g.Hero.Position+Vector3.right,false);
        Check(g.Hero.HP==hp,"Dash invulnerability blocks damage");
        g.Hero.Invulnerable=0f;
        // Once invulnerability is cleared, the same 20-point hit must remove exactly 10 at level
        // 0.
        g.Hero.TakeHit(20f,g.Hero.Position+Vector3.right,false);
        Check(Mathf.Approximately(g.Hero.HP,hp-10f),"Easy incoming damage is fifty percent");
        // RestartCheckpoint must refill health and reset the kill count.
        g.RestartCheckpoint();
        Check(g.Hero.HP==g.Hero.MaxHP&&g.Kills==0,"Checkpoint restores health and encounter state");
        // Places the hero at (34, 0, 3) before opening the shop. CheckPoisonAttacks uses the same
        // point as the priest sanctuary.
        g.Hero.transform.position=new Vector3(34f,0f,3f);
        g.OpenShop();
        // With 1000 silver, skill 3 costs 250 for the first level and 450 for the second: 1000 −
        // 250 = 750, then 750 − 450 = 300.
        g.Save.silver=1000;
        Check(g.Purchase(3)&&g.Hero.SkillLevel==1&&g.Save.silver==750,"First skill purchase deducts 250 silver");
        // The third buy of skill 3 must fail at 300 silver. Indexes -1 and 4 are refused and leave
        // the balance unchanged.
        Check(g.Purchase(3)&&g.Hero.SkillLevel==2&&g.Save.silver==300,"Sequential skill purchase deducts 450 silver");
        Check(!g.Purchase(3)&&g.Save.silver==300,"Insufficient currency cannot buy skill three");
        Check(!g.Purchase(-1)&&!g.Purchase(4)&&g.Save.silver==300,"Invalid shop selections cannot spend silver");
        g.Hero.Qi=0f;
        // Purchase(2) fills Qi to 100. The 240 expected after the restart below means it cost 60
        // of the 300.
        Check(g.Purchase(2)&&g.Hero.Qi==100f,"Qi purchase fills gauge");
        g.Save.volume=0.23f;
        g.Save.autoSkip=true;
        // The restart must keep the bought skill level, the full Qi and the spent balance, along
        // with the intro and preference flags.
        g.RestartCheckpoint();
        Check(g.Hero.Qi==100f&&g.Save.silver==240&&g.Hero.SkillLevel==2,"Checkpoint preserves purchased skills, Qi and currency");
        Check(g.Save.introSeen&&g.Save.autoSkip&&Mathf.Approximately(g.Save.volume,0.23f),
            "Checkpoint preserves viewed intro and preferences");
        g.OpenShop();
        g.Save.silver=300;
        // At three carried potions, the potion purchase must be refused without spending silver.
        g.Hero.Potions=3;
        Check(!g.Purchase(1)&&g.Save.silver==300,"Potion carry limit cannot spend silver");
        g.Hero.Potions=1;
        g.Hero.HP=20f;
        // At 20 HP, one potion brings the hero to 92. If it restores 60 % of maximum health, that
        // fits a maximum of 120: 20 + 0.6 × 120 = 92.
        g.Hero.UsePotion();
        Check(Mathf.Approximately(g.Hero.HP,92f)&&g.Hero.Potions==0,"Potion restores sixty percent of maximum health");
        // Realtime wait before the sanctuary screenshot. Time.timeScale cannot stretch it.
        yield return new WaitForSecondsRealtime(1f);
        yield return Capture("02-sanctuary");

        // Full stage traversal with ordinary player inputs.
        g.Save=new SaveData();
        // Mode is forced back to Title before StartRun, so the run starts from the state the title
        // screen would give.
        g.Mode=GameMode.Title;
        g.StartRun(); g.FinishIntro(); g.CompleteOpening();
        // Separate 280-second traversal budget. When it runs out, the loop exits without Victory
        // and the Victory check fails. The watchdog is moved past it so the traversal can use it.
        float deadline=Time.realtimeSinceStartup+280f;
        // The extra 30 seconds beyond the traversal deadline leave room for the checks and
        // captures that follow the loop before the watchdog fires.
        timeout=deadline+30f;
        // Progress lines are logged at most once every 15 seconds of real time. The first one is
        // logged at once.
        float nextLog=Time.realtimeSinceStartup;
        // Flags that record whether the street, gargoyle and boss screenshots were taken, whether
        // a barrier ever blocked the path, and whether an enemy ever arrived with Entry above
        // zero. They feed the phase checks after the loop.
        bool street=false,gargoyles=false,boss=false,blocked=false,ambushed=false;
        int deaths=0;
        // The largest head twist and tilt seen on the hero and on any living enemy, each paired
        // with a text snapshot of the state in which it happened.
        float heroTwist=0f,enemyTwist=0f,heroTilt=0f,enemyTilt=0f;
        string heroTwistAt="",enemyTwistAt="",heroTiltAt="",enemyTiltAt="";
        // One iteration per rendered frame. The loop ends on Victory, when the deadline passes, or
        // after too many deaths.
        while(g.Mode!=GameMode.Victory&&Time.realtimeSinceStartup<deadline)
        {
            if(g.Mode==GameMode.Dead)
            {
                // Up to three restarts are allowed. A fourth death leaves the loop, and the
                // Victory check then fails.
                if(++deaths>3) break;
                g.RestartCheckpoint();
            }
            // Steering runs only in Playing. In any other mode the loop just yields a frame.
            if(g.Mode==GameMode.Playing)
            {
                if(Time.realtimeSinceStartup>=nextLog)
                {
                    nextLog=Time.realtimeSinceStartup+15f;
                    Debug.Log("PLAYTEST TRAVERSAL kills="+g.Kills+" hp="+g.Hero.HP.ToString("F1")+
                        " position="+g.Hero.Position.ToString("F2")+" gate="+g.GateOpened+
                        " bossHP="+(g.Boss?g.Boss.HP.ToString("F1"):"none"));
                }
                // Checked every frame. CheckSilent keeps thousands of passes out of the report and
                // still fails at once on a breach.
                CheckSilent(g.ActiveTokens<=g.Rules.AttackTokens,"Attack-token limit during traversal");
                if(g.LockedBy!=null) blocked=true;
                if(g.Enemies.Exists(e=>e&&!e.Dead&&e.Entry>0f)) ambushed=true;

                // Only enemies within 150 units of the hero are considered. When none is found,
                // the bot walks to the right.
                Enemy nearest=g.NearestEnemy(g.Hero.Position,150f);
                InputFrame input=new InputFrame();
                if(nearest)
                {
                    Vector3 toward=nearest.Position-g.Hero.Position;
                    float distance=toward.magnitude;
                    // The bot closes in until it is within 72 % of the fighter's reach. For
                    // example, with reach 2 it stops inside 1.44 units.
                    input.Move=distance>g.Hero.Spec.Reach*0.72f?toward.normalized:Vector3.zero;
                    // A braced skeleton is answered with heavy attacks. Everything else gets light
                    // attacks.
                    input.Heavy=nearest.Kind==EnemyKind.Skeleton&&nearest.Braced;
                    input.Light=!input.Heavy;
                    // Any light or heavy flags set above stay as they are. The hero walks right
                    // past a petrified nearest enemy.
                    if(nearest.Petrified) input.Move=Vector3.right;
                    // Dodges a mini or boss enemy in the last 0.3 s of its windup. The one
                    // exception is the boss while its Pattern is 1.
                    if((nearest.Mini||nearest.Boss)&&nearest.Windup>0f&&nearest.Windup<0.3f&&(!nearest.Boss||nearest.Pattern!=1))
                    {
                        input.Dash=g.Hero.DashCooldown<=0f;
                        // Turns the offset to the enemy by 90° in the ground plane, from (x, z) to
                        // (−z, x), to sidestep.
                        input.Move=new Vector3(-toward.z,0f,toward.x).normalized;
                        // If three units along the sidestep would put the hero beyond |z| 6, the
                        // direction is flipped. For example, at z = 4 moving +z would reach 7, so
                        // the hero goes −z.
                        if(Mathf.Abs((g.Hero.Position+input.Move*3f).z)>6f) input.Move=-input.Move;
                        input.Light=input.Heavy=false;
                    }
                    // A potion is queued whenever health is below 40 % and one is carried.
                    if(g.Hero.HP<g.Hero.MaxHP*0.4f&&g.Hero.Potions>0) input.Potion=true;
                }
                else input.Move=Vector3.right;
                // Escaping a hazard overrides the attack and dodge choices above.
                Vector3 escape;
                if(g.Effects.TryHazardEscape(g.Hero.Position,out escape))
                {
                    // If four units along the escape would pass |z| 6.4, the bot runs along x
                    // instead. The sign follows escape.x, or +x when escape.x is within 0.1 of
                    // zero. For example, an escape of (0.05, 0, 1) at z = 3 would reach z = 7, so
                    // it becomes (1, 0, 0).
                    if(Mathf.Abs((g.Hero.Position+escape*4f).z)>6.4f)
                        escape=new Vector3(Mathf.Abs(escape.x)>0.1f?Mathf.Sign(escape.x):1f,0f,0f);
                    input.Move=escape;
                    input.Dash=g.Hero.DashCooldown<=0f;
                    input.Light=input.Heavy=false;
                }
                // While a barrier holds the path and no enemy is within 150 units, the bot heads
                // for a living, non-petrified enemy left of Barrier + 3.5.
                if(g.LockedBy!=null&&!nearest)
                {
                    Enemy blocker=g.Enemies.Find(e=>e&&!e.Dead&&!e.Petrified&&e.Position.x<g.Barrier+3.5f);
                    if(blocker) input.Move=(blocker.Position-g.Hero.Position).normalized;
                }
                // Applied last, so it overrides the blocker steering. Within 0.4 of the barrier
                // the hero steps back to the left.
                if(g.LockedBy!=null&&g.Hero.Position.x>g.Barrier-0.4f&&!nearest) input.Move=Vector3.left;
                // Obstacles are read as x, y for the ground centre and z for the radius, the same
                // layout CheckStreetObstacles uses. The bot dashes when an obstacle lies ahead
                // along the move direction, within its radius + 1 in front and within its radius +
                // 0.4 to the side.
                if(input.Move.sqrMagnitude>0.1f&&g.Hero.DashCooldown<=0f)
                {
                    foreach(Vector4 obstacle in g.Obstacles)
                    {
                        Vector3 offset=new Vector3(obstacle.x-g.Hero.Position.x,0f,obstacle.y-g.Hero.Position.z);
                        // Projects the obstacle offset onto the move direction. Only a positive
                        // value, meaning the obstacle is in front, can trigger the dash.
                        float ahead=Vector3.Dot(offset,input.Move);
                        if(ahead>0f&&ahead<obstacle.z+1f&&(offset-input.Move*ahead).magnitude<obstacle.z+0.4f)
                        {
                            input.Dash=true;
                            break;
                        }
                    }
                }
                // The frame's input is handed over through TestInput before yielding.
                g.TestInput=input;

                // A snapshot of stun, sword clip step, dash time left, blocking and airborne
                // state. It is kept with the neck maxima to show which state produced them.
                string state="stun "+g.Hero.Stun.ToString("0.00")+" clip "+
                    (g.Hero.Sword==null||!g.Hero.Sword.Active?"idle":g.Hero.Sword.Step.ToString())+
                    " dash "+g.Hero.DashRemaining.ToString("0.00")+" block "+g.Hero.Blocking+" air "+g.Hero.Airborne;
                if(g.Hero.HeadTwist>heroTwist){heroTwist=g.Hero.HeadTwist;heroTwistAt=state;}
                if(g.Hero.HeadTilt>heroTilt){heroTilt=g.Hero.HeadTilt;heroTiltAt=state;}
                // Dead or destroyed enemies are skipped. Unity's bool conversion treats a
                // destroyed enemy as false.
                foreach(Enemy enemy in g.Enemies)
                {
                    if(!enemy||enemy.Dead) continue;
                    string pose=enemy.name+" stun "+enemy.Stun.ToString("0.00")+" pose "+enemy.AttackPose.ToString("0.00")+
                        " walk "+enemy.WalkAmount.ToString("0.00");
                    if(enemy.HeadTwist>enemyTwist){enemyTwist=enemy.HeadTwist;enemyTwistAt=pose;}
                    if(enemy.HeadTilt>enemyTilt){enemyTilt=enemy.HeadTilt;enemyTiltAt=pose;}
                }
                // Each phase screenshot is taken once, guarded by its flag. Capture yields frames,
                // so the traversal pauses briefly while it runs.
                if(!street&&g.Kills>=3)
                {
                    street=true;
                    yield return Capture("03-street");
                }
                // The gargoyle phase counts as reached when a living Mini enemy is within 7 units
                // of the hero.
                if(!gargoyles&&g.Enemies.Exists(e=>e&&e.Mini&&!e.Dead&&Vector3.Distance(e.Position,g.Hero.Position)<7f))
                {
                    gargoyles=true;
                    yield return Capture("04-gargoyles");
                }
                if(!boss&&g.Boss&&Vector3.Distance(g.Boss.Position,g.Hero.Position)<8f)
                {
                    boss=true;
                    yield return Capture("05-boss");
                }
            }
            // Yields one frame so the game can consume TestInput and advance.
            yield return null;
        }
        // Each call to Write replaces playtest.txt, so this line stays in the file only until the
        // next failure or the final pass report.
        Write(string.Format("NECK: hero max {0:0.0} deg [{1}]; enemy max {2:0.0} deg [{3}]",heroTwist,heroTwistAt,enemyTwist,enemyTwistAt));
        Debug.Log(string.Format("PLAYTEST NECK: hero {0:0.0} [{1}] enemy {2:0.0} [{3}]",heroTwist,heroTwistAt,enemyTwist,enemyTwistAt));
        Debug.Log(string.Format("PLAYTEST TILT: hero {0:0.0} [{1}] enemy {2:0.0} [{3}]",heroTilt,heroTiltAt,enemyTilt,enemyTiltAt));
        // Both the hero's and the enemies' neck twist must stay under 16 degrees for the whole
        // traversal.
        Check(heroTwist<16f,"목이 몸통에서 꺾이지 않는다 (플레이어 최대 "+heroTwist.ToString("0.0")+"도)");
        Check(enemyTwist<16f,"적도 목이 꺾이지 않는다 (최대 "+enemyTwist.ToString("0.0")+"도)");
        // A recorded failure, even one from a silent check, fails this check as well.
        Check(!failed&&g.Mode==GameMode.Victory,"Normal player inputs complete the street, gargoyles and zombie lord");
        // At level 0, 18 street placements plus 8 forecourt placements give the 26 required kills.
        Check(g.Kills>=26&&g.GateOpened&&g.Save.cleared,"Victory records the complete stage ("+g.Kills+"킬)");
        Check(ambushed,"막다른 구간에서 담을 넘어 들어오는 적이 나온다");
        // Exactly two Mini enemies must be dead, not merely at least two.
        Check(g.Enemies.FindAll(e=>e.Mini&&e.Dead).Count==2,"Both gargoyles defeated");
        Check(street&&gargoyles&&boss,"Every combat phase reached and captured");
        Check(blocked,"세 구간 중 최소 한 번은 길이 막혀 싸워야 했다");
        // The victory screenshot, then a short realtime wait before the final report and exit.
        yield return Capture("06-victory");
        yield return new WaitForSecondsRealtime(0.5f);
        Write("PASS — complete");
        Application.Quit(0);
    }

    /// <summary>
    /// Advances one player by duration in fixed steps of 0.005 s, with empty input. The last step
    /// takes whatever is left: 0.012 becomes 0.005, 0.005 and 0.002. When followTarget is given, it
    /// is moved 1.8 units in front of the player before each step, so a target stays in reach while
    /// the player travels or turns. For character 0, every step also updates gripPeak.
    /// </summary>
    void TickPlayer(Player player,float duration,Enemy followTarget=null)
    {
        const float delta=0.005f;
        // The small threshold stops float leftovers, such as 1e-7 after repeated subtraction, from
        // producing an extra near-zero step.
        while(duration>0.00001f)
        {
            float step=Mathf.Min(delta,duration);
            if(followTarget)
                followTarget.transform.position=player.Position+
                    player.transform.forward*1.8f;
            player.Tick(new InputFrame(),step);
            duration-=step;
            if(player.Character==0)
                gripPeak=Mathf.Max(gripPeak,player.Sword.PalmGap);
        }
    }
    /// <summary>
    /// Largest PalmGap seen by TickPlayer for character 0. CheckSwordCombat resets it before the
    /// combo and reads it afterwards. No other method resets it.
    /// </summary>
    float gripPeak;

    /// <summary>
    /// For each fighter, checks that heavy starts at once, deals no damage until the animated
    /// impact, applies its exact multiplier, opens no chain window, ignores inputs held during it,
    /// and can be used again afterwards. Then checks fighter 0's wide horizontal heavy against four
    /// placed enemies, and the boxer's third light strike.
    /// </summary>
    IEnumerator CheckHeavyAttacks()
    {
        // Copy of the save taken before PrepareFighter replaces it. It is restored at the end.
        SaveData saved=g.Save.Copy();
        for(int fighter=0;fighter<3;fighter++)
        {
            Player player=PrepareFighter(fighter);
            yield return null;
            // Dummy resets health to 1000, so damage can be read as 1000 − HP.
            Enemy target=Dummy(0,player.Position+Vector3.right*1.5f);
            player.Target=target;
            // A single 5 ms tick with Heavy is enough to start the heavy motion. The checks below
            // run right after it.
            player.Tick(new InputFrame{Heavy=true},0.005f);
            if(fighter==1)
            {
                // Fighter 1 is advanced to 85 % of the windup for the turning-kick screenshot,
                // before the impact timing checks.
                TickPlayer(player,player.Sword.Windup*0.85f,target);
                yield return Capture("spin-kick-turn",true);
            }
            // Fighter 0's heavy is the Sword_Iai clip. The other fighters' heavy reuses combo step
            // 3.
            Check(player.Sword.Active&&(fighter==0?player.Sword.ClipName.EndsWith("Sword_Iai"):player.Sword.Step==3),
                "Heavy input immediately selects sweep/spinning heel kick/straight "+fighter);
            // Stops 2 ms short of ImpactTime. The next 4 ms tick crosses it, which pins the hit to
            // the animated contact within that window.
            TickPlayer(player,player.Sword.ImpactTime-player.Sword.Elapsed-0.002f,target);
            Check(target.HP==1000f,"Single heavy waits for animated contact "+fighter);
            TickPlayer(player,0.004f,target);
            // Fighter 0's heavy deals 0.85× base damage and the others 1.5×. For base 20 that is
            // 17 or 30.
            float expected=player.Spec.Damage*(fighter==0?0.85f:1.5f);
            Check(Mathf.Abs(1000f-target.HP-expected)<0.002f,"Heavy attack applies its specified damage "+fighter+
                " actual="+(1000f-target.HP).ToString("F4")+" expected="+expected.ToString("F4"));
            // The blade tip must be more than 0.9 units ahead of the player along its facing, with
            // both palms within 0.055 of each other.
            if(fighter==0)
                Check(Vector3.Dot(player.Sword.Tip-player.Position,player.transform.forward)>0.9f&&player.Sword.PalmGap<0.055f,
                    "Horizontal heavy reaches forward with both hands on the grip");
            if(fighter==1)
            {
                // Reads the right leg's bone positions at contact. An angle above 175° at the knee
                // means the leg is almost straight.
                Transform[] bones=player.GetComponentsInChildren<Transform>();
                Transform hip=Array.Find(bones,b=>b.name=="LegR");
                Transform knee=Array.Find(bones,b=>b.name=="ShinR");
                Transform ankle=Array.Find(bones,b=>b.name=="FootR");
                float angle=Vector3.Angle(hip.position-knee.position,ankle.position-knee.position);
                Check(angle>175f,"Spinning heavy fully extends the knee at contact ("+angle.ToString("F1")+" degrees)");
                Debug.Log("SPIN_CONTACT hip="+hip.position.ToString("F3")+" knee="+knee.position.ToString("F3")+
                    " ankle="+ankle.position.ToString("F3"));
            }
            yield return Capture("heavy-0"+(fighter+1),true);
            if(fighter==1)
            {
                TickPlayer(player,0.1f,target);
                yield return Capture("spin-kick-sweep",true);
            }
            // Health after the first contact. No later input may lower it.
            float struck=target.HP;
            float duration=player.Sword.Duration;
            // Holds Light and Heavy every tick until 12 ms before the clip ends, and checks each
            // tick that no combo window opens.
            while(player.Sword.Elapsed<duration-0.012f)
            {
                player.Tick(new InputFrame{Light=true,Heavy=true},0.005f);
                CheckSilent(!player.Sword.CanChain,"Heavy never opens a combo window "+fighter);
            }
            // Runs 0.6 s past the end, so any queued follow-up would have shown up as extra
            // damage.
            TickPlayer(player,0.6f,target);
            Check(!player.Sword.Active&&target.HP==struck,"Inputs during heavy cannot queue a follow-up "+fighter);
            // A new press after recovery must start heavy again. The held inputs above must not
            // count as one.
            player.Tick(new InputFrame{Heavy=true},0.005f);
            Check(player.Sword.Active,"A fresh press after recovery can use heavy again "+fighter);
        }

        // Places four dummies around fighter 0: front at +2 x, left and right at 1.5 x with ±2.6
        // z, and rear at −1.5 x. The horizontal heavy must hit the three forward ones and spare
        // the rear one.
        Player dohun=PrepareFighter(0);
        yield return null;
        Enemy front=Dummy(0,dohun.Position+new Vector3(2f,0f,0f));
        Enemy left=Dummy(1,dohun.Position+new Vector3(1.5f,0f,2.6f));
        Enemy right=Dummy(2,dohun.Position+new Vector3(1.5f,0f,-2.6f));
        Enemy rear=Dummy(3,dohun.Position+new Vector3(-1.5f,0f,0f));
        dohun.Target=front;
        dohun.Tick(new InputFrame{Heavy=true},0.005f);
        // No followTarget is passed, so the dummies stay where they were placed.
        TickPlayer(dohun,dohun.Sword.ImpactTime+0.005f);
        Check(front.HP<1000f&&left.HP<1000f&&right.HP<1000f&&rear.HP==1000f,
            "Horizontal heavy hits multiple enemies across the wide front and excludes the rear");
        Check(!dohun.IaiCharging&&dohun.SkillCooldown==0f,"Horizontal heavy requires no unlocked skill or Iai charge");

        // The boxer's three-light chain. Each following press comes 5 ms after ChainTime, then the
        // hit of step 3 must equal 2× base damage.
        Player boxer=PrepareFighter(2);
        yield return null;
        Enemy bag=Dummy(0,boxer.Position+Vector3.right*1.5f);
        boxer.Target=bag;
        boxer.Tick(new InputFrame{Light=true},0.005f);
        for(int step=1;step<3;step++)
        {
            // Waits until just past the chain window opening before pressing Light again, so the
            // press chains instead of being dropped.
            TickPlayer(boxer,boxer.Sword.ChainTime-boxer.Sword.Elapsed+0.005f,bag);
            boxer.Tick(new InputFrame{Light=true},0.005f);
        }
        float before=bag.HP;
        TickPlayer(boxer,boxer.Sword.ImpactTime-boxer.Sword.Elapsed+0.005f,bag);
        Check(boxer.Sword.Step==3&&Mathf.Approximately(before-bag.HP,boxer.Spec.Damage*2f),
            "Boxer light finisher is a straight with two-times base damage");
        yield return Capture("boxer-third-straight",true);
        // Restores the save copied at the start and leaves to the title.
        g.Save=saved; g.ReturnTitle();
    }

    /// <summary>
    /// Checks that timed buffs show exactly one status aura while active and none after they end:
    /// weaving (boxer dodge), parry (fighter 0 skill 2), charge (boxer skill 3) and glide (fighter
    /// 1 skill 3). Also checks the skill labels shown for fighter 1's first two skills.
    /// </summary>
    IEnumerator CheckTimedBuffIndicators()
    {
        SaveData saved=g.Save.Copy();
        // PrepareFighter leaves the game Paused. The checks below therefore call Status.Tick
        // themselves, and the realtime wait shows that nothing advances on its own.
        Player p=PrepareFighter(2);
        yield return null;
        Enemy target=Dummy(0,p.Position+Vector3.right*1.2f);
        Check(p.WeaveRemaining==0f,"Weaving indicator is inactive before a dodge");
        // A dash with a direction opens the weaving window.
        p.Tick(new InputFrame{Dash=true,Move=Vector3.right},0.005f);
        // Drives the status effect layer by hand for 0.02 s, so it spawns the aura for the current
        // buff.
        g.Effects.Status.Tick(p,0.02f);
        Check(p.WeaveRemaining>0f&&g.Effects.Status.ActiveCount==1&&ReadableStatusParticles()>0,
            "Weaving window has a visible dedicated blue aura");
        yield return Capture("buff-weaving",true);
        float left=p.WeaveRemaining;
        // 0.08 s of real frames must leave WeaveRemaining unchanged while the game is Paused.
        yield return new WaitForSecondsRealtime(0.08f);
        Check(p.WeaveRemaining==left,"Pause freezes the weaving indicator timer");
        // Being hit during the weaving window triggers the counter. The window closes, the reuse
        // countdown starts and the aura goes away.
        p.TakeHit(10f,target.Position,false);
        g.Effects.Status.Tick(p,0.02f);
        Check(p.WeaveRemaining==0f&&p.WeaveCooldown>0f&&g.Effects.Status.ActiveCount==0,
            "Counter activation ends the aura and starts reuse countdown");
        // 4.1 s clears the reuse countdown. The dash cooldown is then zeroed so a new dodge can
        // start immediately.
        TickPlayer(p,4.1f);
        p.DashCooldown=0f;
        p.Tick(new InputFrame{Dash=true,Move=Vector3.left},0.005f);
        TickPlayer(p,0.31f);
        g.Effects.Status.Tick(p,0.02f);
        Check(p.WeaveRemaining==0f&&g.Effects.Status.ActiveCount==0,"Unused weaving window expires without a lingering buff");

        p=PrepareFighter(0);
        yield return null;
        // Skill 2 on fighter 0 opens the counter window with its own aura. It must be gone after
        // 1.5 s.
        p.Skill(2);
        g.Effects.Status.Tick(p,0.02f);
        Check(p.Counter>0f&&g.Effects.Status.ActiveCount==1,"Dohun parry has its own timed aura");
        yield return Capture("buff-parry",true);
        TickPlayer(p,1.5f);
        g.Effects.Status.Tick(p,0.02f);
        Check(g.Effects.Status.ActiveCount==0,"Parry aura ends with the counter window");

        p=PrepareFighter(2);
        yield return null;
        // The boxer's skill 3 sets ChargeReady. After 8.1 s, both the value and the aura must be
        // cleared.
        p.Skill(3);
        g.Effects.Status.Tick(p,0.02f);
        Check(p.ChargeReady>0f&&g.Effects.Status.ActiveCount==1,"Boxer charge preparation displays an enhancement aura");
        yield return Capture("buff-charge",true);
        TickPlayer(p,8.1f);
        g.Effects.Status.Tick(p,0.02f);
        Check(p.ChargeReady==0f&&g.Effects.Status.ActiveCount==0,"Charge indicator expires at its actual duration");

        p=PrepareFighter(1);
        yield return null;
        // Fighter 1's skill 3 glide. The 0.1 s tick lets it begin before the aura check, and after
        // 1.5 s more the glide and aura must have ended.
        p.Skill(3);
        TickPlayer(p,0.1f);
        g.Effects.Status.Tick(p,0.02f);
        Check(p.GlideRemaining>0f&&g.Effects.Status.ActiveCount==1,"Sea glide displays a timed aura");
        yield return Capture("buff-glide",true);
        TickPlayer(p,1.5f);
        g.Effects.Status.Tick(p,0.02f);
        Check(p.GlideRemaining==0f&&g.Effects.Status.ActiveCount==0,"Glide indicator ends on landing");

        p=PrepareFighter(1);
        yield return null;
        // Skill1 through an input frame must start the spinning ground kick. A label whose text
        // equals the first skill name must be present.
        p.Tick(new InputFrame{Skill1=true},0.005f);
        Check(p.Spinning&&!p.Airborne&&g.Effects.Labels.Exists(label=>label.text==p.Spec.Skills[0]),
            "Skill1 shows Narae while the radial kick is active");
        p=PrepareFighter(1);
        yield return null;
        // Skill2 must put fighter 1 in the air without spinning, and the second skill name must be
        // shown.
        p.Tick(new InputFrame{Skill2=true},0.005f);
        Check(p.Airborne&&!p.Spinning&&g.Effects.Labels.Exists(label=>label.text==p.Spec.Skills[1]),
            "Skill2 shows triple aerial kick while airborne");
        g.Save=saved; g.ReturnTitle();
    }

    /// <summary>
    /// Checks the village scenery: whether it loaded, the building and module counts, its bounds
    /// behind the lane, and at most eight renderers per house. Then takes two screenshots from
    /// fixed camera poses.
    /// </summary>
    IEnumerator CheckVillageBackground()
    {
        PrepareFighter(0);
        yield return null;
        // Exactly seven buildings, and more than 200 modules in total.
        Check(g.World.HasVillage&&g.World.VillageBuildings==7&&g.World.VillageModules>200,
            "Seven street houses use the downloaded village modules");
        // Minimum z above 8 keeps every building behind the play lane. Maximum y under 20 bounds
        // their height.
        Check(g.World.VillageBounds.min.z>8f&&g.World.VillageBounds.max.y<20f,
            "Village buildings stay behind the playable lane at town scale: "+g.World.VillageBounds);
        // Scans every descendant transform of the world. Each one named with the "Village house"
        // prefix may hold at most eight MeshRenderers under it.
        foreach(Transform house in g.World.GetComponentsInChildren<Transform>())
            if(house.name.StartsWith("Village house"))
                CheckSilent(house.GetComponentsInChildren<MeshRenderer>().Length<=8,
                    "Each village house is combined into bounded material batches");
        // The camera's position, rotation and orthographic size are saved, then restored after the
        // two screenshots. Later groups expect the gameplay framing.
        Camera camera=g.World.Camera;
        Vector3 position=camera.transform.position; Quaternion rotation=camera.transform.rotation;
        float size=camera.orthographicSize;
        // An orthographic size of 10 frames a wider slice of the street for these two screenshots.
        camera.orthographicSize=10f;
        camera.transform.position=new Vector3(16f,11f,-10f);
        camera.transform.LookAt(new Vector3(17f,5f,13f));
        yield return Capture("village-street");
        camera.transform.position=new Vector3(47f,12f,-12f);
        camera.transform.LookAt(new Vector3(48f,5f,13f));
        yield return Capture("village-roofs");
        // Puts the original camera pose and size back before leaving to the title.
        camera.transform.SetPositionAndRotation(position,rotation);
        camera.orthographicSize=size;
        g.ReturnTitle();
    }

    /// <summary>
    /// For each fighter, plays the bus arrival opening while sending every combat input. Checks the
    /// camera stages at fixed OpeningTime marks, the narration lines, freezing while paused, and a
    /// seamless handoff into orthographic combat. Then checks the skipped opening, the bus blocking
    /// the dash, and the return to title.
    /// </summary>
    IEnumerator CheckOpeningCamera()
    {
        // The save and selected fighter are restored at the end, because each pass replaces the
        // save.
        SaveData saved=g.Save.Copy();
        int selected=g.Selected;
        Check(g.World.UsingImportedBus,"Arrival uses the imported Quaternius CC0 bus");
        // All narration must end before Game.OpeningDuration.
        Check(g.Sound.NarrationReady&&g.Sound.NarrationEnd<Game.OpeningDuration,"Both Korean narration clips load and finish within the opening");
        for(int fighter=0;fighter<3;fighter++)
        {
            g.ReturnTitle();
            // Fighter 0 gets a new story with the prologue. Fighters 1 and 2 have introSeen and
            // autoSkip set, so they go straight to Opening.
            g.Save=new SaveData{introSeen=fighter>0,autoSkip=fighter>0};
            g.SelectCharacter(fighter);
            g.StartRun();
            if(fighter==0)
            {
                Check(g.Mode==GameMode.Prologue,"New story still precedes the camera opening");
                g.FinishIntro();
            }
            Check(g.Mode==GameMode.Opening,"Camera opening starts for fighter "+fighter);
            // Hero position, enemy 0 position and health taken at the start. The handoff check
            // compares against them to show that input did nothing.
            Vector3 doorPosition=g.Hero.Position;
            Vector3 enemyPosition=g.Enemies[0].Position;
            float hp=g.Hero.HP;
            Check(g.World.ArrivalBus&&Vector3.Distance(doorPosition,g.World.BusExit)<0.05f,
                "Opening begins on the bus entrance step "+fighter);
            // Every action is pressed, so any input that reached combat during the opening would
            // move the hero, start the sword or cost time.
            InputFrame attempted=new InputFrame{Move=Vector3.right,Light=true,Heavy=true,Dash=true,Skill1=true};
            // OpeningTime is advanced by the game. The test only yields frames and resends the
            // input each frame.
            while(g.OpeningTime<1.1f)
            {
                g.TestInput=attempted;
                yield return null;
            }
            // By 1.1 s the first narration line must be playing, the hero must have stepped down
            // (lower in y, at least 0.5 lower in z), and the camera must show all layers.
            Check(g.Sound.NarrationIndex==0,"Disembarkation starts the first Korean narration line "+fighter);
            Check(g.Hero.Position.z<doorPosition.z-0.5f&&g.Hero.Position.y<doorPosition.y,"Fighter walks down from the bus "+fighter);
            Check(g.World.Camera.cullingMask==-1,"Arrival shot shows the bus and disembarking fighter "+fighter);
            yield return Capture("opening-"+fighter+"-00-bus");
            while(g.OpeningTime<3.9499998f)
            {
                g.TestInput=attempted;
                yield return null;
            }
            // At this mark the camera must be perspective and within 0.3 of the hero's eye
            // position.
            Check(!g.World.Camera.orthographic&&Vector3.Distance(g.World.Camera.transform.position,g.Hero.EyePosition)<0.3f,
                "First-person camera begins at fighter eye level "+fighter);
            // Clearing the bit of layer 8 hides the hero's head from the first-person eye camera.
            Check((g.World.Camera.cullingMask&(1<<WorldBuilder.FigureLayer))==0,"First-person camera hides its own head "+fighter);
            yield return Capture("opening-"+fighter+"-01-first-person");
            // Pause must freeze OpeningTime and the camera for 0.12 s of real time, and resume
            // must go back to Opening, not to combat.
            g.PauseGame();
            float paused=g.OpeningTime;
            Vector3 cameraPosition=g.World.Camera.transform.position;
            Check(g.Sound.NarrationPaused,"Pause freezes narration "+fighter);
            yield return new WaitForSecondsRealtime(0.12f);
            Check(g.Mode==GameMode.Paused&&g.OpeningView&&g.OpeningTime==paused&&
                Vector3.Distance(cameraPosition,g.World.Camera.transform.position)<0.01f,"Pausing freezes the opening camera "+fighter);
            g.ResumeGame();
            Check(g.Mode==GameMode.Opening,"Resume continues the opening instead of starting combat "+fighter);
            // At 6.35 s the second narration line must be playing, and the camera must sit more
            // than 4 units behind the hero on x with all layers visible.
            while(g.OpeningTime<6.35f)
            {
                g.TestInput=attempted;
                yield return null;
            }
            Check(g.Sound.NarrationIndex==1&&!g.Sound.NarrationPaused,"Second narration line follows the subtitle after resuming "+fighter);
            Check(g.World.Camera.transform.position.x<g.Hero.Position.x-4f&&g.World.Camera.cullingMask==-1,
                "Third-person camera reveals the fighter from behind "+fighter);
            yield return Capture("opening-"+fighter+"-02-third-person");
            while(g.OpeningTime<9.4f)
            {
                g.TestInput=attempted;
                yield return null;
            }
            yield return Capture("opening-"+fighter+"-03-belt-scroll");
            // The camera position and projection are recorded at 9.4 s, and each is compared with
            // its value once Mode has left Opening.
            Vector3 handoff=g.World.Camera.transform.position;
            Matrix4x4 projection=g.World.Camera.projectionMatrix;
            while(g.Mode==GameMode.Opening)
            {
                g.TestInput=attempted;
                yield return null;
            }
            Check(g.Mode==GameMode.Playing&&g.World.Camera.orthographic,"Combat begins only after belt-scroll framing "+fighter);
            Check(Vector3.Distance(handoff,g.World.Camera.transform.position)<0.02f,"Camera position has no jump at handoff "+fighter);
            float jump=0f;
            // Compares all 16 matrix entries through the indexer. The largest absolute difference
            // must stay under 0.003.
            for(int i=0;i<16;i++)
                jump=Mathf.Max(jump,Mathf.Abs(projection[i]-g.World.Camera.projectionMatrix[i]));
            Check(jump<0.003f,"Projection has no jump at handoff "+fighter);
            // The hero must end up at (1, 0, 0), with enemy 0, health and the run timer unchanged
            // and no sword motion.
            Check(Vector3.Distance(g.Hero.Position,new Vector3(1f,0f,0f))<0.001f&&g.Enemies[0].Position==enemyPosition&&
                g.Hero.HP==hp&&g.RunTime==0f&&!g.Hero.Sword.Active,
                "Opening ignores combat input and freezes enemies and the run timer "+fighter);
            // A checkpoint restart must go straight to Playing without the opening view.
            g.RestartCheckpoint();
            Check(g.Mode==GameMode.Playing&&!g.OpeningView,"Death restart does not replay the opening "+fighter);
        }
        g.ReturnTitle();
        // A viewed, auto-skipped intro still plays the opening. CompleteOpening must then stop the
        // narration (index −1) and restore the gameplay camera and hero position.
        g.Save=new SaveData{introSeen=true,autoSkip=true};
        g.StartRun();
        Check(g.Mode==GameMode.Opening,"Skipping a viewed prologue still shows the camera opening");
        g.CompleteOpening();
        Check(g.Sound.NarrationIndex==-1,"Skipping the opening stops narration");
        Check(g.Mode==GameMode.Playing&&g.World.Camera.orthographic&&g.World.Camera.cullingMask==-1,
            "Skipping the opening restores the gameplay lens and fighter");
        Check(g.Hero.Position==new Vector3(1f,0f,0f),"Skipping disembarkation puts the fighter on the street");
        // Clamps a dash target at (0, 0, 5). The result must lie in front of the bus on z or past
        // its end on x, never inside its bounds.
        Vector3 clamped=g.ClampPosition(new Vector3(0f,0f,5f),true);
        Check(clamped.z<g.World.BusBounds.min.z||clamped.x>g.World.BusBounds.max.x,"Dashing cannot pass through the parked bus");
        g.ReturnTitle();
        // Starting a run and leaving at once must also clear the perspective opening camera.
        g.StartRun();
        g.ReturnTitle();
        Check(g.Mode==GameMode.Title&&g.World.Camera.orthographic&&!g.OpeningView,"Returning to title clears the cinematic projection");
        g.Save=saved;
        g.ReturnTitle();
        g.SelectCharacter(selected);
    }

    /// <summary>
    /// Checks fighter 0's sword grip while walking and through the three-step light combo. Each
    /// step must stay harmless during windup, hit once at the animated strike, keep its own area,
    /// and freeze while paused. Then checks that a dash or a hit stun cancels an attack without
    /// delayed damage. This group uses the current save and does not call PrepareFighter.
    /// </summary>
    IEnumerator CheckSwordCombat()
    {
        g.SelectCharacter(0);
        g.StartRun();
        g.FinishIntro();
        g.CompleteOpening();
        // Paused stops the game from moving the fight between the frames yielded for screenshots.
        // The frozen-pose check after each screenshot relies on this.
        g.Mode=GameMode.Paused;
        Player player=g.Hero; BakedMotion sword=player.Sword;
        Enemy target=g.Enemies[0],side=g.Enemies[1],behind=g.Enemies[2];
        // Three enemies get 1000 health. All enemies are then parked at x = 50 + Id, before the
        // three are placed around the player for each step.
        target.MaxHP=target.HP=1000f;side.MaxHP=side.HP=1000f;behind.MaxHP=behind.HP=1000f;
        foreach(var enemy in g.Enemies)
            enemy.transform.position=new Vector3(50+enemy.Id,0f,4f);
        player.Face(Vector3.right,1f); player.Target=target;
        // Strikes == 3 pins the combo length that the step loop below walks through.
        Check(sword.Strikes==3,"Sword has two overhead cuts followed by the heavy horizontal finisher");

        // 120 ticks of 5 ms (0.6 s) of walking right. PalmGap, the distance between the hands,
        // must stay under 0.015.
        float maxGrip=0f;
        for(int i=0;i<120;i++)
        {
            player.Tick(new InputFrame{Move=Vector3.right},0.005f);
            maxGrip=Mathf.Max(maxGrip,sword.PalmGap);
        }
        yield return Capture("sword-grip-guard",true);
        Check(maxGrip<0.015f,"Walking preserves the two-handed sword grip ("+maxGrip.ToString("F4")+" m)");

        // gripPeak is reset here, so the combo's peak excludes the walking phase measured above.
        target.transform.position=player.Position+Vector3.right*1.8f;
        player.Target=target; gripPeak=0f;
        player.Tick(new InputFrame{Light=true},0.005f);
        for(int step=1;step<=3;step++)
        {
            Check(sword.Active&&sword.Step==step,"Sword combo starts step "+step);
            // Before each step, the target is put 1.8 ahead, the side enemy 1.8 ahead and 1.2 to
            // the side, and the rear enemy 0.15 behind the player.
            target.transform.position=player.Position+Vector3.right*1.8f;
            side.transform.position=player.Position+Vector3.right*1.8f+Vector3.forward*1.2f;
            behind.transform.position=player.Position-Vector3.right*0.15f;
            float before=target.HP;
            // After 0.075 s the strike arm's rotation is stored as the windup pose. It must differ
            // by more than 2° at impact.
            TickPlayer(player,0.075f);
            Quaternion windupPose=sword.StrikeArmRotation;
            // Stops 2 ms before impact, then a 4 ms tick must land the hit.
            TickPlayer(player,sword.ImpactTime-sword.Elapsed-0.002f);
            Check(target.HP==before,"Sword step "+step+" cannot damage during windup");
            TickPlayer(player,0.004f);
            Check(target.HP<before,"Sword step "+step+" hits at the animated strike");
            Check(sword.PalmGap<0.015f,"Sword cut "+step+" keeps both hands on the hilt ("+
                sword.PalmGap.ToString("F4")+" m)");
            // The first two cuts hit only the target. The third is the horizontal Iai clip: it
            // hits the side enemy, spares the rear one, deals 0.85× base damage and cannot chain.
            if(step<3)
                Check(side.HP==1000&&behind.HP==1000,"Head cut "+step+" excludes flank and close rear targets");
            else
            {
                Check(sword.ClipName.EndsWith("Sword_Iai")&&side.HP<1000f&&behind.HP==1000f,
                    "Third light input becomes the wide heavy horizontal cut and excludes the rear");
                Check(Mathf.Abs(before-target.HP-player.Spec.Damage*0.85f)<0.002f&&!sword.CanChain,
                    "Combo finisher uses heavy sweep damage and cannot chain");
            }
            Check(Quaternion.Angle(windupPose,sword.StrikeArmRotation)>2f,
                "Imported sword pose moves in player step "+step);
            // Elapsed time and arm pose are stored before the screenshot. The yielded frames must
            // not change them while Paused.
            float struckHP=target.HP; float elapsed=sword.Elapsed; Quaternion pausedPose=sword.StrikeArmRotation;
            yield return Capture("sword-0"+step,true);
            Check(Mathf.Approximately(elapsed,sword.Elapsed)&&Quaternion.Angle(pausedPose,sword.StrikeArmRotation)<0.01f,
                "Paused sword pose remains frozen step "+step);
            // Runs up to 10 ms before ChainTime. Health must not drop again, so each step hits
            // only once.
            TickPlayer(player,sword.ChainTime-sword.Elapsed-0.01f);
            Check(target.HP==struckHP,"Sword step "+step+" damages only once");
            // Presses Light and runs 15 ms, so the next step is already active when the loop
            // checks it.
            if(step<3)
            {
                player.Tick(new InputFrame{Light=true},0.005f);
                TickPlayer(player,0.015f);
            }
        }
        // Runs past the last clip's end. The sword must then be inactive and the combo count back
        // at 0.
        TickPlayer(player,sword.Duration-sword.Elapsed+0.03f);
        Check(!sword.Active&&player.Combo==0,"Head-head-horizontal combo returns to guard");
        Check(gripPeak<0.015f,"Sword grip stays connected through all combo transitions ("+
            gripPeak.ToString("F4")+" m)");

        // Dash and hit stun cancel both attacks without leaving ghost damage behind.
        foreach(Enemy enemy in new[]{side,behind})
            enemy.transform.position=new Vector3(55+enemy.Id,0f,4f);
        // The target is placed again for the cancellation checks. Its health is recorded to show
        // that no later damage arrives.
        target.transform.position=player.Position+Vector3.right*1.8f;
        float dashBefore=target.HP;
        // Heavy starts on one tick, and on the next a backward dash must end the sword motion at
        // once.
        player.Tick(new InputFrame{Heavy=true},0.005f);
        Check(sword.Active,"Heavy sword attack starts before dash cancellation");
        player.Tick(new InputFrame{Dash=true,Move=Vector3.back},0.005f);
        Check(!sword.Active,"Dash interrupts the sword pose immediately");
        TickPlayer(player,1f,target);
        Check(!sword.Active&&target.HP==dashBefore,"Dash cancels sword windup without ghost damage");
        // The dash left invulnerability and hurt cooldown running. Both are cleared so the hit
        // below lands and causes hit stun.
        player.Invulnerable=0f; player.HurtCooldown=0f;
        player.Tick(new InputFrame{Light=true},0.005f);
        Check(sword.Active,"Light sword attack starts before hit-stun cancellation");
        // The hit must cancel the light attack at once, and a further second must bring no damage.
        player.TakeHit(10f,player.Position+Vector3.right,false);
        Check(!sword.Active,"Hit stun interrupts the sword pose immediately");
        TickPlayer(player,1f,target);
        Check(!sword.Active&&target.HP==dashBefore,"Hit stun cancels sword windup without ghost damage");
        g.ReturnTitle();
    }

    /// <summary>
    /// Saves a screenshot named after name. Offscreen, it renders only the world camera into a 1600
    /// × 900 texture, optionally framed close on the hero, and writes "&lt;name&gt;-world.png". On
    /// screen, it captures the finished frame, IMGUI included, as "&lt;name&gt;.png".
    /// </summary>
    IEnumerator Capture(string name,bool closeup=false)
    {
        if(offscreen)
        {
            // Waits one frame so changes made in the current frame are in place before rendering.
            yield return null;
            Camera camera=g.World.Camera;
            // Target texture, active render texture, aspect, pose and size are all saved, and the
            // finally block puts all of them back.
            RenderTexture restoreTexture=camera.targetTexture,restoreActive=RenderTexture.active;
            float aspect=camera.aspect; Vector3 position=camera.transform.position; Quaternion rotation=camera.transform.rotation;
            float orthographicSize=camera.orthographicSize;
            // The temporary render texture has a 24-bit depth buffer for the scene render. It is
            // released in finally.
            var renderTexture=RenderTexture.GetTemporary(1600,900,24);
            var screenshot=new Texture2D(1600,900,TextureFormat.RGB24,false);
            try
            {
                if(closeup)
                {
                    // The close-up framing scales with the hero's y scale. At scale 1, the camera
                    // sits at offset (4, 3, −7) with size 2.8 and looks at 1.25 above the hero.
                    float scale=g.Hero.transform.localScale.y;
                    camera.orthographicSize=2.8f*scale;
                    camera.transform.position=g.Hero.Position+new Vector3(4f,3f,-7f)*scale;
                    camera.transform.LookAt(g.Hero.Position+Vector3.up*1.25f*scale);
                }
                camera.targetTexture=renderTexture;
                // Forces a 16:9 aspect to match the 1600 × 900 target before the manual Render.
                camera.aspect=16f/9f; camera.Render();
                RenderTexture.active=renderTexture;
                screenshot.ReadPixels(new Rect(0,0,1600,900),0,0); screenshot.Apply();
                File.WriteAllBytes(Path.Combine(directory,name+"-world.png"),screenshot.EncodeToPNG());
                // Only for the bus arrival screenshots: pure-black pixels must be under 5 % of the
                // image. That is 72,000 of the 1,440,000 pixels.
                if(name.EndsWith("-00-bus"))
                {
                    int darkPixels=0; Color32[] pixels=screenshot.GetPixels32();
                    foreach(Color32 pixel in pixels)
                        if(pixel.r==0&&pixel.g==0&&pixel.b==0) darkPixels++;
                    // If this Check fails, it throws from inside the try block, and the finally
                    // block still restores the camera and releases both textures.
                    Check(darkPixels<pixels.Length*0.05f,"Arrival image is not obscured by an opaque black render block "+name);
                }
            }
            finally
            {
                // Restores every camera setting changed above, even when an exception leaves the
                // try block.
                camera.targetTexture=restoreTexture; camera.aspect=aspect;
                camera.transform.SetPositionAndRotation(position,rotation);
                camera.orthographicSize=orthographicSize; RenderTexture.active=restoreActive;
                RenderTexture.ReleaseTemporary(renderTexture); Destroy(screenshot);
            }
        }
        else
        {
            // ScreenCapture.CaptureScreenshotAsTexture must be called after the frame has finished
            // rendering, which WaitForEndOfFrame provides.
            yield return new WaitForEndOfFrame();
            Texture2D screenshot=ScreenCapture.CaptureScreenshotAsTexture();
            try{File.WriteAllBytes(Path.Combine(directory,name+".png"),screenshot.EncodeToPNG());}
            finally{Destroy(screenshot);}
        }
    }
    /// <summary>
    /// Calls Check only on failure, so checks run every frame or every tick do not fill the passed
    /// list.
    /// </summary>
    void CheckSilent(bool result,string name){if(!result)Check(false,name);}

    /// <summary>
    /// Rewrites playtest.txt from scratch each time. Only the latest outcome survives, followed by
    /// every passed name so far and, when available, a snapshot of the game state.
    /// </summary>
    void Write(string result)
    {
        // The timestamp uses the round-trip "O" format in UTC. The capture line records whether
        // screenshots include IMGUI.
        var lines=new List<string>{result,DateTime.UtcNow.ToString("O"),"Engine: "+Application.unityVersion,
            "Capture: "+(offscreen?"offscreen scene only; IMGUI and physical input are not verified":
            "screen including IMGUI")};
        lines.AddRange(passed);
        // Unity's bool conversion on g and g.Hero skips the state lines when OnLog calls this
        // before Start has set g, or when no hero exists.
        if(g) lines.Add("Kills="+g.Kills+"; Deaths="+g.Deaths+"; Game time="+g.RunTime+"; Mode="+g.Mode);
        if(g&&g.Hero) lines.Add("Position="+g.Hero.Position+"; HP="+g.Hero.HP+
            "; Gate="+g.GateOpened+"; BossHP="+(g.Boss?g.Boss.HP:-1));
        // Path.Combine with the resolved directory. The file is written in full each call, not
        // appended.
        File.WriteAllLines(Path.Combine(directory,"playtest.txt"),lines);
    }

    /// <summary>
    /// Resets to a fresh run for one fighter, paused on the street and ready for direct Tick calls.
    /// The hero stands at (10, 0, 0) facing +x, and every enemy is parked at x = 60 + Id, z = 5,
    /// well away from it.
    /// </summary>
    Player PrepareFighter(int character)
    {
        // ReturnTitle first, so the new save and StartRun begin from the title state.
        g.ReturnTitle();
        g.Save = new SaveData();
        g.SelectCharacter(character);
        // Skill level 4 for the chosen fighter is written between StartRun and FinishIntro. The
        // skill checks that use this method rely on each of that fighter's skills being available.
        g.StartRun(); g.Save.skillLevels[character]=4; g.FinishIntro(); g.CompleteOpening();
        // Paused stops the game from moving the fight by itself. Checks advance it with
        // Player.Tick and Enemy.Tick.
        g.Mode=GameMode.Paused;
        g.Hero.transform.position=new Vector3(10,0,0);
        g.Hero.Face(Vector3.right,1f);
        // The parking x positions differ by Id, so parked enemies do not overlap.
        foreach(Enemy enemy in g.Enemies) enemy.transform.position=new Vector3(60+enemy.Id,0,5);
        return g.Hero;
    }

    /// <summary>
    /// Turns enemy index into a test target at position with 1000 health and 1000 maximum, so
    /// damage is 1000 − HP. It needs at least index + 1 enemies in the list.
    /// </summary>
    Enemy Dummy(int index,Vector3 position)
    {
        Enemy enemy=g.Enemies[index];
        enemy.transform.position=position; enemy.HP=enemy.MaxHP=1000;
        return enemy;
    }

    /// <summary>
    /// For each fighter, checks that Light during a dash plays a separate dash-attack clip: it
    /// stays outside the combo count, never chains, waits for its impact, lands once and carries a
    /// per-fighter damage bonus. Then checks that fighter 1's dash attack leaves the ground and the
    /// boxer's stays on it.
    /// </summary>
    IEnumerator CheckDashAttacks()
    {
        SaveData saved=g.Save.Copy();
        // Dash bonus indexed by fighter: 1.35, 1.35 and 1.8. For base damage 20 the expected hit
        // is 27, 27 or 36.
        float[] bonus={1.35f,1.35f,1.8f};
        for(int fighter=0;fighter<3;fighter++)
        {
            Player p=PrepareFighter(fighter);
            yield return null;
            Enemy target=Dummy(0,p.Position+Vector3.right*1.4f);
            // The dash starts on this tick. Light on the next tick must turn it into the dash
            // attack.
            p.Tick(new InputFrame{Dash=true,Move=Vector3.right},0.005f);
            Check(p.DashRemaining>0f,"Dash starts for fighter "+fighter);
            // A step beyond Strikes marks a clip outside the normal combo.
            p.Tick(new InputFrame{Light=true},0.005f);
            Check(p.Sword.Active&&p.Sword.Step>p.Sword.Strikes,"Dash attack plays its own clip, not a combo step, for fighter "+fighter);
            Check(p.Combo==0,"Dash attack does not advance the combo for fighter "+fighter);
            Check(!p.Sword.CanChain,"Dash attack never chains for fighter "+fighter);
            // Stops 2 ms before impact, then a 4 ms tick must land the hit.
            TickPlayer(p,p.Sword.ImpactTime-p.Sword.Elapsed-0.002f,target);
            Check(target.HP==1000f,"Dash attack waits for its animated impact for fighter "+fighter);
            TickPlayer(p,0.004f,target);
            float damage=1000f-target.HP;
            Check(Mathf.Approximately(damage,GameData.Fighters[fighter].Damage*bonus[fighter]),
                "Dash attack carries the dash bonus for fighter "+fighter);
            float struck=target.HP;
            // A further second, with the dummy following, must bring no second hit.
            TickPlayer(p,1f,target);
            Check(target.HP==struck,"Dash attack lands only once for fighter "+fighter);
        }
        Player sea=PrepareFighter(1);
        yield return null;
        Dummy(0,sea.Position+Vector3.right*1.4f);
        sea.Tick(new InputFrame{Dash=true,Move=Vector3.right},0.005f);
        sea.Tick(new InputFrame{Light=true},0.005f);
        // Runs to the middle of the swing, after the windup, and measures ModelLift there: above
        // 0.15 for fighter 1, below 0.02 for the boxer.
        TickPlayer(sea,sea.Sword.Windup+sea.Sword.Swing*0.5f);
        Check(sea.ModelLift>0.15f,"Taekwondo dash attack leaves the ground");
        Player boxer=PrepareFighter(2);
        yield return null;
        Dummy(0,boxer.Position+Vector3.right*1.4f);
        boxer.Tick(new InputFrame{Dash=true,Move=Vector3.right},0.005f);
        boxer.Tick(new InputFrame{Light=true},0.005f);
        TickPlayer(boxer,boxer.Sword.Windup+boxer.Sword.Swing*0.5f);
        Check(boxer.ModelLift<0.02f,"Boxing dash attack stays on the ground");
        g.Save=saved; g.ReturnTitle();
    }

    /// <summary>
    /// Checks fighter 1's three basic kicks. Each must use its own Strike_n clip, hit once at the
    /// animated contact with a straight knee at head height, and the third must turn the back
    /// toward the target. Afterwards the root bone must return to its guard pose.
    /// </summary>
    IEnumerator CheckSeaCombo()
    {
        SaveData saved=g.Save.Copy();
        Player p=PrepareFighter(1);
        yield return null;
        Enemy target=Dummy(0,p.Position+Vector3.right*1.4f);
        p.Target=target;
        // The Root bone's local rotation and position are taken as the guard reference before the
        // combo starts.
        Transform[] bones=p.GetComponentsInChildren<Transform>();
        Transform root=Array.Find(bones,b=>b.name=="Root");
        Quaternion guardRotation=root.localRotation;
        Vector3 guardPosition=root.localPosition;
        // Strikes == 3 matches the three steps of the loop below.
        Check(p.Sword.Strikes==3,"Taekwondo retains a three-kick basic combo");
        p.Tick(new InputFrame{Light=true},0.005f);
        for(int step=1;step<=3;step++)
        {
            // The clip name must end with the step number, for example Strike_2 on step 2.
            Check(p.Sword.Active&&p.Sword.Step==step&&p.Sword.ClipName.EndsWith("Strike_"+step),"Basic kick uses its own motion "+step);
            float before=target.HP;
            TickPlayer(p,p.Sword.ImpactTime-p.Sword.Elapsed-0.002f,target);
            Check(target.HP==before,"Basic kick waits for animated contact "+step);
            TickPlayer(p,0.004f,target);
            Check(target.HP<before,"Basic kick damages at contact "+step);
            // On the third kick, the root must be turned more than 140° from guard at contact.
            if(step==3)
                Check(Quaternion.Angle(root.localRotation,guardRotation)>140f,
                    "Final basic kick turns the back toward the target before the heel sweep");
            // Step 2 is a left kick and steps 1 and 3 are right kicks. The bone names are built
            // from this side letter.
            string side=step==2?"L":"R";
            Transform hip=Array.Find(bones,b=>b.name=="Leg"+side);
            Transform knee=Array.Find(bones,b=>b.name=="Shin"+side);
            Transform foot=Array.Find(bones,b=>b.name=="Foot"+side);
            // The hip-to-foot distance divided by the two leg segment lengths is 1 only for a
            // straight leg. For segments of 0.45 each, a ratio of 0.999 allows a hip-to-foot
            // distance down to 0.8991.
            float extension=Vector3.Distance(hip.position,foot.position)/
                (Vector3.Distance(hip.position,knee.position)+Vector3.Distance(knee.position,foot.position));
            float angle=Vector3.Angle(hip.position-knee.position,foot.position-knee.position);
            // At contact, the foot must be more than 0.65 ahead of the player along its facing and
            // more than 1.15 above the player's position.
            Check(angle>175f&&extension>0.999f&&Vector3.Dot(foot.position-p.Position,p.transform.forward)>0.65f&&
                foot.position.y-p.Position.y>1.15f,
                "Basic kick has a straight knee at contact "+step+" ("+angle.ToString("F1")+" degrees)");
            yield return Capture("kick-0"+step,true);
            float struck=target.HP;
            // Runs up to 10 ms before the chain window. Health must not drop again.
            TickPlayer(p,p.Sword.ChainTime-p.Sword.Elapsed-0.01f,target);
            Check(target.HP==struck,"Basic kick lands only once "+step);
            if(step<3)
            {
                p.Tick(new InputFrame{Light=true},0.005f);
                TickPlayer(p,0.015f,target);
            }
        }
        // Runs half a second past the clip's end, so the guard pose has time to settle.
        TickPlayer(p,p.Sword.Duration-p.Sword.Elapsed+0.5f,target);
        Check(!p.Sword.Active&&p.Combo==0,"Three-kick combo returns to guard");
        // The root must be back within 0.5° and 0.005 units of the pose recorded at the start.
        Check(Quaternion.Angle(root.localRotation,guardRotation)<0.5f&&Vector3.Distance(root.localPosition,guardPosition)<0.005f,
            "Turning kick restores the neutral root pose");
        g.Save=saved; g.ReturnTitle();
    }

    /// <summary>
    /// Angle at the knee between the hip and foot bones on the side used by a step: step 2 uses the
    /// left bones, any other step the right ones. It returns 180 for a straight leg.
    /// </summary>
    static float KneeAngle(Transform[] bones,int step)
    {
        string side=step==2?"L":"R";
        Transform hip=Array.Find(bones,b=>b.name=="Leg"+side);
        Transform knee=Array.Find(bones,b=>b.name=="Shin"+side);
        Transform foot=Array.Find(bones,b=>b.name=="Foot"+side);
        return Vector3.Angle(hip.position-knee.position,foot.position-knee.position);
    }

    // At 60 fps every kick must hold a straight leg long enough to be seen.
    IEnumerator CheckSeaVisibleExtension()
    {
        // Each tick simulates one frame at 60 fps.
        const float frame=1f/60f;
        SaveData saved=g.Save.Copy();
        Player p=PrepareFighter(1);
        yield return null;
        Transform[] bones=p.GetComponentsInChildren<Transform>();
        // The first Light starts step 1. Each later step is pressed at the end of the previous
        // loop.
        p.Tick(new InputFrame{Light=true},frame);
        for(int step=1;step<=3;step++)
        {
            float held=0f,longest=0f;
            bool captured=false;
            // Runs only while this step's clip is active and before its chain window opens.
            while(p.Sword.Active&&p.Sword.Step==step&&!p.Sword.CanChain)
            {
                p.Tick(new InputFrame(),frame);
                // Counts consecutive frames with the knee straighter than 175° and resets on any
                // bent frame. longest keeps the best run. At 1/60 s per frame, the 0.18 s
                // requirement needs 11 frames, because 10 frames give only 0.167 s.
                held=KneeAngle(bones,step)>175f?held+frame:0f;
                longest=Mathf.Max(longest,held);
                // Takes one screenshot per kick, once the straight leg has lasted 0.12 s.
                if(!captured&&held>=0.12f)
                {
                    captured=true;
                    yield return Capture("kick-readable-0"+step,true);
                }
            }
            Check(longest>=0.18f,"Basic kick visibly holds a straight leg at 60 fps "+step+" ("+longest.ToString("F3")+" seconds)");
            // The next Light is pressed on the frame after the chain window opens, which starts
            // the next step.
            if(step<3) p.Tick(new InputFrame{Light=true},frame);
        }

        p=PrepareFighter(1);
        yield return null;
        bones=p.GetComponentsInChildren<Transform>();
        // Keeps the current and best straight-leg run for each of the three aerial kick clips.
        float[] run=new float[3],best=new float[3];
        // Skill 2 starts the aerial kick sequence. 1.8 s of frames are then sampled, and each clip
        // name picks the kick being measured.
        p.Skill(2);
        for(float t=0f;t<1.8f;t+=frame)
        {
            p.Tick(new InputFrame(),frame);
            for(int kick=1;kick<=3;kick++)
            {
                // A kick's run only grows while the active clip is that kick's Aerial_n. Any other
                // clip, or a bent knee, resets it.
                run[kick-1]=p.Sword.Active&&p.Sword.ClipName.EndsWith("Aerial_"+kick)&&KneeAngle(bones,kick)>175f?run[kick-1]+frame:0f;
                best[kick-1]=Mathf.Max(best[kick-1],run[kick-1]);
            }
        }
        // Each aerial kick needs 0.13 s, which is 8 frames at 60 fps, because 7 frames give only
        // 0.117 s.
        for(int kick=1;kick<=3;kick++)
            Check(best[kick-1]>=0.13f,"Aerial kick visibly holds a straight leg at 60 fps "+kick+" ("+best[kick-1].ToString("F3")+" seconds)");
        g.Save=saved; g.ReturnTitle();
    }

    /// <summary>
    /// Checks fighter 1's skill 2 aerial kick from takeoff to landing: a separate clip, no chain
    /// window, three separate hits each from its own Aerial_n clip with a straight knee at head
    /// height, a real jump, cooldown, and landing. Also checks that a hit mid-air ends it cleanly,
    /// that skill 1 spins and hits both sides, and that skill 2 of fighters 0 and 2 stays on the
    /// ground.
    /// </summary>
    IEnumerator CheckAerialKick()
    {
        SaveData saved=g.Save.Copy();
        Player p=PrepareFighter(1);
        yield return null;
        Enemy dummy=Dummy(0,p.Position+Vector3.right*1.4f);
        p.Face(Vector3.right,1f);
        Check(!p.Airborne&&p.ModelLift<0.02f,"Taekwondo starts the aerial kick from the ground");
        // Skill is called directly, without an input frame, so it starts regardless of input
        // handling.
        p.Skill(2);
        Check(p.Airborne,"삼단 공중차기 enters the airborne state");
        Check(p.Sword.Active&&p.Sword.Step>p.Sword.Strikes,"Aerial kick runs its own clock, not a combo step");
        Check(!p.Sword.CanChain,"Aerial kick never chains into the basic combo");
        Check(p.Sword.ClipName.EndsWith("Aerial_1"),"Air combo starts a dedicated aerial clip");
        // The first 0.08 s must pass without contact, the chambering phase.
        TickPlayer(p,0.08f,dummy);
        Check(dummy.HP==1000f,"Air combo chambers before its first contact");
        yield return Capture("aerial-takeoff",true);
        // previous holds the last health value seen. Each drop counts as one landed kick and names
        // the clip expected for it. Two hits within the same 4 ms step would count once.
        float peak=0f; int landed=0; float previous=1000f;
        // 1.7 s in 4 ms steps, long enough for the three kicks and the landing.
        for(float t=0f;t<1.7f;t+=0.004f)
        {
            TickPlayer(p,0.004f,dummy);
            peak=Mathf.Max(peak,p.ModelLift);
            if(dummy.HP<previous)
            {
                landed++;
                previous=dummy.HP;
                Check(p.Sword.ClipName.EndsWith("Aerial_"+landed),"Air combo uses distinct authored motion "+landed);
                Transform[] bones=p.GetComponentsInChildren<Transform>();
                // Kick 2 uses the left leg, and kicks 1 and 3 the right.
                string side=landed==2?"L":"R";
                Transform foot=Array.Find(bones,b=>b.name=="Foot"+side);
                Transform shin=Array.Find(bones,b=>b.name=="Shin"+side);
                float knee=Vector3.Angle(Array.Find(bones,b=>b.name=="Leg"+side).position-shin.position,foot.position-shin.position);
                Check(knee>175f,"Air kick has a straight knee at contact "+landed+" ("+knee.ToString("F1")+" degrees)");
                float height=foot.position.y-p.Position.y;
                // At each contact, the foot must be between 1.2 and 2.3 above the player's
                // position.
                Check(height>1.2f&&height<2.3f,"Air kick reaches the target height "+landed+" ("+height.ToString("F2")+")");
                yield return Capture("aerial-0"+landed,true);
            }
        }
        // The highest ModelLift seen must be above 0.8, three kicks must have landed, and their
        // total damage must be more than three plain hits.
        Check(peak>0.8f,"삼단 공중차기 actually leaves the ground");
        Check(landed==3,"삼단 공중차기 lands three separate kicks, not one");
        Check(1000f-dummy.HP>GameData.Fighters[1].Damage*3f,"Three kicks total more than three plain hits");
        Check(!p.Airborne&&p.ModelLift<0.02f,"Taekwondo comes back down after the aerial kick");
        Check(p.SkillCooldown>0f,"Aerial kick goes on cooldown");
        yield return Capture("aerial-landing",true);

        p=PrepareFighter(1);
        yield return null;
        Transform root=Array.Find(p.GetComponentsInChildren<Transform>(),b=>b.name=="Root");
        Quaternion guard=root.localRotation;
        p.Skill(2);
        // After 0.6 s in the air, invulnerability and hurt cooldown are cleared so the hit lands.
        // Half a second later the fighter must be grounded, motionless and in guard.
        TickPlayer(p,0.6f);
        p.Invulnerable=0f; p.HurtCooldown=0f;
        p.TakeHit(10f,p.Position+Vector3.right,false);
        TickPlayer(p,0.5f);
        Check(!p.Airborne&&p.ModelLift<0.02f&&!p.Sword.Active&&Quaternion.Angle(root.localRotation,guard)<0.5f,
            "Interrupting the airborne turn restores a grounded guard");

        // Skill 1 is the spinning kick. One dummy stands 1.8 behind and one 1.8 in front, to show
        // that the spin reaches both sides.
        p=PrepareFighter(1);
        yield return null;
        Enemy behind=Dummy(0,p.Position-Vector3.right*1.8f);
        Enemy front=Dummy(1,p.Position+Vector3.right*1.8f);
        p.Face(Vector3.right,1f);
        p.Skill(1);
        // The yaw at the start is the reference for how far the body turns and whether it faces
        // forward again.
        float facing=p.transform.eulerAngles.y;
        Check(p.Spinning,"나래차기가 회전 상태로 들어간다");
        // turned keeps the largest yaw difference from the start. sweeps counts separate health
        // drops on the rear dummy.
        float behindHP=1000f,frontHP=1000f,turned=0f;
        int sweeps=0;
        for(float t=0f;t<1.2f;t+=0.004f)
        {
            TickPlayer(p,0.004f);
            // DeltaAngle handles the wrap at 360°. Going from 350° to 10° counts as 20°, not 340°.
            turned=Mathf.Max(turned,Mathf.Abs(Mathf.DeltaAngle(facing,p.transform.eulerAngles.y)));
            if(behind.HP<behindHP){behindHP=behind.HP;sweeps++;}
            if(front.HP<frontHP) frontHP=front.HP;
        }
        Check(behind.HP<1000f,"나래차기가 뒤에 선 적까지 쓸어낸다");
        Check(front.HP<1000f,"나래차기가 앞의 적도 맞힌다");
        Check(sweeps>=2,"나래차기가 두 번 휩쓴다");
        Check(turned>120f,"나래차기가 실제로 몸을 돌린다 ("+turned.ToString("0")+"도)");
        // At the end, the yaw must be within 25° of the start.
        Check(Mathf.Abs(Mathf.DeltaAngle(facing,p.transform.eulerAngles.y))<25f,"나래차기가 끝나면 적을 다시 마주본다");
        Check(!p.Spinning,"나래차기가 끝나면 회전이 멈춘다");

        // Skill 2 of fighters 0 and 2 must leave them grounded, unlike fighter 1's aerial kick.
        Player dohun=PrepareFighter(0);
        yield return null;
        Dummy(0,dohun.Position+Vector3.right*1.4f);
        dohun.Skill(2);
        Check(!dohun.Airborne,"검도 2번 기술은 공중기가 아니다");
        Player boxer=PrepareFighter(2);
        yield return null;
        Dummy(0,boxer.Position+Vector3.right*1.4f);
        boxer.Skill(2);
        Check(!boxer.Airborne,"복싱 2번 기술은 공중기가 아니다");
        g.Save=saved; g.ReturnTitle();
    }

    /// <summary>
    /// Checks that the three stances have distinct tints and their own marks, that each ordinary
    /// enemy kind announces a named action, and, for every fighter, that a timed block against a
    /// Swift attack counters while a Hard attack cannot be countered.
    /// </summary>
    IEnumerator CheckStanceTriangle()
    {
        var saved=g.Save.Copy();

        // The three stances are told apart by the colour of the tell.
        Check(Stances.Tint(Stance.Hard)!=Stances.Tint(Stance.Soft)&&Stances.Tint(Stance.Soft)!=Stances.Tint(Stance.Swift)
            &&Stances.Tint(Stance.Hard)!=Stances.Tint(Stance.Swift),"세 스탠스의 텔레그래프 색이 서로 다르다");
        // Compares the marks against fixed characters.
        Check(Stances.Mark(Stance.Hard)=="剛"&&Stances.Mark(Stance.Soft)=="柔"&&Stances.Mark(Stance.Swift)=="快",
            "스탠스 표기가 剛柔快다");

        // Each enemy kind announces a named action.
        Player player=PrepareFighter(0);
        // Ghoul, skeleton and gargoyle are spawned in turn 2.2 units ahead. Each gets up to 9 s in
        // 0.02 s enemy ticks to start a windup, and must then carry a non-empty ActionName.
        yield return null;
        foreach(EnemyKind kind in new[]{EnemyKind.Ghoul,EnemyKind.Skeleton,EnemyKind.Gargoyle})
        {
            // Spawn with false as its third argument. The enemy is given 1000 health.
            Enemy enemy=g.Spawn(kind,player.Position+Vector3.right*2.2f,false); enemy.HP=enemy.MaxHP=1000;
            bool announced=false;
            // The loop stops as soon as a windup starts, so the ActionName read is the one for
            // that windup.
            for(float t=0;t<9f&&!announced;t+=0.02f)
            {
                enemy.Tick(0.02f);
                if(enemy.Windup>0f) announced=true;
            }
            // Die removes the enemy before the next kind is spawned, so only one extra attacker is
            // present at a time.
            Check(announced&&!string.IsNullOrEmpty(enemy.ActionName),kind+"가 이름 붙은 행동을 건다");
            enemy.Die();
        }

        // Each fighter is prepared twice, once for the Swift case and once for the Hard case, so
        // the counter from the first cannot affect the second.
        for(int fighter=0;fighter<3;fighter++)
        {
            player=PrepareFighter(fighter);
            yield return null;
            Enemy foe=Dummy(0,player.Position+Vector3.right*1.6f);
            player.Face(Vector3.right,1f);

            // A timed block answers a 快 attack with a counter.
            player.Tick(new InputFrame{Block=true},0.005f);
            // A single block tick must open JustGuardWindow.
            Check(player.JustGuardWindow,GameData.Fighters[fighter].Name+"의 막기 직후 되받아치기 창이 열린다");
            float before=foe.HP;
            // The five-argument TakeHit names the stance. The trailing 0 is the same argument the
            // poison checks set to 4.
            player.TakeHit(14f,foe.Position,false,Stance.Swift,0f);
            TickPlayer(player,0.35f,foe);
            Check(foe.HP<before,GameData.Fighters[fighter].Name+"가 快 공격을 받아넘기고 되받아친다");

            // A 剛 attack cannot be countered.
            player=PrepareFighter(fighter);
            yield return null;
            foe=Dummy(0,player.Position+Vector3.right*1.6f);
            player.Face(Vector3.right,1f);
            player.Tick(new InputFrame{Block=true},0.005f);
            before=foe.HP;
            // The Hard hit passes true as its third argument. No counter damage may follow within
            // 0.35 s.
            player.TakeHit(14f,foe.Position,true,Stance.Hard,0f);
            TickPlayer(player,0.35f,foe);
            Check(foe.HP==before,GameData.Fighters[fighter].Name+"는 剛 공격을 되받아칠 수 없다");
        }
        g.Save=saved; g.ReturnTitle();
    }

    // Impact sounds are recorded clips, with several variants in every set.
    void CheckImpactAudio()
    {
        // Soundscape must report recorded impacts. Every sound set folder under Resources/Audio
        // must then hold at least five clips, each between 0.02 and 2.2 seconds long.
        Soundscape sound=g.GetComponent<Soundscape>();
        Check(sound&&sound.UsingRecordedImpacts,"타격음이 합성 노이즈가 아니라 녹음된 소리다");
        foreach(string set in new[]{"Blade","BladeHeavy","Body","BodyHeavy","Block","Parry","Thump","Chime","Step"})
        {
            // Resources.LoadAll returns every AudioClip in that folder.
            var clips=Resources.LoadAll<AudioClip>("Audio/"+set);
            Check(clips.Length>=5,set+" 음원이 여러 개라 같은 소리가 반복되지 않는다 ("+
                clips.Length+"개)");
            foreach(AudioClip clip in clips)
                Check(clip.length>0.02f&&clip.length<2.2f,set+" 음원 길이가 타격음 범위다 ("+
                    clip.name+" "+clip.length.ToString("0.00")+"초)");
        }
        // The first blade clip and the first body clip must be different assets.
        Check(Resources.LoadAll<AudioClip>("Audio/Blade")[0]!=Resources.LoadAll<AudioClip>("Audio/Body")[0],
            "검과 맨손이 서로 다른 타격음을 쓴다");
    }

    // The bought skeleton model carries the procedural rig's bone names and follows its pose.
    IEnumerator CheckBoughtSkeleton()
    {
        // PrepareFighter(0) makes a paused street with the hero at x = 10. The skeleton is then
        // spawned 2.6 units ahead, facing the hero.
        SaveData saved=g.Save.Copy(); Player player=PrepareFighter(0);
        yield return null;
        // The model must be in the Resources folder under Models/BoneSkeleton.
        GameObject model=Resources.Load<GameObject>("Models/BoneSkeleton");
        Check(model!=null,"사들인 스켈레톤 모델이 로드된다");
        Enemy foe=g.Spawn(EnemyKind.Skeleton,player.Position+Vector3.right*2.6f,false);
        foe.HP=foe.MaxHP=1000; foe.Face(Vector3.left,1f); yield return null;

        // The six bone names are the ones the procedural rig uses. Each must exist on the spawned
        // skeleton.
        Transform[] bones=foe.GetComponentsInChildren<Transform>();
        foreach(string bone in new[]{"Body","Head","ArmL","ArmR","LegL","LegR"})
            Check(Array.Exists(bones,t=>t.name==bone),"스켈레톤이 "+bone+" 이름을 들고 있다");
        // The right arm's local rotation is the reference for checking that the rig moves the
        // model.
        Transform arm=Array.Find(bones,t=>t.name=="ArmR");
        Quaternion start=arm.localRotation;
        // With WalkAmount forced to 1 and 1.2 s of 0.01 s ticks, the arm must swing more than 8°.
        float moved=0f; foe.WalkAmount=1f;
        for(float t=0;t<1.2f;t+=0.01f){foe.Tick(0.01f);moved=Mathf.Max(moved,Quaternion.Angle(start,arm.localRotation));}
        Check(moved>8f,"스켈레톤이 절차적 자세를 그대로 받는다 (팔 "+moved.ToString("0")+"도)");

        // The skeleton stands about as tall as the fighters.
        float top=0f;
        // Height is the highest renderer bound above the enemy's position. It must fall between
        // 1.5 and 2.6.
        foreach(Renderer renderer in foe.GetComponentsInChildren<Renderer>())
            top=Mathf.Max(top,renderer.bounds.max.y-foe.Position.y);
        Check(top>1.5f&&top<2.6f,"스켈레톤 키가 주인공들과 맞는다 ("+top.ToString("0.00")+")");
        // Moved to 2.4 ahead for the close-up, then removed, and the save is restored.
        foe.transform.position=player.Position+Vector3.right*2.4f;
        yield return Capture("skeleton",true);
        foe.Die(); g.Save=saved; g.ReturnTitle();
    }

    // The bundled font has to carry every character the game draws: the Hanja titles, the
    // Korean names, the arrows, the stance marks and the status signs.
    void CheckBundledFont()
    {
        // GameHUD must report a bundled font. The Resources font under Fonts/Jalrotec must be
        // dynamic.
        Check(g.GetComponent<GameHUD>().FontIsBundled,"UI 폰트를 OS가 아니라 게임이 들고 있다");
        Font font=Resources.Load<Font>("Fonts/Jalrotec");
        Check(font&&font.dynamic,"번들 폰트는 크기별로 그려지는 동적 폰트다");
        // Missing characters are collected into one string, so a failure names all of them at
        // once.
        string missing="";
        // Font.HasCharacter is checked for each symbol and each Hanja character the game draws.
        foreach(char c in "武道曲劍道跆拳鬪初常獄一二三四五←↑→↓−·—…◇“”")
            if(!font.HasCharacter(c)) missing+=c;
        Check(missing=="","번들 폰트가 게임이 쓰는 글자를 모두 담고 있다 (빠짐: "+missing+")");
        // The same check for a set of Hangul syllables.
        missing="";
        foreach(char c in "한도훈유세아정한석무도곡은화포션기술")
            if(!font.HasCharacter(c)) missing+=c;
        Check(missing=="","번들 폰트가 한글 음절을 담고 있다 (빠짐: "+missing+")");
    }

    /// <summary>
    /// For each fighter, checks that both shin and foot bones exist, that the right knee does not
    /// drift while standing, and that it really bends during a light attack.
    /// </summary>
    IEnumerator CheckKneeAndAnkle()
    {
        SaveData saved=g.Save.Copy();
        for(int fighter=0;fighter<3;fighter++)
        {
            Player player=PrepareFighter(fighter);
            yield return null;
            Transform[] bones=player.GetComponentsInChildren<Transform>();
            foreach(string bone in new[]{"ShinL","ShinR","FootL","FootR"})
                Check(Array.Exists(bones,t=>t.name==bone),GameData.Fighters[fighter].Name+" 리그에 "+bone+"이 있다");

            // Only the right shin is measured for drift and bend.
            Transform shin=Array.Find(bones,t=>t.name=="ShinR");
            // The first 0.8 s lets the idle pose settle. The next 0.8 s must turn the shin by
            // under 1.5°.
            TickPlayer(player,0.8f);
            Quaternion rest=shin.localRotation;
            TickPlayer(player,0.8f);
            float drift=Quaternion.Angle(rest,shin.localRotation);
            Check(drift<1.5f,GameData.Fighters[fighter].Name+" 무릎이 가만히 서 있을 때 계속 돌지 않는다 ("+
                drift.ToString("0.00")+"도)");

            // The bend is measured as the largest rotation away from the pose at the start of the
            // attack, over 1.1 s in 4 ms steps. It must exceed 18°.
            float bend=0f; Quaternion before=shin.localRotation;
            // Zeroes AttackCooldown so the Light press starts an attack at once.
            player.AttackCooldown=0f; player.Tick(new InputFrame{Light=true},0.005f);
            for(float t=0;t<1.1f;t+=0.004f)
            {
                TickPlayer(player,0.004f);
                bend=Mathf.Max(bend,Quaternion.Angle(before,shin.localRotation));
            }
            Check(bend>18f,GameData.Fighters[fighter].Name+" 공격 중 무릎이 실제로 접힌다 ("+
                bend.ToString("0")+"도)");
        }
        g.Save=saved; g.ReturnTitle();
    }

    // Street obstacles stop a walking player and are cleared with a dash.
    IEnumerator CheckStreetObstacles()
    {
        // Checks that at least eight obstacles exist, that walking into one stops at its edge, and
        // that a dash carries the fighter over it with a visible lift.
        SaveData saved=g.Save.Copy();
        Player player=PrepareFighter(0);
        yield return null;

        // Obstacles are Vector4 values: x and y give the ground centre on x and z, and z gives the
        // radius.
        Check(g.Obstacles.Count>=8,"차도 안에 장애물이 놓인다 ("+g.Obstacles.Count+"개)");
        // Takes the first obstacle whose centre lies between x = 10 and x = 140.
        Vector4 obstacle=g.Obstacles.Find(v=>v.x>10f&&v.x<140f);
        Vector3 centre=new Vector3(obstacle.x,0,obstacle.y);

        // Starts 3.2 units left of the centre and walks right for 1.4 s. The fighter must stay at
        // least 0.9 × radius from the centre.
        player.transform.position=centre+new Vector3(-3.2f,0,0);
        player.Face(Vector3.right,1f);
        for(float t=0;t<1.4f;t+=0.01f)
            player.Tick(new InputFrame{Move=Vector3.right},0.01f);
        // Distance is measured on the ground plane, with the fighter's height dropped.
        float distance=Vector3.Distance(new Vector3(player.Position.x,0,player.Position.z),centre);
        Check(distance>obstacle.z*0.9f,"걸어서는 장애물을 통과하지 못한다 ("+
            distance.ToString("0.00")+" ≥ 반지름 "+obstacle.z.ToString("0.00")+")");

        // The dash starts 2.6 units left of the centre. Within 0.5 s the fighter must pass the
        // centre on x, and ModelLift must peak above 0.15.
        player.transform.position=centre+new Vector3(-2.6f,0,0);
        player.Face(Vector3.right,1f);
        player.Tick(new InputFrame{Dash=true,Move=Vector3.right},0.005f);
        float lift=0f;
        for(float t=0;t<0.5f;t+=0.005f)
        {
            player.Tick(new InputFrame{Move=Vector3.right},0.005f);
            lift=Mathf.Max(lift,player.ModelLift);
        }
        Check(player.Position.x-centre.x>0f,"대시로는 장애물을 넘어간다");
        Check(lift>0.15f,"넘을 때 몸이 실제로 떠오른다 ("+lift.ToString("0.00")+")");

        g.Save=saved; g.ReturnTitle();
    }

    /// <summary>
    /// For each fighter, records the largest neck twist and head tilt over a fixed sequence of
    /// actions: guard, five lights, heavy, dash attack, skills 1 to 4, and four hits. It logs which
    /// action produced each maximum and checks the twist under 16° and the tilt under 45°.
    /// </summary>
    IEnumerator CheckHeadAcrossFighters()
    {
        SaveData saved=g.Save.Copy();
        for(int fighter=0;fighter<3;fighter++)
        {
            Player p=PrepareFighter(fighter);
            yield return null;
            Enemy dummy=Dummy(0,p.Position+Vector3.right*1.4f);
            // Per-fighter maxima and the labels of the actions that produced them. The local
            // function Watch updates them.
            float twist=0f,tilt=0f;
            string twistAt="",tiltAt="";
            // Local function that captures p, dummy and the maxima. It ticks in 4 ms steps for the
            // given seconds, with the dummy following, then keeps the window's peak if it beats
            // the fighter's maximum.
            void Watch(string what,float seconds)
            {
                float neck=0f,head=0f;
                for(float t=0;t<seconds;t+=0.004f)
                {
                    TickPlayer(p,0.004f,dummy);
                    neck=Mathf.Max(neck,p.HeadTwist);
                    head=Mathf.Max(head,p.HeadTilt);
                }
                if(neck>twist){twist=neck;twistAt=what;}
                if(head>tilt){tilt=head;tiltAt=what;}
            }
            p.Face(Vector3.right,1f);
            Watch("guard",0.6f);
            // Five Light presses, each followed by 0.5 s of watching, take the combo through its
            // steps.
            for(int n=0;n<5;n++)
            {
                p.Tick(new InputFrame{Light=true},0.005f); Watch("combo",0.5f);
            }
            // The heavy gets 0.9 s. The dash attack is a dash tick followed by a Light tick.
            p.Tick(new InputFrame{Heavy=true},0.005f); Watch("heavy",0.9f);
            p.Tick(new InputFrame{Dash=true,Move=Vector3.right},0.005f);
            p.Tick(new InputFrame{Light=true},0.005f); Watch("dash attack",0.9f);
            // Before each of skills 1 to 4, skill and attack cooldowns are cleared and Qi is set
            // to 100, so each skill starts.
            for(int n=1;n<=4;n++)
            {
                // Zero cooldowns and full Qi before each call. Without them, a skill still cooling
                // down or short of Qi might not start and its window would only watch idle.
                p.SkillCooldown=0; p.AttackCooldown=0; p.Qi=100;
                p.Skill(n); Watch("skill "+n,1.5f);
            }
            // Four hits from two units right. Invulnerability and hurt cooldown are cleared each
            // time so every hit lands.
            for(int n=0;n<4;n++)
            {
                // Without this reset, the hit just before would leave the fighter invulnerable and
                // the next TakeHit would do nothing.
                p.Invulnerable=0; p.HurtCooldown=0;
                p.TakeHit(12,p.Position+Vector3.right*2f,false);
                Watch("hit",0.4f);
            }
            Debug.Log(string.Format("PLAYTEST HEAD {0}: neck {1:0.0} at {2}, tilt {3:0.0} at {4}",
                GameData.Fighters[fighter].Name,twist,twistAt,tilt,tiltAt));
            Check(twist<16f,GameData.Fighters[fighter].Name+
                " 목이 어떤 동작에서도 꺾이지 않는다 ("+twist.ToString("0.0")+"도)");
            Check(tilt<45f,GameData.Fighters[fighter].Name+
                " 머리가 어떤 동작에서도 넘어가지 않는다 ("+tilt.ToString("0.0")+"도)");
        }
        g.Save=saved; g.ReturnTitle();
    }

    /// <summary>
    /// Many separate rules checked in sequence: Hard attacks and breath bypass guard, a just guard
    /// fails from behind, the entrance ambush recurs after a restart but not after a later
    /// checkpoint, priest support is paid once per difficulty, basic attacks are forward cones, the
    /// three skill-3 effects behave differently, and each fighter's ultimate has its own hit count
    /// and area.
    /// </summary>
    IEnumerator CheckGuardAmbushSupportAndSkills()
    {
        SaveData saved=g.Save.Copy();
        // Gargoyle and zombie lord are each spawned 1.5 units ahead with a forced Pattern. Their
        // next tick must prepare a Hard windup.
        foreach(EnemyKind kind in new[]{EnemyKind.Gargoyle,EnemyKind.ZombieLord})
        {
            Player player=PrepareFighter(0);
            yield return null;
            Enemy foe=g.Spawn(kind,player.Position+Vector3.right*1.5f,false);
            // Pattern 1 for the gargoyle and 2 for the zombie lord select the attack checked here.
            foe.Cooldown=0; foe.Pattern=kind==EnemyKind.Gargoyle?1:2;
            // Cooldown is zeroed first, so this short tick starts the attack instead of waiting.
            foe.Tick(0.01f);
            Check(foe.Stance==Stance.Hard&&foe.Windup>0,kind+" prepares a Hard attack");
            // The block is raised before the windup resolves, so the guard is up when the attack
            // lands.
            player.Tick(new InputFrame{Block=true},0.005f);
            float before=player.HP;
            // 1.1 s of enemy time resolves the attack. The zombie lord gets another 0.02 s tick on
            // top.
            foe.Tick(1.1f); if(kind==EnemyKind.ZombieLord) foe.Tick(0.02f);
            Check(player.HP<before&&!player.Sword.Active,kind+
                " Hard attack bypasses guard and cannot trigger just guard");
        }

        // Setting Pattern 1 on the zombie lord must make it switch to Pattern 2, the breath, with
        // a Hard stance.
        Player unblockable=PrepareFighter(0);
        yield return null;
        Enemy lord=g.Spawn(EnemyKind.ZombieLord,unblockable.Position+Vector3.right*1.5f,false);
        lord.Cooldown=0; lord.Pattern=1; lord.Tick(0.01f);
        Check(lord.Pattern==2&&lord.Stance==Stance.Hard,
            "Unblockable breath tells the player to dodge");
        unblockable.Tick(new InputFrame{Block=true},0.005f);
        float hpBefore=unblockable.HP;
        // Effects.Tick applies the breath hazard. The blocking hero must still lose health.
        lord.Tick(1.1f); g.Effects.Tick(0.01f);
        Check(unblockable.HP<hpBefore&&!unblockable.Sword.Active,
            "Breath hazard bypasses guard as advertised");
        Player flank=PrepareFighter(0);
        yield return null;
        // A Swift hit from 1.6 units behind a blocking hero must deal damage and start no counter.
        Enemy rearAttacker=Dummy(0,flank.Position-Vector3.right*1.6f);
        flank.Tick(new InputFrame{Block=true},0.005f);
        float flankHP=flank.HP;
        flank.TakeHit(10,rearAttacker.Position,false,Stance.Swift,0f);
        Check(flank.HP<flankHP&&!flank.Sword.Active,
            "Just guard cannot counter an attack from behind");
        g.ReturnTitle();

        // The entrance ambush happens again after a checkpoint restore.
        g.Save=new SaveData(); g.StartRun(); g.FinishIntro(); g.CompleteOpening();
        // The same ambush is checked on two cycles, with a checkpoint restart between them.
        g.Mode=GameMode.Paused;
        for(int cycle=0;cycle<2;cycle++)
        {
            // Each cycle puts the hero at x = 10, kills every enemy left of x = 24, and runs the
            // progress step directly. Exactly two enemies must then have Entry above 0.
            g.Hero.transform.position=new Vector3(10,0,0);
            // ToArray takes a copy first, because Die may change the Enemies list during the loop.
            foreach(var enemy in g.Enemies.ToArray())
                if(enemy.Position.x<24) enemy.Die();
            ProgressForCheck();
            Check(g.Enemies.FindAll(e=>e.Entry>0).Count==2,
                "Entrance ambush occurs after checkpoint restore "+cycle);
            // The restart is followed by Paused again, and a frame is yielded before the second
            // cycle.
            if(cycle==0){g.RestartCheckpoint();g.Mode=GameMode.Paused;yield return null;}
        }
        // Calls Game's private TakeCheckpoint(string, Vector3) through reflection. GetMethod finds
        // it by name at run time, so renaming it breaks this call only when the line runs.
        typeof(Game).GetMethod("TakeCheckpoint",BindingFlags.Instance|BindingFlags.NonPublic)
            .Invoke(g,new object[]{"Ambush test",g.Hero.Position});
        // The enemy count after the ambush is the reference. Restarting from the checkpoint taken
        // here and running progress again must not add a second ambush.
        int enemiesAfter=g.Enemies.Count;
        g.RestartCheckpoint();g.Mode=GameMode.Paused;ProgressForCheck();
        Check(g.Enemies.Count==enemiesAfter,
            "A checkpoint taken after an ambush does not duplicate it");

        // Priest support is granted once on every difficulty.
        foreach(Difficulty mode in new[]{Difficulty.Begin,Difficulty.Normal,Difficulty.Hell})
        {
            // For each difficulty, the balance is set to exactly the rewards of the first area: a
            // number of items at Silver(10), bosses at Silver(22), and one Silver(60).
            g.ReturnTitle();
            g.Save=new SaveData{difficulty=mode}; g.StartRun();g.FinishIntro();g.CompleteOpening();
            g.Mode=GameMode.Paused;
            // Item and boss counts for each difficulty: Begin 6 and 3, Normal 8 and 4, Hell 9 and
            // 5.
            int items=mode==Difficulty.Normal?8:mode==Difficulty.Begin?6:9;
            int bosses=mode==Difficulty.Normal?4:mode==Difficulty.Begin?3:5;
            g.Save.silver=items*g.Rules.Silver(10)+bosses*g.Rules.Silver(22)+g.Rules.Silver(60);
            // The first OpenShop must add exactly 100. The second must add nothing.
            int prepared=g.Save.silver; g.OpenShop(); int supported=g.Save.silver; g.OpenShop();
            Check(supported-prepared==100&&g.Save.silver==supported,
                "Priest support is awarded once on "+mode);
            // After the support, the first skill must be affordable. After a restart and another
            // OpenShop, the balance must be the supported amount minus SkillPrices[0], with no
            // second support payment.
            Check(g.Purchase(3)&&g.Hero.SkillLevel==1,"First area rewards afford the first skill on "+mode);
            g.RestartCheckpoint();g.OpenShop();
            Check(g.Save.silver==supported-GameData.SkillPrices[0],
                "Checkpoint does not duplicate priest support on "+mode);
        }

        // Basic attacks are forward cones.
        for(int fighter=0;fighter<3;fighter++)
        {
            // For each fighter, one dummy at 1.8 straight ahead and one at 1.8 to the side. The
            // first basic strike must hit only the one ahead.
            Player player=PrepareFighter(fighter);
            yield return null;
            Enemy front=Dummy(0,player.Position+Vector3.right*1.8f),side=Dummy(1,player.Position+Vector3.forward*1.8f);
            player.Target=front;
            player.Tick(new InputFrame{Light=true},0.005f);
            TickPlayer(player,player.Sword.ImpactTime+0.01f);
            Check(front.HP<1000&&side.HP==1000,"Basic strike hits ahead but not at ninety degrees for fighter "+fighter);
        }
        {
            // The boxer's basic punch hits only the nearer of two dummies at 1.4 and 1.8 straight
            // ahead.
            Player boxer=PrepareFighter(2);yield return null;
            Enemy near=Dummy(0,boxer.Position+Vector3.right*1.4f),far=Dummy(1,boxer.Position+Vector3.right*1.8f);
            boxer.Tick(new InputFrame{Light=true},0.005f);
            TickPlayer(boxer,boxer.Sword.ImpactTime+0.01f);
            Check(near.HP<1000&&far.HP==1000,"Boxing basic punch hits only the closest target");
        }

        // The generic buff is distinct from the motion skills.
        {
            // Fighter 0's skill 3 is the generic buff: Buff above 0 with no glide or charge.
            Player dohun=PrepareFighter(0);yield return null;dohun.Skill(3);
            Check(dohun.Buff>0&&!dohun.Gliding&&dohun.ChargeReady==0,
                "Sword skill three increases reach and power");
        }
        {
            // The glide leaves the ground and moves where asked, without the generic power buff.
            Player sea=PrepareFighter(1);yield return null;sea.Skill(3);
            // Glide starts from this point. After 0.35 s moving +z, the fighter must be more than
            // 2 units further along z and more than 0.5 up, with no Buff.
            Vector3 origin=sea.Position;
            for(int i=0;i<35;i++) sea.Tick(new InputFrame{Move=Vector3.forward},0.01f); // 0.35s, in 0.01s steps
            Check(sea.Gliding&&sea.ModelLift>0.5f&&sea.Position.z>origin.z+2&&sea.Buff==0,
                "Glide lifts and moves in the chosen direction without a generic buff");
            yield return Capture("demo-glide",true);
            // A Light press during the glide must end it and start an attack.
            sea.Tick(new InputFrame{Light=true},0.01f);
            Check(!sea.Gliding&&sea.Sword.Active,"Attacking lands from glide");

            // The aerial kick can turn into a glide.
            sea=PrepareFighter(1);yield return null;
            // Skill 3 is used 0.25 s into the aerial kick and must still start the glide.
            sea.Skill(2);TickPlayer(sea,0.25f);sea.Skill(3);
            Check(sea.Gliding,"Aerial kick can transition into glide during its cooldown");
        }
        {
            Player boxer=PrepareFighter(2);yield return null;
            Enemy dummy=Dummy(0,boxer.Position+Vector3.right*1.8f);
            // The boxer's skill 3 arms the charge. Heavy with HeavyHeld starts it, and holding for
            // 0.9 s must deal no damage and give no Buff.
            boxer.Skill(3);
            boxer.Tick(new InputFrame{Heavy=true,HeavyHeld=true},0.005f);
            for(int i=0;i<90;i++) boxer.Tick(new InputFrame{HeavyHeld=true},0.01f); // 0.9s
            Check(boxer.Charging&&dummy.HP==1000&&boxer.Buff==0,
                "Charge waits for heavy release and is not a generic buff");
            // An empty input frame releases the held heavy. The punch must then deal more than 3×
            // base damage.
            boxer.Tick(new InputFrame(),0.005f);TickPlayer(boxer,boxer.Sword.ImpactTime+0.01f,dummy);
            Check(1000-dummy.HP>boxer.Spec.Damage*3,"Held charge deals a stronger single punch on release");
        }
        {
            Player boxer=PrepareFighter(2);yield return null;
            Enemy dummy=Dummy(0,boxer.Position+Vector3.right*1.8f);
            boxer.Skill(3);
            boxer.Tick(new InputFrame{Heavy=true,HeavyHeld=true},0.005f);
            // A backward dash during the held charge must cancel it, and a full second must pass
            // with no damage.
            boxer.Tick(new InputFrame{Dash=true,Move=Vector3.back},0.01f);
            TickPlayer(boxer,1f);
            Check(!boxer.Charging&&dummy.HP==1000,"Dodge cancels charge without delayed damage");
        }

        // Three distinct practical ultimates.
        for(int fighter=0;fighter<3;fighter++)
        {
            // For each fighter, skill 4 at full Qi runs for 800 ticks of 5 ms, 4 s in all. Every
            // drop in the front dummy's health counts as one hit.
            Player player=PrepareFighter(fighter);yield return null;
            Enemy near=Dummy(0,player.Position+Vector3.right*1.8f),outside=Dummy(1,player.Position+Vector3.forward*2);
            player.Qi=100;player.Skill(4);
            int hits=0;float lastHP=near.HP;
            for(int i=0;i<800;i++)
            {
                player.Tick(new InputFrame(),0.005f);if(near.HP<lastHP){hits++;lastHP=near.HP;}
            }
            // Hit counts by fighter: 1 for fighter 0, 4 for fighter 1, 8 for fighter 2.
            Check(hits==(fighter==0?1:fighter==1?4:8),
                "Ultimate lands its distinct hit count for fighter "+fighter+": "+hits);
            // Only fighter 1's ultimate may reach the dummy 2 units to the side.
            Check(fighter==1?outside.HP<1000:outside.HP==1000,
                "Only the spinning ultimate hits surrounding targets for fighter "+fighter);
            Check(player.Qi<100&&!player.UltimateActive,"Ultimate spends Qi and finishes for fighter "+fighter);
        }
        g.Save=saved; g.ReturnTitle();
    }

    /// <summary>
    /// Runs Game's private UpdateProgress once through reflection, with no arguments. It is found
    /// by name at run time.
    /// </summary>
    void ProgressForCheck()
    {
        typeof(Game).GetMethod("UpdateProgress",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(g,null);
    }

    /// <summary>
    /// Fighter 0's Iai: full charge, release, corridor hits, a quick release, and cancellation by
    /// dodge or hit stun. Also the Iai at the gate, fighter 0's counter and its cancellation, the
    /// boxer's passive weaving with its separate cooldown, and every fighter's hit recoil pose and
    /// emission flash.
    /// </summary>
    IEnumerator CheckIaiCounterWeavingAndRecoil()
    {
        SaveData saved=g.Save.Copy();
        Player p=PrepareFighter(0);
        yield return null;
        // Four dummies: one crossed at +2 x, one ahead at +8 x, one off to the side at (+5, +3 z),
        // and one out of reach at +25 x. The draw must hit the first two only.
        Enemy crossed=Dummy(0,p.Position+Vector3.right*2f);
        Enemy ahead=Dummy(1,p.Position+Vector3.right*8f);
        Enemy side=Dummy(2,p.Position+Vector3.right*5f+Vector3.forward*3f);
        Enemy far=Dummy(3,p.Position+Vector3.right*25f);
        // Start point used to check that holding causes no movement and that the release moves
        // forward.
        Vector3 origin=p.Position;
        // The press tick starts the charge, and 360 held ticks (1.8 s) must reach a charge of
        // exactly 1 without any automatic attack.
        p.Tick(new InputFrame{Skill1=true,Skill1Held=true},0.005f);
        for(int i=0;i<360;i++)
            p.Tick(new InputFrame{Skill1Held=true},0.005f);
        Check(p.IaiCharging&&p.IaiChargeAmount==1f&&!p.Sword.Active,"Iai holds maximum charge without automatically attacking");
        Check(p.Position==origin&&p.SkillCooldown==0f&&crossed.HP==1000f&&ahead.HP==1000f,"Holding Iai causes no dash, cooldown or damage");
        Check(p.Sword.PalmGap<0.015f,"Charged draw hands meet hilt and sheath mouth ("+p.Sword.PalmGap.ToString("F4")+" m)");
        yield return Capture("iai-charge",true);
        // The first tick without Skill1Held is the release. It must start the draw, move forward
        // and start the cooldown.
        p.Tick(new InputFrame(),0.005f);
        Check(!p.IaiCharging&&p.Sword.Active&&p.Position.x>origin.x&&p.SkillCooldown>0f,"Releasing Iai begins the forward draw and cooldown");
        // Stops 2 ms before impact, then a 4 ms tick must land the hit.
        TickPlayer(p,p.Sword.ImpactTime-p.Sword.Elapsed-0.002f);
        Check(crossed.HP==1000f&&ahead.HP==1000f,"Iai deals no damage before its animated strike");
        TickPlayer(p,0.004f);
        Check(crossed.HP<1000f&&ahead.HP<1000f,"Iai hits crossed and forward enemies along the travel corridor");
        Check(side.HP==1000f&&far.HP==1000f,"Iai excludes sideways and out-of-reach enemies");
        yield return Capture("iai-release",true);
        Check(p.Sword.PalmGap<0.015f,"Released draw keeps both hands on the hilt ("+p.Sword.PalmGap.ToString("F4")+" m)");
        // Damage and distance of the full charge are kept to compare with the quick release below.
        float fullDamage=1000f-crossed.HP;
        float struck=crossed.HP;
        TickPlayer(p,1f);
        Check(crossed.HP==struck,"Iai corridor hits each enemy only once");
        float fullTravel=p.Position.x-origin.x;

        p=PrepareFighter(0);
        yield return null;
        crossed=Dummy(0,p.Position+Vector3.right*2f);
        origin=p.Position;
        // The press tick is followed at once by empty input, which releases after one tick of
        // charge. Damage and travel must both be smaller than the full charge.
        p.Tick(new InputFrame{Skill1=true,Skill1Held=true},0.005f);
        TickPlayer(p,1f);
        Check(crossed.HP<1000f&&1000f-crossed.HP<fullDamage,"A quick release still attacks with less damage than full charge");
        Check(p.Position.x-origin.x<fullTravel,"A quick release advances less than a fully charged draw");

        p=PrepareFighter(0);
        yield return null;
        crossed=Dummy(0,p.Position+Vector3.right*2f);
        p.Tick(new InputFrame{Skill1=true,Skill1Held=true},0.005f);
        // A backward dash while holding must cancel the charge, deal no damage and start no
        // cooldown.
        p.Tick(new InputFrame{Dash=true,Move=Vector3.back,Skill1Held=true},0.005f);
        TickPlayer(p,1f);
        Check(!p.IaiCharging&&!p.Sword.Active&&crossed.HP==1000f&&p.SkillCooldown==0f,
            "Dodging cancels held Iai without ghost damage or cooldown");
        // Invulnerability and hurt cooldown are cleared so the hit lands during the new hold and
        // cancels it.
        p.Tick(new InputFrame{Skill1=true,Skill1Held=true},0.005f);
        p.Invulnerable=0f; p.HurtCooldown=0f;
        p.TakeHit(10f,p.Position+Vector3.right,false);
        TickPlayer(p,1f);
        Check(!p.IaiCharging&&!p.Sword.Active&&crossed.HP==1000f,"Hit stun cancels held Iai without a release attack");

        p=PrepareFighter(0);
        yield return null;
        // The fighter stands at x = 74. The check names the gate as what stops the dash there. The
        // dummy ahead at 75.5 must still be hit, while the ones behind at 73 and to the side at z
        // = 3 are not.
        p.transform.position=new Vector3(74f,0f,0f);
        ahead=Dummy(0,new Vector3(75.5f,0f,0f));
        Enemy behind=Dummy(1,new Vector3(73f,0f,0f));
        side=Dummy(2,new Vector3(75f,0f,3f));
        // A single tick without Skill1Held presses and releases at once.
        p.Tick(new InputFrame{Skill1=true},0.005f);
        TickPlayer(p,1f);
        Check(ahead.HP<1000f,"Iai still hits forward when the gate stops the dash");
        Check(behind.HP==1000f&&side.HP==1000f,"Iai never hits behind its origin or outside its corridor at a wall");

        p=PrepareFighter(0);
        yield return null;
        Enemy attacker=Dummy(0,p.Position+Vector3.right*1.8f);
        // A bystander 0.5 ahead is closer than the attacker at 1.8. The counter must still strike
        // the attacker only.
        Enemy bystander=Dummy(1,p.Position+Vector3.right*0.5f);
        float hp=p.HP;
        p.Tick(new InputFrame{Skill2=true},0.005f);
        // The hit during the parry must cause no damage. Counter then reads 0, because the counter
        // motion has started.
        p.TakeHit(20f,attacker.Position,false);
        Check(p.HP==hp&&p.Counter==0f,"Parry absorbs the incoming hit");
        Check(attacker.HP==1000f&&bystander.HP==1000f,"Parry does not damage enemies when the counter clip starts");
        TickPlayer(p,p.Sword.ImpactTime-p.Sword.Elapsed-0.002f);
        Check(attacker.HP==1000f,"Counter waits until its animated impact");
        TickPlayer(p,0.004f);
        // The counter deals 3.4× base damage at its impact. For base 20 that is 68.
        Check(Mathf.Approximately(1000f-attacker.HP,p.Spec.Damage*3.4f),"Counter damage lands at the clip impact");
        Check(bystander.HP==1000f,"Counter retains its attacker target instead of hitting the closer bystander");
        struck=attacker.HP;
        TickPlayer(p,1f);
        Check(attacker.HP==struck,"Counter deals damage only once");
        // SkillCooldown is cleared so a second parry can start right away for the cancellation
        // check.
        p.SkillCooldown=0f;
        p.Tick(new InputFrame{Skill2=true},0.005f);
        p.TakeHit(20f,attacker.Position,false);
        Check(p.Sword.Active,"A new counter is active before dodge cancellation");
        // A backward dash must end the queued counter at once, and a second later no delayed
        // damage may have landed.
        p.Tick(new InputFrame{Dash=true,Move=Vector3.back},0.005f);
        Check(!p.Sword.Active,"Dodge immediately cancels a queued counter");
        TickPlayer(p,1f,attacker);
        Check(attacker.HP==struck,"Cancelled counter cannot leave delayed damage");
        p.SkillCooldown=0f;
        p.Tick(new InputFrame{Skill2=true},0.005f);
        p.TakeHit(20f,attacker.Position,false);
        // The attacker is moved to x = 90 after triggering the counter, so the counter must find
        // it out of reach.
        attacker.transform.position=new Vector3(90f,0f,0f);
        TickPlayer(p,1f);
        Check(attacker.HP==struck,"Counter cannot damage an attacker that has moved out of reach");

        p=PrepareFighter(2);
        yield return null;
        attacker=Dummy(0,p.Position+Vector3.right*1.5f);
        // Skill2 on the boxer must be reported as passive and must not start an attack or a
        // cooldown.
        p.Tick(new InputFrame{Skill2=true},0.005f);
        Check(p.IsPassiveSkill(2)&&!p.Sword.Active&&p.SkillCooldown==0f&&p.AttackCooldown==0f,
            "Weaving is passive: E does not start an attack or consume a cooldown");
        // A running skill cooldown of 3 s shows that weaving uses its own timer.
        p.SkillCooldown=3f;
        // Dash with Skill2, then a hit from 1.5 ahead: no damage taken, and a counter of 1.5× base
        // damage.
        p.Tick(new InputFrame{Dash=true,Skill2=true,Move=Vector3.right},0.005f);
        attacker.transform.position=p.Position+Vector3.right*1.5f;
        hp=p.HP;
        p.TakeHit(20f,attacker.Position,false);
        Check(p.HP==hp&&Mathf.Approximately(1000f-attacker.HP,p.Spec.Damage*1.5f),
            "Dash weaving counters even while an active skill cools down");
        // After the 5 ms dash tick, the skill cooldown of 3 must read 2.995. It only counted down
        // and was neither reset nor reused.
        Check(p.WeaveCooldown>0f&&p.SkillCooldown<3f&&p.SkillCooldown>2.9f,
            "Weaving uses its own cooldown and preserves the active-skill timer");
        struck=attacker.HP;
        // A second hit within the same dash must not counter again.
        p.TakeHit(20f,attacker.Position,false);
        Check(attacker.HP==struck,"Repeated hits during one dash cannot spam weaving");
        // A Skill2 tick must lower WeaveCooldown by that tick's 0.005 s, no more and no less.
        float weaveCooldown=p.WeaveCooldown;
        p.Tick(new InputFrame{Skill2=true},0.005f);
        Check(p.WeaveCooldown<weaveCooldown&&p.WeaveCooldown>weaveCooldown-0.01f,"E cannot reset or extend the passive cooldown");
        // 4.1 s clears the weave cooldown. Invulnerability given without a dash must then block
        // the hit without weaving.
        TickPlayer(p,4.1f);
        p.Invulnerable=0.5f;
        p.TakeHit(20f,attacker.Position,false);
        Check(attacker.HP==struck&&p.WeaveCooldown==0f,"Non-dash invulnerability cannot trigger weaving");
        // A new dash after the cooldown must weave again. The attacker is placed again 1.5 ahead
        // of the new position.
        p.Tick(new InputFrame{Dash=true,Move=Vector3.right},0.005f);
        attacker.transform.position=p.Position+Vector3.right*1.5f;
        p.TakeHit(20f,attacker.Position,false);
        Check(attacker.HP<struck&&p.WeaveCooldown>0f,"Weaving re-arms on a later dash after its cooldown");
        TickPlayer(p,4.1f);
        struck=attacker.HP;
        hp=p.HP;
        p.Tick(new InputFrame{Dash=true,Move=Vector3.right},0.005f);
        // An attacker 12 units away: the hit is evaded, but the distant enemy takes no counter
        // damage.
        attacker.transform.position=p.Position+Vector3.right*12f;
        p.TakeHit(20f,attacker.Position,false);
        Check(p.HP==hp&&attacker.HP==struck,"Weaving evades a distant attack without damaging a remote enemy");
        TickPlayer(p,4.1f);
        // Lowering skill 2's level to 1 must turn weaving off.
        g.Save.skillLevels[2]=1;
        struck=attacker.HP;
        p.Tick(new InputFrame{Dash=true,Move=Vector3.right},0.005f);
        attacker.transform.position=p.Position+Vector3.right*1.5f;
        p.TakeHit(20f,attacker.Position,false);
        Check(attacker.HP==struck,"Weaving cannot trigger before its skill is unlocked");

        // For each fighter: the Body bone's guard pose, a brightness render, then a hit. Checks
        // the recoil pose, the emission flash, the render brightening, the return to guard and the
        // flash clearing.
        for(int character=0;character<3;character++)
        {
            p=PrepareFighter(character);
            yield return null;
            // Apply is called with the same four arguments before the first reading and before
            // each brightness render.
            p.Sword.Apply(0f,0f,false,0f);
            // The Body bone's local rotation in guard is the reference for the recoil checks.
            Transform body=Array.Find(p.GetComponentsInChildren<Transform>(),b=>b.name=="Body");
            Quaternion guard=body.localRotation;
            yield return Capture("hurt-0"+(character+1)+"-before",true);
            // Average brightness of a render with only the figure layer visible. It must rise by
            // more than 40 % during the flash.
            float before=HeroBrightness();
            p.TakeHit(20f,p.Position+Vector3.right,false);
            Check(Quaternion.Angle(guard,body.localRotation)>10f,"Immediate player recoil pose "+character);
            // The flash is read from the first SkinnedMeshRenderer's property block.
            // _EmissionColor must have a channel above 0.
            SkinnedMeshRenderer mesh=p.GetComponentInChildren<SkinnedMeshRenderer>();
            MaterialPropertyBlock properties=new MaterialPropertyBlock();
            mesh.GetPropertyBlock(properties);
            Check(mesh.sharedMaterial.HasProperty("_EmissionColor")&&properties.GetColor("_EmissionColor").maxColorComponent>0f,
                "Player hit flash reaches the character material "+character);
            p.Sword.Apply(0f,0f,false,0f);
            float flashed=HeroBrightness();
            Check(before>0f&&flashed>before*1.4f,"Rendered character visibly brightens on hit "+character);
            // After 40 ms the body must still lean more than 5°, so idle animation has not reset
            // it yet.
            TickPlayer(p,0.04f);
            Check(Quaternion.Angle(guard,body.localRotation)>5f,"Baked idle cannot overwrite the hit reaction "+character);
            yield return Capture("hurt-0"+(character+1)+"-after",true);
            // 0.65 s more must bring the body back within 2° of guard, clear the emission, and
            // drop the brightness below 80 % of the flashed value.
            TickPlayer(p,0.65f);
            Check(Quaternion.Angle(guard,body.localRotation)<2f,"Player returns to guard after recoil "+character);
            p.Sword.Apply(0f,0f,false,0f);
            float after=HeroBrightness();
            mesh.GetPropertyBlock(properties);
            Check(properties.GetColor("_EmissionColor").maxColorComponent==0f&&after<flashed*0.8f,
                "Player flash clears after its lifetime "+character);
        }
        // Restores the saved data, fighter 0 and the saved difficulty.
        g.ReturnTitle();
        g.Save=saved;
        g.SelectCharacter(0);
        g.SelectDifficulty((int)saved.difficulty);
    }

    /// <summary>
    /// Renders only the figure layer onto black at 320 × 180, from the same close-up offset Capture
    /// uses at scale 1, and returns the average luminance between 0 and 1. Every camera setting it
    /// changes is put back in finally.
    /// </summary>
    float HeroBrightness()
    {
        Camera camera=g.World.Camera;
        RenderTexture restoreTexture=camera.targetTexture,restoreActive=RenderTexture.active;
        Vector3 position=camera.transform.position; Quaternion rotation=camera.transform.rotation;
        float orthographicSize=camera.orthographicSize,aspect=camera.aspect;
        // The culling mask, clear flags and background colour are saved too, because this render
        // changes them.
        int cullingMask=camera.cullingMask;
        CameraClearFlags clearFlags=camera.clearFlags;
        Color background=camera.backgroundColor;
        var renderTexture=RenderTexture.GetTemporary(320,180,24);
        var screenshot=new Texture2D(320,180,TextureFormat.RGB24,false);
        try
        {
            // Only the figure layer is drawn, on a solid black background, so the scene around the
            // figure does not affect the average.
            camera.cullingMask=1<<WorldBuilder.FigureLayer;
            camera.clearFlags=CameraClearFlags.SolidColor;
            camera.backgroundColor=Color.black;
            camera.transform.position=g.Hero.Position+new Vector3(4f,3f,-7f);
            camera.transform.LookAt(g.Hero.Position+Vector3.up*1.25f);
            camera.orthographicSize=2.8f;
            camera.aspect=16f/9f;
            camera.targetTexture=renderTexture;
            camera.Render();
            RenderTexture.active=renderTexture;
            screenshot.ReadPixels(new Rect(0,0,320,180),0,0); screenshot.Apply();
            // Sums luminance with the Rec. 709 weights (0.2126, 0.7152, 0.0722).
            double sum=0d;
            Color32[] pixels=screenshot.GetPixels32();
            foreach(Color32 pixel in pixels)
                sum+=pixel.r*0.2126+pixel.g*0.7152+pixel.b*0.0722;
            // Divides by pixel count × 255. An all-white image gives 1 and an all-black one gives
            // 0.
            return (float)(sum/(pixels.Length*255));
        }
        finally
        {
            // Restores every camera setting and the active render texture, then releases both
            // textures, even on an exception.
            camera.targetTexture=restoreTexture; camera.aspect=aspect;
            camera.orthographicSize=orthographicSize; camera.cullingMask=cullingMask;
            camera.clearFlags=clearFlags; camera.backgroundColor=background;
            camera.transform.SetPositionAndRotation(position,rotation);
            RenderTexture.active=restoreActive;
            RenderTexture.ReleaseTemporary(renderTexture); Destroy(screenshot);
        }
    }

    /// <summary>
    /// For each fighter, starts a new game through the title steps from a save full of money and
    /// skills. The new run must reset money and skills while keeping preferences and story records,
    /// the old first skill must be locked, and a checkpoint restart must also start from nothing.
    /// </summary>
    IEnumerator CheckNewRunEconomy()
    {
        SaveData saved=g.Save.Copy();
        int selected=g.Selected;
        for(int fighter=0;fighter<3;fighter++)
        {
            g.ReturnTitle();
            // A well-filled save: 9250 silver, skill levels 4, 3 and 2, the story seen, cleared,
            // and a custom volume and difficulty.
            g.Save=new SaveData{silver=9250,skillLevels=new[]{4,3,2},introSeen=true,autoSkip=true,cleared=true,
                volume=0.23f,difficulty=Difficulty.Normal};
            g.SelectCharacter(fighter);
            // TitleStep 2 is the night step, so AdvanceTitleStep starts the run the way the title
            // screen does.
            g.TitleStep=2;
            g.GetComponent<GameHUD>().AdvanceTitleStep();
            Check(g.Save.silver==0&&Array.TrueForAll(g.Save.skillLevels,level=>level==0)&&g.Hero.SkillLevel==0,
                "New game resets silver and every fighter's skills "+fighter);
            Check(g.Save.introSeen&&g.Save.autoSkip&&g.Save.cleared&&g.Save.difficulty==Difficulty.Normal&&
                Mathf.Approximately(g.Save.volume,0.23f),"New game keeps preferences and viewed story records "+fighter);
            // CompleteOpening skips the opening for the skill and restart checks below.
            g.CompleteOpening();
            g.Hero.Qi=100f;
            // With full Qi, the call to Skill(1) must still start nothing, because skill levels
            // were reset.
            g.Hero.Skill(1);
            Check(!g.Hero.Sword.Active&&g.Hero.SkillCooldown==0f,"A previous run's first skill is locked again "+fighter);
            // Silver and a skill level are written into the save directly. RestartCheckpoint must
            // bring both back to zero.
            g.Save.silver=500;
            g.Save.skillLevels[fighter]=2;
            g.RestartCheckpoint();
            Check(g.Save.silver==0&&g.Hero.SkillLevel==0,"The entrance checkpoint also starts with no money or skills "+fighter);
            // One frame between fighters.
            yield return null;
        }
        g.Save=saved;
        g.ReturnTitle();
        g.SelectCharacter(selected);
    }

    /// <summary>
    /// Checks that both imported effect libraries load and that the status library holds eight
    /// prefabs. For each fighter, a missed strike must spawn no contact burst and a real strike
    /// exactly one, which clears after its lifetime. Then checks the guard burst, that particles
    /// freeze while paused, the 24-instance pool limit, and ClearAll.
    /// </summary>
    IEnumerator CheckImportedEffects()
    {
        SaveData saved=g.Save.Copy();
        ImportedHitEffects effects=g.Effects.Imported;
        Check(effects.Ready&&g.Effects.Status.Ready,"Both licensed vendor VFX libraries load in the built player");
        // The status effect library is loaded from Resources under VFX/StatusEffects and must hold
        // exactly eight entries.
        Check(Resources.Load<StatusEffectLibrary>("VFX/StatusEffects").all.Length==8,"All eight free status prefabs are included");
        for(int fighter=0;fighter<3;fighter++)
        {
            Player p=PrepareFighter(fighter);
            yield return null;
            // Hits counts contact bursts. The first Light swing hits nothing, because
            // PrepareFighter parked every enemy far away.
            int hits=effects.Hits;
            p.Tick(new InputFrame{Light=true},0.005f);
            TickPlayer(p,1.4f);
            Check(effects.Hits==hits,"A missed attack has no imported contact burst "+fighter);
            // The target stands 1.6 ahead for the second swing. The count must rise by exactly
            // one.
            Enemy target=Dummy(0,p.Position+Vector3.right*1.6f);
            p.Target=target;
            p.Tick(new InputFrame{Light=true},0.005f);
            TickPlayer(p,p.Sword.ImpactTime+0.01f,target);
            Check(target.HP<1000f&&effects.Hits==hits+1,"An actual strike triggers exactly one imported burst "+fighter);
            // Effects are ticked by hand for 45 ms so particles exist on the contact frame.
            effects.Tick(0.045f);
            Check(effects.ParticleCount>0,"Hit particles are alive at the contact frame "+fighter);
            yield return Capture("imported-hit-0"+(fighter+1),true);
            RecordParticles("hit-"+fighter);
            // One second of effect time must release every burst and particle.
            effects.Tick(1f);
            Check(effects.ActiveCount==0&&effects.ParticleCount==0,"Hit particles release after their lifetime "+fighter);
        }
        Player guard=PrepareFighter(0);
        yield return null;
        // A single 0.3 s tick while blocking, before the hit, so the guard is up.
        guard.Tick(new InputFrame{Block=true},0.3f);
        int guards=effects.Guards;
        guard.TakeHit(10f,guard.Position+Vector3.right,false);
        Check(effects.Guards==guards+1,"Normal guard uses the imported guard burst");
        effects.Tick(0.035f);
        yield return Capture("imported-guard",true);
        // Every particle system's time is recorded, and after 0.15 s of real time, still Paused,
        // each must be unchanged.
        ParticleSystem[] particles=g.Effects.GetComponentsInChildren<ParticleSystem>();
        float[] times=Array.ConvertAll(particles,particle=>particle.time);
        yield return new WaitForSecondsRealtime(0.15f);
        bool frozen=true;
        for(int i=0;i<particles.Length;i++)
            frozen&=Mathf.Approximately(times[i],particles[i].time);
        Check(frozen,"Imported particle clocks remain frozen while gameplay is paused");
        // 30 spawns in a row must leave at most 24 active bursts.
        for(int i=0;i<30;i++)
            effects.Spawn(guard.Position,Quaternion.identity,0.5f,0,false);
        Check(effects.ActiveCount<=24,"Impact burst pool stays within 24 instances under repeated hits");
        g.Effects.ClearAll();
        Check(effects.ActiveCount==0,"Clearing an encounter releases every impact burst");
        g.Save=saved; g.ReturnTitle();
    }

    /// <summary>
    /// Checks poison from enemy attacks: dodging prevents it, being hit again refreshes it without
    /// stacking, it is shown, it freezes while paused, it expires, and a potion or the sanctuary
    /// cures it. Also checks the buff and stun auras, the ghoul's bite and the zombie lord's
    /// breath, a checkpoint restart clearing it, and lethal poison ending the run once.
    /// </summary>
    IEnumerator CheckPoisonAttacks()
    {
        SaveData saved=g.Save.Copy();
        Player p=PrepareFighter(0);
        yield return null;
        // Hits come from one unit to the right of the hero.
        Vector3 origin=p.Position+Vector3.right;
        float before=p.HP;
        // While invulnerable, a poison hit must deal no damage and leave no poison.
        p.Invulnerable=1f;
        p.TakeHit(10f,origin,true,Stance.Hard,4f);
        Check(p.HP==before&&p.PoisonRemaining==0f,"Dodging a poison attack prevents both its damage and infection");
        p.Invulnerable=0f;
        // Zero raw damage, so any later health loss comes only from the poison.
        p.TakeHit(0f,origin,true,Stance.Hard,4f);
        p.Stun=0f;
        // The second poison hit comes 0.5 s after the first. Over the 1.01 s after the first
        // infection, total loss must be exactly 2 × EnemyDamageScale, so the second hit must not
        // add a second poison.
        TickPlayer(p,0.5f);
        p.HurtCooldown=0f;
        // HurtCooldown is cleared so the second hit is not ignored.
        p.TakeHit(0f,origin,true,Stance.Hard,4f);
        p.Stun=0f;
        TickPlayer(p,0.51f);
        Check(Mathf.Approximately(p.HP,before-2f*g.Rules.EnemyDamageScale),"Poison refresh keeps its pulse and does not stack damage");
        // A 0.25 s status tick makes the poison particles visible enough to count.
        g.Effects.Status.Tick(p,0.25f);
        Check(ReadableStatusParticles()>0,"Poison displays visible, nontransparent vendor particles at gameplay scale");
        yield return Capture("status-poison",true);
        RecordParticles("poison");
        // Health, time left and the status clock are recorded, and 0.15 s of real time must change
        // none of them.
        float hp=p.HP;
        float remaining=p.PoisonRemaining;
        float clock=g.Effects.Status.Clock;
        yield return new WaitForSecondsRealtime(0.15f);
        Check(p.HP==hp&&p.PoisonRemaining==remaining&&g.Effects.Status.Clock==clock,"Pause freezes poison damage, duration and aura");
        // 4.5 s of player ticks must end the poison, and a status tick must then remove its aura.
        TickPlayer(p,4.5f);
        g.Effects.Status.Tick(p,0.02f);
        Check(p.PoisonRemaining==0f&&g.Effects.Status.ActiveCount==0,"Poison expires and removes its aura");
        p.HurtCooldown=0f;
        p.TakeHit(0f,origin,true,Stance.Hard,4f);
        // At full health, a potion must still be used up and cure the poison, with the heal glow
        // active.
        p.HP=p.MaxHP;
        p.Potions=1;
        p.UsePotion();
        Check(p.PoisonRemaining==0f&&p.Potions==0&&p.HealGlow>0f,"A potion cures poison even at full health");
        p.Stun=0f;
        g.Effects.Status.Tick(p,0.18f);
        yield return Capture("status-heal",true);
        TickPlayer(p,1f);
        p.HurtCooldown=0f;
        p.TakeHit(0f,origin,true,Stance.Hard,4f);
        // Walking into the sanctuary at (34, 0, 3) poisoned must cure it within 0.02 s of ticks.
        p.transform.position=new Vector3(34f,0f,3f);
        TickPlayer(p,0.02f);
        Check(p.PoisonRemaining==0f,"Entering the priest sanctuary cures poison");

        p=PrepareFighter(0);
        yield return null;
        // Fighter 0's skill 3 buff must show exactly one aura with visible particles.
        p.Skill(3);
        g.Effects.Status.Tick(p,0.2f);
        Check(p.Buff>0f&&g.Effects.Status.ActiveCount==1&&ReadableStatusParticles()>0,"Weapon enhancement displays a visible vendor buff aura");
        yield return Capture("status-buff",true);

        p=PrepareFighter(1);
        yield return null;
        // A stun of 1 on fighter 1 and a 0.12 s status tick must produce visible stars.
        p.Stun=1f;
        g.Effects.Status.Tick(p,0.12f);
        Check(ReadableStatusParticles()>0,"Player stun displays visible vendor stars above the head");
        yield return Capture("status-stun",true);
        RecordParticles("stun");

        p=PrepareFighter(0);
        yield return null;
        // The first ghoul is moved 1.8 ahead. After 6.1 s of enemy ticks it must be in Pattern 1
        // and carry the expected action name.
        Enemy ghoul=g.Enemies.Find(e=>e.Kind==EnemyKind.Ghoul);
        ghoul.transform.position=p.Position+Vector3.right*1.8f;
        ghoul.Cooldown=0f;
        // One 6.1 s enemy tick, long enough to pass the zeroed cooldown and start the telegraph.
        ghoul.Tick(6.1f);
        Check(ghoul.Pattern==1&&ghoul.ActionName=="독 물어뜯기","Ghoul AI telegraphs its poison bite");
        // Another second lands the bite, which must give exactly 4 s of poison.
        ghoul.Tick(1f);
        Check(p.PoisonRemaining==4f,"A landed ghoul bite applies four seconds of poison");
        // A checkpoint restart must clear the new hero's poison and every status instance.
        g.RestartCheckpoint();
        Check(g.Hero.PoisonRemaining==0f&&g.Effects.Status.ActiveCount==0,"Checkpoint restart removes poison and status instances");

        p=PrepareFighter(0);
        yield return null;
        // The zombie lord 5 units away in Pattern 1 must switch to Pattern 2 with a windup. After
        // 1.1 s and an effects tick, its breath hazard must have poisoned the hero for 5 s.
        Enemy lord=g.Spawn(EnemyKind.ZombieLord,p.Position+Vector3.right*5f,false);
        lord.Cooldown=0f;
        lord.Pattern=1;
        lord.Tick(0.02f);
        Check(lord.Pattern==2&&lord.Windup>0f,"Boss AI starts its rot breath pattern");
        lord.Tick(1.1f);
        // The breath poisons through the ground hazard, so the effects layer must be ticked to
        // apply it.
        g.Effects.Tick(0.02f);
        Check(p.PoisonRemaining==5f,"Boss rot breath creates a poisonous ground hazard");
        g.Effects.ClearAll();
        // ClearAll removes the hazard first, so only the poison running at 0.5 health can kill the
        // hero within 1.02 s.
        p.HP=0.5f;
        // Death must come from the poison, put the game in Dead, and clear the poison and every
        // status instance.
        TickPlayer(p,1.02f);
        Check(p.Dead&&g.Mode==GameMode.Dead&&p.PoisonRemaining==0f&&g.Effects.Status.ActiveCount==0,
            "Lethal poison ends the run once and clears status effects");
        g.Save=saved; g.ReturnTitle();
    }

    /// <summary>
    /// Writes a text dump of each non-empty particle system under Effects to
    /// particles-&lt;label&gt;.txt: count, time, render mode, visibility, bounds and position, plus
    /// the first particle's position, size, colour and remaining lifetime.
    /// </summary>
    void RecordParticles(string label)
    {
        var lines=new List<string>();
        foreach(ParticleSystem system in g.Effects.GetComponentsInChildren<ParticleSystem>())
        {
            // Systems with no live particles are left out of the dump.
            if(system.particleCount==0) continue;
            // The buffer is sized to the system's maxParticles, so GetParticles returns every live
            // particle.
            var particles=new ParticleSystem.Particle[system.main.maxParticles];
            int count=system.GetParticles(particles);
            ParticleSystemRenderer renderer=system.GetComponent<ParticleSystemRenderer>();
            lines.Add(system.name+" n="+count+" time="+system.time+" mode="+renderer.renderMode+
                " visible="+renderer.isVisible+" bounds="+renderer.bounds+" transform="+system.transform.position);
            if(count>0)
                lines.Add("p0="+particles[0].position+" size="+particles[0].GetCurrentSize(system)+
                    " color="+particles[0].GetCurrentColor(system)+" remaining="+particles[0].remainingLifetime);
        }
        // Replaces any earlier dump with the same label.
        File.WriteAllLines(Path.Combine(directory,"particles-"+label+".txt"),lines);
    }

    /// <summary>
    /// Counts live particles, across every particle system beneath Effects, that are big enough and
    /// opaque enough to see.
    /// </summary>
    int ReadableStatusParticles()
    {
        int readable=0;
        foreach(ParticleSystem system in g.Effects.GetComponentsInChildren<ParticleSystem>())
        {
            ParticleSystemRenderer renderer=system.GetComponent<ParticleSystemRenderer>();
            // Renderers that are disabled, use no render mode or have no material draw nothing, so
            // their particles are not counted.
            if(!renderer.enabled||renderer.renderMode==ParticleSystemRenderMode.None||!renderer.sharedMaterial) continue;
            // The buffer sized to maxParticles lets GetParticles return every live particle of the
            // system.
            var particles=new ParticleSystem.Particle[system.main.maxParticles];
            int count=system.GetParticles(particles);
            // Under hierarchy scaling, particle size is multiplied by the transform's lossy x
            // scale. Otherwise the size is used as it is.
            float scale=system.main.scalingMode==ParticleSystemScalingMode.Hierarchy?system.transform.lossyScale.x:1f;
            // A particle counts when its alpha is above 32 of 255 and its world size is at least
            // 0.15. For example, size 0.1 under scale 2 gives 0.2 and counts.
            for(int i=0;i<count;i++)
                if(particles[i].GetCurrentColor(system).a>32&&particles[i].GetCurrentSize(system)*scale>=0.15f)
                    readable++;
        }
        return readable;
    }

    /// <summary>
    /// Checks that every narration clip decodes with real, non-clipping samples. Then checks
    /// prologue playback: not skipped when all subtitle text is revealed, music lowered, frozen
    /// while paused, continued after resume, replaced on each page, and stopped on skip or title.
    /// Finally checks arrival narration on auto-skip and, for each fighter, the epilogue followed
    /// by that fighter's final line.
    /// </summary>
    IEnumerator CheckStoryNarration()
    {
        SaveData saved=g.Save.Copy();
        int selected=g.Selected;
        // StoryNarrationReady must cover all eleven clips. Each is then loaded by name and
        // decoded.
        Check(g.Sound.StoryNarrationReady,"All five prologue, two arrival, epilogue and three final voice clips load");
        foreach(string name in new[]{"Prologue01","Prologue02","Prologue03","Prologue04","Prologue05","Arrival01","Arrival02",
            "Epilogue01","Final01","Final02","Final03"})
        {
            AudioClip clip=Resources.Load<AudioClip>("Audio/Narration/"+name);
            // GetData needs room for samples × channels floats.
            float[] samples=new float[clip.samples*clip.channels];
            // GetData returns false when the clip's sample data cannot be read.
            Check(clip.GetData(samples,0),"Narration PCM decodes in the build: "+name);
            float peak=0f;
            // Peak absolute sample value. Above 0.01 means there is audible content, and below 1
            // means no sample reaches full scale.
            foreach(float sample in samples) peak=Mathf.Max(peak,Mathf.Abs(sample));
            Check(peak>0.01f&&peak<1f,"Narration contains non-clipped speech samples: "+name);
        }
        g.ReturnTitle();
        g.Save=new SaveData();
        g.StartRun();
        // After 0.15 s of real time, the new story must be playing Prologue01.
        yield return new WaitForSecondsRealtime(0.15f);
        Check(g.Sound.NarrationSection==StoryVoice.Prologue&&g.Sound.NarrationClipName=="Prologue01"&&g.Sound.NarrationPlaying,
            "Starting a new story reads the first page");
        // IntroTime is set to 3.5 and the narration resynced. The voice position must not jump
        // ahead and must stay under 1 s.
        float beforeReveal=g.Sound.NarrationPosition;
        g.IntroTime=3.5f;
        g.Sound.SyncNarration();
        yield return new WaitForSecondsRealtime(0.1f);
        Check(g.Sound.NarrationPosition>=beforeReveal&&g.Sound.NarrationPosition<1f,"Revealing all subtitle characters does not skip the spoken words");
        Check(g.Sound.NarrationDucksMusic,"Music lowers while story narration plays");
        // Pause must stop the voice, drifting by less than 0.04 s, and freeze the subtitle clock
        // over 0.15 s of real time.
        g.PauseGame();
        float pausedVoice=g.Sound.NarrationPosition;
        float pausedText=g.IntroTime;
        yield return new WaitForSecondsRealtime(0.15f);
        Check(g.PrologueView&&g.Sound.NarrationPaused&&!g.Sound.NarrationPlaying&&
            Mathf.Abs(g.Sound.NarrationPosition-pausedVoice)<0.04f&&g.IntroTime==pausedText,
            "Pausing or losing focus freezes the prologue voice and subtitle clock");
        // After resume the voice must be playing again and past the paused position.
        g.ResumeGame();
        yield return new WaitForSecondsRealtime(0.15f);
        Check(g.Mode==GameMode.Prologue&&g.Sound.NarrationPlaying&&g.Sound.NarrationPosition>pausedVoice,
            "Resuming continues the same spoken sentence");
        // Each AdvanceIntro must switch to the next page's clip from near its start. Page 1
        // selects Prologue02, with (page + 1) written as two digits.
        for(int page=1;page<GameData.Prologue.Length;page++)
        {
            g.AdvanceIntro();
            yield return new WaitForSecondsRealtime(0.08f);
            Check(g.Sound.NarrationSection==StoryVoice.Prologue&&g.Sound.NarrationIndex==page&&
                g.Sound.NarrationClipName=="Prologue"+(page+1).ToString("00")&&g.Sound.NarrationPosition<0.5f&&g.Sound.NarrationPlaying,
                "Page advance replaces the previous voice with page "+(page+1));
        }
        // FinishIntro must stop the voice at once and clear the index to −1 before the bus
        // arrival.
        g.FinishIntro();
        Check(g.Mode==GameMode.Opening&&!g.Sound.NarrationPlaying&&g.Sound.NarrationIndex==-1,
            "Skipping the prologue immediately stops its voice before the bus arrival");
        // A run that is started and left straight away must leave the narration section at None.
        g.ReturnTitle();
        g.StartRun();
        g.ReturnTitle();
        Check(g.Sound.NarrationSection==StoryVoice.None&&!g.Sound.NarrationPlaying,"Returning to title stops the prologue voice");
        // With autoSkip and introSeen set, the run starts in Opening and selects the arrival
        // narration.
        g.Save=new SaveData{autoSkip=true,introSeen=true};
        g.StartRun();
        yield return new WaitForSecondsRealtime(0.2f);
        Check(g.Mode==GameMode.Opening&&g.Sound.NarrationSection==StoryVoice.Arrival,
            "Auto-skip bypasses prologue audio and selects the bus narration");
        g.ReturnTitle();
        // For each fighter, forcing Victory and resyncing must play Epilogue01 first.
        for(int fighter=0;fighter<GameData.Fighters.Length;fighter++)
        {
            g.SelectCharacter(fighter);
            g.Mode=GameMode.Victory;
            g.Sound.SyncNarration();
            yield return new WaitForSecondsRealtime(0.1f);
            Check(g.Sound.NarrationSection==StoryVoice.Ending&&g.Sound.NarrationClipName=="Epilogue01"&&g.Sound.NarrationPlaying,
                "Victory reads the complete epilogue first "+fighter);
            // Waits for the epilogue to finish, up to its duration plus 1.5 s. If that passes, the
            // loop ends and the next check fails.
            float deadline=Time.realtimeSinceStartup+g.Sound.NarrationDuration+1.5f;
            while(g.Sound.NarrationIndex==0&&Time.realtimeSinceStartup<deadline)
                yield return null;
            // The final line is Final01, Final02 or Final03, chosen by the selected fighter.
            Check(g.Sound.NarrationIndex==1&&g.Sound.NarrationClipName=="Final"+(fighter+1).ToString("00")&&g.Sound.NarrationPlaying,
                "Epilogue completion starts the selected fighter's final line "+fighter);
            // Only fighter 0 waits for its final line to end: playback stops, music ducking ends,
            // and 0.2 s later it has not restarted.
            if(fighter==0)
            {
                yield return new WaitForSecondsRealtime(g.Sound.NarrationDuration+0.3f);
                Check(!g.Sound.NarrationPlaying&&!g.Sound.NarrationDucksMusic&&g.Sound.NarrationIndex==1,
                    "Completed ending voice stays stopped and releases music ducking");
                // A further 0.2 s wait shows the finished line has not started again.
                yield return new WaitForSecondsRealtime(0.2f);
                Check(!g.Sound.NarrationPlaying,"Ending narration does not loop on the clear screen");
            }
            g.ReturnTitle();
            Check(!g.Sound.NarrationPlaying&&g.Sound.NarrationSection==StoryVoice.None,"Leaving victory stops its voice "+fighter);
        }
        g.Save=saved;
        g.ReturnTitle();
        g.SelectCharacter(selected);
    }
}
}
