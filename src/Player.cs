/*
 * Drives one playable fighter each frame: Tick counts down timers, reads an InputFrame, advances
 * the BakedMotion blade clip, picks one velocity by mode priority and layers vertical offsets onto
 * the model. Light and heavy attacks, skills, the charged strike, the released sweep and the
 * ultimate beats all write one shared set of hit fields (hitPower, hitReach and the hit-kind
 * flags) and set pendingHit. ResolveHit or ResolveCounterHit then reads those fields, either when
 * Sword.Advance reports impact or, with no Sword, when hitDelay runs out. TakeHit handles incoming
 * damage in a fixed order: parry or just guard, invulnerability and weave, block and Guard, stun,
 * death, poison. CancelStrike is the common reset that every interrupting action calls first.
 */
using UnityEngine;

namespace Jalrotec
{
    /// <summary>A playable fighter with three-swing press and hold combos, dash, and Qi.</summary>
    public class Player : Actor
    {
        /// <summary>
        /// Taken from GameData.Fighters by character index in Init; supplies damage, reach, speed,
        /// health, colour and skill names for every calculation here.
        /// </summary>
        public FighterSpec Spec;
        /// <summary>
        /// Index 0, 1 or 2. Most branches in this class select behaviour, timings and multipliers
        /// by comparing against these values.
        /// </summary>
        public int Character;
        /// <summary>
        /// Four timing values passed in order to Sword.BeginTimed for each spin beat; the first
        /// three are read back through Sword.Windup, Swing and Follow.
        /// </summary>
        private static readonly float[] SpinBeat = { 0.08f, 0.12f, 0.05f, 0.07f };
        /// <summary>
        /// AerialBeatBegin picks this set for aerialStage 0, AerialMiddle for stage 1 and
        /// AerialLast for stage 2.
        /// </summary>
        private static readonly float[] AerialFirst = { 0.11f, 0.19f, 0.10f, 0.09f };
        private static readonly float[] AerialMiddle = { 0.08f, 0.19f, 0.10f, 0.07f };
        private static readonly float[] AerialLast = { 0.10f, 0.21f, 0.11f, 0.20f };
        /// <summary>
        /// Spent one at a time by UsePotion, which refuses to run at zero.
        /// </summary>
        public int Potions = 1;
        /// <summary>
        /// Kept at or below 100. It regenerates 24 per second while not blocking and 4 while
        /// blocking, drains by twice the scaled damage of each blocked hit, and stuns for 1 second
        /// when it reaches zero.
        /// </summary>
        public float Guard = 100;
        public int Combo;
        /// <summary>
        /// Capped at 100 and floored at 0. Landing hits adds 7, blocking 5, a just guard 14, a
        /// parry 22 and a weave 15; an unblocked hit removes 7. Skill 4 needs the full 100 and
        /// resets it.
        /// </summary>
        public float Qi;
        public float DashCooldown;
        public float Invulnerable;
        public float AttackCooldown;
        public float Buff;
        public float SkillCooldown;
        /// <summary>
        /// Parry window in seconds. The second skill of character 0 sets it to 1.4, and while it is
        /// positive TakeHit turns any hit into a counter. ShowWard sizes the ring from it.
        /// </summary>
        public float Counter;
        public float HurtCooldown;
        public bool Blocking;
        public Enemy Target;
        /// <summary>
        /// Seconds of dash movement left. While positive Tick overrides all other movement with
        /// dashDirection and blocking is not allowed.
        /// </summary>
        public float DashRemaining { get; private set; }
        private Vector3 dashDirection;
        /// <summary>
        /// comboWindow resets Combo to 0 once it runs out; each Attack refills it to 1.2. blockAge
        /// counts seconds of continuous blocking and sits at 99 while not blocking, so
        /// JustGuardWindow is false.
        /// </summary>
        private float comboWindow, hitDelay, blockAge = 99;
        /// <summary>
        /// Describe the strike in flight. ResolveHit and ResolveCounterHit read them, and every
        /// attack starter rewrites all of them so that no flag survives from the previous strike.
        /// </summary>
        private bool pendingHit, heavyHit, dashHit, skillHit, finisherHit;
        private float hitPower, hitReach;
        /// <summary>
        /// A light press made mid-chain is buffered here and replayed by ReadSwordAttack once
        /// Sword.CanChain allows the next step.
        /// </summary>
        private bool swordQueued, swordQueuedHeavy;
        public BakedMotion Sword { get; private set; }
        /// <summary>
        /// True for ordinary combo clips. These resolve when Sword.Advance reports impact even
        /// though pendingHit is false; special clips need pendingHit for that.
        /// </summary>
        private bool swordBasic;
        private Vector3 swordAim;
        /// <summary>
        /// Seconds until TitleDemo starts its next loop. It begins at 1.4 and becomes 1.8 after
        /// each finished sequence.
        /// </summary>
        private float demoTimer = 1.4f;
        private bool iaiHit, counterHit;
        private bool radialHit, rushHit, ultimateActive;
        private int ultimateBeat;
        private Enemy ultimateTarget;
        private float glide;
        public float ChargeReady { get; private set; }
        /// <summary>
        /// Normalises the hold time over 1.1 seconds, so 0.55 seconds of holding gives 0.5.
        /// </summary>
        public float ChargeAmount => Mathf.Clamp01(charge / 1.1f);
        public bool Charging => charge > 0;
        public bool Gliding => glide > 0;
        public float GlideRemaining => glide;
        public bool UltimateActive => ultimateActive;
        public bool IaiCharging => iaiCharge > 0;
        /// <summary>
        /// Normalises the hold time over 1.25 seconds, the cap that Tick applies while the first
        /// skill is held.
        /// </summary>
        public float IaiChargeAmount => Mathf.Clamp01(iaiCharge / 1.25f);
        /// <summary>
        /// iaiBurstSpeed replaces the normal dash speed while an iaiHit strike dashes. iaiWidth is
        /// the half-width of the hit lane; at 0, ResolveHit falls back to 0.65.
        /// </summary>
        private float charge, iaiCharge, iaiBurstSpeed, iaiWidth;
        private Vector3 iaiOrigin, iaiDirection;
        private LineRenderer iaiAura;
        private Enemy counterTarget;
        /// <summary>
        /// hurtRemaining drives the flinch pose, normalised over 0.22 seconds. weaveWindow opens
        /// with each dash and lets TakeHit recognise a hit absorbed by dash invulnerability.
        /// </summary>
        private float hurtRemaining, weaveWindow;
        public bool Vaulting => vaultLift > 0.05f;
        public bool JustGuardWindow => Blocking && blockAge <= 0.18f;
        public float WeaveCooldown { get; private set; }
        /// <summary>
        /// Reports how much longer a weave counter could still trigger. It is zero unless this is
        /// character 2 with skill level 2 or more, alive and off weave cooldown. The value is the
        /// shorter of the weave window and the invulnerability.
        /// </summary>
        public float WeaveRemaining => Dead || Character != 2 || SkillLevel < 2 || WeaveCooldown > 0 ? 0 : Mathf.Min(weaveWindow, Invulnerable);
        /// <summary>
        /// Only the second skill of character 2 is passive; Skill shows a notice for it instead of
        /// acting.
        /// </summary>
        public bool IsPassiveSkill(int index) => Character == 2 && index == 2;
        /// <summary>
        /// Skill(index) is refused while this level is below the index, so level n unlocks skills 1
        /// to n.
        /// </summary>
        public int SkillLevel => Game.Save.skillLevels[Character];
        /// <summary>
        /// A footstep sounds each time the phase passes π. Starting at π/2 and advancing 8.8 per
        /// second, the first step comes about 0.18 seconds after walking starts.
        /// </summary>
        private float stepPhase = Mathf.PI / 2f;
        private float vaultLift;
        private LineRenderer ward;
        /// <summary>
        /// Seconds of the hop arc that plays during a character 1 dash attack; Tick clears it once
        /// the clip stops.
        /// </summary>
        private float dashLeap;
        /// <summary>
        /// Tick turns the body 720 * dt / SpinTime degrees per frame, so a full spin turns two full
        /// circles in 0.64 seconds.
        /// </summary>
        private const float SpinTime = 0.64f;
        private float spin;
        private int spinStage;
        public bool Spinning => spin > 0;
        /// <summary>
        /// Length of the three-beat aerial; the model's arc height is computed from the fraction of
        /// this time already used.
        /// </summary>
        private const float AerialTime = 1.55f;
        private float aerial;
        private int aerialStage;
        public bool Airborne => aerial > 0 || Gliding;
        /// <summary>
        /// Facing captured when the spin starts; the body drifts along it at 2.2 units per second
        /// while rotating.
        /// </summary>
        private Vector3 spinDrift;
        /// <summary>
        /// Used as AttackPose by attacks without a Sword; Sword-driven attacks set AttackPose to 0.
        /// </summary>
        public const float StrikeTime = 0.42f;
        /// <summary>
        /// Index of the dash-attack special clip. It matches the special clip list built in Init,
        /// where character 0's dash clip is third and the others' is first.
        /// </summary>
        private int DashClip => Character == 0 ? 2 : 0;
        /// <summary>Vertical offset of the body.</summary>
        public float ModelLift => model ? model.localPosition.y : 0;

        /// <summary>
        /// Releases the baked motion and the two child line objects that this class creates on
        /// demand.
        /// </summary>
        void OnDestroy() { Sword?.Dispose(); if (ward) Destroy(ward.gameObject); if (iaiAura) Destroy(iaiAura.gameObject); }

        /// <summary>
        /// Creates the parry ring the first time Counter is positive and destroys it when Counter
        /// reaches zero. In between, the ring spins and pulses, and its size, alpha and width grow
        /// with the remaining window.
        /// </summary>
        void ShowWard()
        {
            if (Counter <= 0)
            {
                if (ward) { Destroy(ward.gameObject); ward = null; }
                return;
            }
            if (!ward)
            {
                // Forty points on a unit circle in the local XZ plane. Size comes from localScale,
                // so the points are built only once.
                var points = new Vector3[40];
                for (int i = 0; i < points.Length; i++)
                {
                    float a = i * Mathf.PI * 2 / points.Length;
                    points[i] = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                }
                ward = Art.Line("Parry ward", points, new Color(.58f, .88f, 1, .9f), .055f, true);
                ward.useWorldSpace = false;
                ward.transform.SetParent(transform, false);
                ward.gameObject.layer = 8;
            }
            // Counter 0.7 gives strength 0.5, scale 0.78 + 0.475 = 1.255 and base alpha 0.625,
            // before the pulse.
            float strength = Mathf.Clamp01(Counter / 1.4f);
            // Oscillates between 0.56 and 1 and multiplies both alpha and width, making the ring
            // flicker.
            float pulse = .78f + .22f * Mathf.Sin(Game.Now * 22f);
            ward.transform.localPosition = new Vector3(0, .09f, 0);
            ward.transform.localRotation = Quaternion.Euler(0, Game.Now * 190f, 0);
            ward.transform.localScale = Vector3.one * (.78f + .95f * strength);
            Color c = new Color(.58f, .88f, 1, (.35f + .55f * strength) * pulse);
            ward.startColor = c;
            ward.endColor = new Color(.92f, .98f, 1, c.a);
            ward.startWidth = ward.endWidth = (.035f + .045f * strength) * pulse;
        }

        /// <summary>
        /// Must run before Tick or TitleDemo. It sets stats from the fighter spec, builds the
        /// model, places and faces the fighter, and creates the Sword motion with the clip set for
        /// this character.
        /// </summary>
        public void Init(Game game, int character)
        {
            Game = game;
            Character = character;
            Spec = GameData.Fighters[character];
            HP = MaxHP = Spec.Health;
            SetupModel(Spec.Model, character == 1 ? 1.1f : character == 0 ? 1.22f : 1.2f);
            transform.position = new Vector3(1, 0, 0);
            Face(Vector3.right, 1);
            // Character 0 gets a sweep, a counter and a dash special. Character 1 gets a dash plus
            // three aerial specials, which AerialBeatBegin plays as specials 1 to 3. Character 2
            // gets only the dash special.
            Sword = character == 0
                ? new BakedMotion(model, Spec.Model, new[] { "Sword_Head1", "Sword_Head2", "Sword_Head3" }, "Sword_Guard",
                    new[] { "Sword_Iai", "Sword_Counter", "Sword_Dash" }, "Wooden blade")
                : new BakedMotion(model, Spec.Model, new[] { "Strike_1", "Strike_2", "Strike_3" }, "Strike_Guard",
                    character == 1 ? new[] { "Strike_Dash", "Aerial_1", "Aerial_2", "Aerial_3" } : new[] { "Strike_Dash" });
        }

        /// <summary>
        /// One frame of play. Timers count down first, then running clips and locked modes advance,
        /// then input is read, then movement and pose offsets are applied, so input acts on this
        /// frame's timer values.
        /// </summary>
        public void Tick(InputFrame input, float dt)
        {
            if (Dead) return;
            // Poison can kill, so Dead is checked again before anything else runs.
            TickPoison(dt);
            if (Dead) return;
            HealGlow = Mathf.Max(0, HealGlow - dt);
            Animate(dt);
            DashCooldown = Mathf.Max(0, DashCooldown - dt);
            Invulnerable = Mathf.Max(0, Invulnerable - dt);
            AttackCooldown = Mathf.Max(0, AttackCooldown - dt);
            Buff = Mathf.Max(0, Buff - dt);
            SkillCooldown = Mathf.Max(0, SkillCooldown - dt);
            Counter = Mathf.Max(0, Counter - dt);
            HurtCooldown = Mathf.Max(0, HurtCooldown - dt);
            WeaveCooldown = Mathf.Max(0, WeaveCooldown - dt);
            weaveWindow = Mathf.Max(0, weaveWindow - dt);
            hurtRemaining = Mathf.Max(0, hurtRemaining - dt);
            ChargeReady = Mathf.Max(0, ChargeReady - dt);
            glide = Mathf.Max(0, glide - dt);
            comboWindow -= dt;
            // Once more than 1.2 seconds pass without a new attack, the combo count drops back to
            // 0.
            if (comboWindow <= 0) Combo = 0;
            ShowWard();
            // A stun cancels the clip. Otherwise, when Advance reports the impact and the clip is
            // a basic swing or has a hit pending, the pose is reapplied with zero time and the hit
            // is resolved once.
            if (Sword != null)
            {
                if (Stun > 0)
                    CancelStrike();
                else if (Sword.Advance(dt) && (swordBasic || pendingHit))
                {
                    Sword.Apply(0, WalkAmount, false, Game.Now);
                    pendingHit = false;
                    if (counterHit) ResolveCounterHit();
                    else ResolveHit();
                }
            }
            // The spin rotates the body every frame. When the first beat's clip finishes it starts
            // the second; spinStage stops the chain at two beats, and a ripple marks the end.
            if (spin > 0)
            {
                spin = Mathf.Max(0, spin - dt);
                transform.Rotate(0, 720 * dt / SpinTime, 0);
                if (spin <= 0)
                    Game.Effects.Ripple(Position, Spec.Color, 2.6f, .32f);
                else if (Sword.Finished && spinStage < 2)
                    SpinBeatBegin();
            }
            // Skill starts the first aerial beat; this chains stages 1 and 2 as each clip
            // finishes, three beats in all, and lands with a ripple and thump when the time runs
            // out.
            if (aerial > 0)
            {
                aerial = Mathf.Max(0, aerial - dt);
                if (aerial <= 0)
                {
                    Game.Effects.Ripple(Position, Spec.Color, 2.2f, .3f);
                    Game.Sound.Thump();
                }
                else if (Sword.Finished && aerialStage < 3)
                    AerialBeatBegin();
            }
            // ultimateBeat counts beats already started. The ultimate ends once the last clip
            // finishes: after 1 beat for character 0, 4 for character 1 and 8 for character 2.
            // Character 1 spins 1125 degrees per second throughout.
            if (ultimateActive)
            {
                if (Character == 1) transform.Rotate(0, 1125 * dt, 0);
                if (Sword.Finished)
                {
                    if (ultimateBeat < (Character == 0 ? 1 : Character == 1 ? 4 : 8)) BeginUltimateBeat();
                    else { ultimateActive = false; Sword.End(); }
                }
            }

            // Blocking is recomputed from scratch each frame, so any active action (attack
            // cooldown, dash, charge, glide, ultimate) or empty Guard drops it.
            bool wasBlocking = Blocking;
            Blocking = input.Block && Stun <= 0 && AttackCooldown <= 0 && Guard > 0 && DashRemaining <= 0 && !Charging && !IaiCharging
                && !Gliding && !ultimateActive;
            // The first blocking frame sets blockAge to 0 and later frames add dt. At 60 fps,
            // about 11 frames stay inside the 0.18-second just-guard window.
            blockAge = Blocking ? wasBlocking ? blockAge + dt : 0 : 99;
            // Blocking for one second restores 4 Guard; a second without blocking restores 24.
            // Either way it stops at 100.
            Guard = Mathf.Min(100, Guard + dt * (Blocking ? 4 : 24));
            if (input.Lock) CycleTarget();
            // Matches the 16-unit radius CycleTarget searches, so a lock does not outlive the
            // range it was chosen in.
            if (Target && (Target.Dead || Vector3.Distance(Position, Target.Position) > 16)) Target = null;
            if (input.Potion) UsePotion();

            // The dash cancels any strike and clears attack cooldown. It heads along the stick, or
            // backwards with no input, for 0.24 seconds, with 0.3 seconds of invulnerability and
            // weave window and a 0.8-second cooldown.
            if (input.Dash && DashCooldown <= 0 && Stun <= 0)
            {
                CancelStrike();
                AttackCooldown = 0;
                dashDirection = input.Move.sqrMagnitude > .05f ? input.Move : -transform.forward;
                DashRemaining = .24f; DashCooldown = .8f; Invulnerable = weaveWindow = .3f;
                if (input.Move.sqrMagnitude > .05f) Face(input.Move, 1);
                Game.Sound.Dash();
                Game.Effects.Ripple(Position, Spec.Color, 1.3f, .25f);
            }
            if (input.Skill1) Skill(1);
            if (input.Skill2) Skill(2);
            if (input.Skill3) Skill(3);
            if (input.Ultimate) Skill(4);
            // While the first skill stays held the charge grows to its 1.25 cap; on release
            // ReleaseIai fires the sweep.
            if (IaiCharging)
            {
                if (input.Skill1Held || input.Skill1) iaiCharge = Mathf.Min(1.25f, iaiCharge + dt);
                else ReleaseIai();
            }
            ShowIaiCharge();
            // Pressing either attack during a glide ends it at once.
            if (Gliding && (input.Light || input.Heavy)) glide = 0;

            // Combo input is read only when no spin, aerial, ultimate, glide or charge has taken
            // over the Sword. Fighters without a Sword fall back to Attack, gated by cooldown and
            // stun.
            if (Sword != null && aerial <= 0 && spin <= 0 && !ultimateActive && !Gliding && !IaiCharging)
                ReadSwordAttack(input, dt);
            else if (Sword == null && (input.Light || input.Heavy) && AttackCooldown <= 0 && Stun <= 0)
                Attack(input.Heavy);
            // Without a Sword no clip reports impact, so the hit waits on hitDelay instead: 0.25
            // seconds for heavy attacks and 0.1 for light ones, as Attack sets them.
            if (pendingHit && Sword == null)
            {
                hitDelay -= dt;
                if (hitDelay <= 0) { pendingHit = false; if (counterHit) ResolveCounterHit(); else ResolveHit(); }
            }

            // Movement priority: dash, then glide, then ultimate, then spin, then aerial, then
            // stick movement when not stunned. A stunned fighter with none of these stays still.
            Vector3 velocity = Vector3.zero;
            if (DashRemaining > 0)
            {
                DashRemaining -= dt;
                // Dash speed is 19 for character 0 and 17 for the others, unless an iai strike
                // supplied its own burst speed.
                velocity = dashDirection * (iaiHit && iaiBurstSpeed > 0 ? iaiBurstSpeed : Character == 0 ? 19 : 17);
            }
            else if (Gliding)
            {
                velocity = (input.Move.sqrMagnitude > .05f ? input.Move : transform.forward) * 8.2f;
                Face(velocity, dt * 9f);
            }
            else if (ultimateActive)
            {
                if (Character == 2 && ultimateTarget && !ultimateTarget.Dead)
                {
                    Face(ultimateTarget.Position - Position, dt * 12f);
                    // During character 2's ultimate the fighter turns towards the target and
                    // closes in at 6 units per second until within 70% of reach.
                    if (Vector3.Distance(Position, ultimateTarget.Position) > Spec.Reach * .7f)
                        velocity = transform.forward * 6f;
                }
            }
            else if (spin > 0) velocity = spinDrift * 2.2f;
            else if (aerial > 0) velocity = transform.forward * 2.6f;
            else if (Stun <= 0)
            {
                // The first matching state wins. Charging the sweep moves at 12% speed, charging a
                // heavy at 20%, blocking at 38% and attack recovery at 25%.
                velocity = input.Move * Spec.Speed *
                    (IaiCharging ? .12f : Charging ? .2f : Blocking ? .38f : AttackCooldown > 0 ? .25f : 1f);
                if (Target && Blocking) Face(Target.Position - Position, dt * 13f);
                else if (input.Move.sqrMagnitude > .01f && AttackCooldown <= 0) Face(input.Move, dt * 18f);
            }
            // Dashes and glides pass airborne to ClampPosition and VaultHeight; the lift eases by
            // 1 - e^(-16 dt), so it closes the same share of the gap per second at any frame rate.
            bool airborne = DashRemaining > 0 || Gliding;
            transform.position = Game.ClampPosition(Position + velocity * dt, airborne);
            vaultLift = Mathf.Lerp(vaultLift, airborne ? Game.VaultHeight(Position) : 0, 1 - Mathf.Exp(-dt * 16f));
            // WalkAmount eases towards 1 when moving faster than 1 unit per second and towards 0
            // otherwise; it drives both the walk pose and footsteps.
            WalkAmount = Mathf.Lerp(WalkAmount, velocity.magnitude > 1f ? 1f : 0f, dt * 12f);
            if (WalkAmount > .55f && DashRemaining <= 0)
            {
                stepPhase += dt * 8.8f;
                if (stepPhase >= Mathf.PI) { stepPhase -= Mathf.PI; Game.Sound.Step(); }
            }
            else stepPhase = Mathf.PI / 2f;

            if (Sword != null)
            {
                // During the windup the body turns to the aim chosen when the attack started. The
                // spin is excluded because it rotates the body on its own.
                if (Sword.Active && Sword.Elapsed < Sword.Windup && spin <= 0)
                    Face(swordAim, 1 - Mathf.Exp(-dt * 16f));
                // While the sweep charges, the first special clip is held still at a pose fraction
                // that opens over the first 0.22 seconds of charge.
                if (IaiCharging)
                    Sword.HoldSpecial(0, Mathf.Lerp(0, .28f, Mathf.Clamp01(iaiCharge / .22f)));
                else Sword.Apply(dt, WalkAmount, Blocking, Game.Now);
                // The hop follows sin(progress × π) over the whole clip, so it peaks at 0.62 units
                // halfway through and returns to zero at the end.
                if (dashLeap > 0 && Sword.Active)
                {
                    dashLeap = Mathf.Max(0, dashLeap - dt);
                    float duration = Sword.Windup + Sword.Swing + Sword.Follow;
                    float arc = Mathf.Sin(Mathf.Clamp01(Sword.Elapsed / duration) * Mathf.PI);
                    if (model) model.localPosition += Vector3.up * arc * .62f;
                }
                else dashLeap = 0;
                if (vaultLift > .002f && model) model.localPosition += Vector3.up * vaultLift;
                if (aerial > 0)
                {
                    // aerial counts down from 1.55, so the 0.95-unit arc peaks when 0.775 seconds
                    // remain.
                    float arc = Mathf.Sin((1 - aerial / AerialTime) * Mathf.PI);
                    if (model) model.localPosition += Vector3.up * arc * .95f;
                }
                if (Gliding && model)
                    model.localPosition += Vector3.up * Mathf.Min(1, (1.4f - glide) * 8, glide * 5) * 1.1f;
                // The flinch strength falls from 1 to 0 over 0.22 seconds; once it ends the hurt
                // pose is released.
                if (hurtRemaining > 0) Sword.ApplyHurt(hurtRemaining / .22f);
                else Sword.EndHurt();
            }
            // Block arm poses are written over the clip for characters 1 and 2; character 0's
            // block comes from its Sword guard clip.
            if (Character == 2 && Blocking)
            {
                SetBone("ArmL", -28, 0, 17); SetBone("ArmR", -24, 0, -15);
                SetBone("ForearmL", -126, 0, 27); SetBone("ForearmR", -129, 0, -24);
            }
            else if (Blocking && Character != 0)
            {
                SetBone("ArmL", -23, 0, 15); SetBone("ArmR", -19, 0, -13);
                SetBone("ForearmL", -109, 0, 23); SetBone("ForearmR", -105, 0, -20);
            }
        }

        /// <summary>
        /// The shared interrupt. It clears the sweep charge and aura, cancels the clip, and drops
        /// every pending or queued hit, the combo, spin, aerial, glide, heavy charge and ultimate
        /// state. DashRemaining and AttackCooldown are left for the caller to set.
        /// </summary>
        void CancelStrike()
        {
            iaiCharge = iaiBurstSpeed = iaiWidth = 0;
            if (iaiAura) { Destroy(iaiAura.gameObject); iaiAura = null; }
            Sword?.Cancel();
            swordQueued = swordBasic = pendingHit = counterHit = iaiHit = false;
            counterTarget = null;
            Combo = 0;
            aerial = spin = 0;
            glide = charge = ChargeReady = 0;
            ultimateActive = false;
            ultimateTarget = null;
        }

        /// <summary>
        /// Shows a ring for the sweep charge that grows from 0.45 to 1 scale and shifts towards
        /// pale blue as the charge fills. It is removed as soon as charging stops.
        /// </summary>
        void ShowIaiCharge()
        {
            if (!IaiCharging)
            {
                if (iaiAura) { Destroy(iaiAura.gameObject); iaiAura = null; }
                return;
            }
            if (!iaiAura)
            {
                iaiAura = Art.Ring("발도 축기", Vector3.zero, 1, Spec.Color, .035f);
                iaiAura.useWorldSpace = false;
                iaiAura.transform.SetParent(transform, false);
            }
            float amount = IaiChargeAmount;
            iaiAura.transform.localScale = Vector3.one * (.45f + .55f * amount);
            var color = Color.Lerp(Spec.Color, new Color(.85f, .97f, 1), amount);
            iaiAura.startColor = iaiAura.endColor = color;
            iaiAura.startWidth = iaiAura.endWidth = .025f + .035f * amount;
        }

        /// <summary>
        /// Turns the stored charge into a dashing sweep. With amount 0 the multiplier is 1.6×,
        /// reach +1, lane width 0.7 and a 0.18-second dash at 13; with amount 1 it is 3.4×, +2.2,
        /// 1.25 and 0.3 seconds at 22. Amount 0.5 gives 2.5× damage.
        /// </summary>
        void ReleaseIai()
        {
            float amount = IaiChargeAmount;
            iaiCharge = 0;
            // A stun or death at release time drops the sweep entirely.
            if (Dead || Stun > 0) { CancelStrike(); return; }
            iaiOrigin = Position;
            // Origin and flattened direction are captured now; ResolveHit tests enemies against
            // this lane even after the dash has moved the fighter.
            iaiDirection = transform.forward; iaiDirection.y = 0; iaiDirection.Normalize();
            iaiHit = true;
            heavyHit = skillHit = true; finisherHit = counterHit = radialHit = rushHit = dashHit = false;
            swordBasic = swordQueued = false; counterTarget = null;
            Combo = 0;
            pendingHit = true;
            hitPower = Spec.Damage * Mathf.Lerp(1.6f, 3.4f, amount) * (Buff > 0 ? 1.4f : 1);
            hitReach = Spec.Reach + Mathf.Lerp(1, 2.2f, amount);
            iaiWidth = Mathf.Lerp(.7f, 1.25f, amount);
            Sword.BeginPreparedSpecial(0, .085f, .2f, .12f, .26f);
            swordAim = iaiDirection;
            // The cooldown spans the whole clip, so ReadSwordAttack cannot start a new swing
            // before it ends.
            AttackCooldown = Sword.Duration;
            SkillCooldown = 5;
            hitDelay = Sword.ImpactTime;
            dashDirection = iaiDirection;
            DashRemaining = Mathf.Lerp(.18f, .3f, amount);
            iaiBurstSpeed = Mathf.Lerp(13f, 22f, amount);
            Invulnerable = Mathf.Max(Invulnerable, .22f);
            Game.Effects.Label(Position + Vector3.up * 2.7f, "발도 · " + Mathf.RoundToInt(amount * 100) + "%", Spec.Color);
            Game.Sound.Swing(Character, true);
            Game.Sound.Thump();
        }

        /// <summary>
        /// Reads combo input for Sword fighters. It handles character 2's charged heavy first, then
        /// starts, buffers or chains swings, and cleans up once the clip finishes.
        /// </summary>
        void ReadSwordAttack(InputFrame input, float dt)
        {
            if (Stun > 0) return;
            // While ChargeReady lasts, a heavy press from an idle, chainable or finished clip
            // starts charging instead of swinging.
            if (Character == 2 && ChargeReady > 0 && input.Heavy && (!Sword.Active || Sword.CanChain || Sword.Finished) && !Charging)
            { Sword.Cancel(); swordBasic = swordQueued = pendingHit = false; AttackCooldown = 0; charge = .001f; }
            if (Charging)
            {
                // Holding keeps charging until 1.1 seconds or until ChargeReady runs out; either
                // limit, or letting go, releases.
                if (input.HeavyHeld && charge < 1.1f && ChargeReady > 0) { charge += dt; return; }
                float amount = ChargeAmount;
                charge = ChargeReady = 0;
                Attack(true);
                // A full charge multiplies the heavy swing's power by 2.8, and any release marks
                // it as a finisher with 0.3 extra reach.
                hitPower *= 1 + amount * 1.8f;
                hitReach += .3f;
                finisherHit = true;
                Game.Effects.Label(Position + Vector3.up * 2.6f, "차지 " + Mathf.RoundToInt(amount * 100) + "%", Spec.Color);
                return;
            }
            // A new swing starts only from idle with no cooldown, or after the clip has finished.
            // A light press during a basic light chain is buffered while steps remain.
            if ((input.Light || input.Heavy) && ((!Sword.Active && AttackCooldown <= 0) || Sword.Finished)) Attack(input.Heavy);
            else if (input.Light && !input.Heavy && !heavyHit && swordBasic && Sword.Step < Sword.Strikes)
            { swordQueued = true; swordQueuedHeavy = false; }
            if (swordQueued && Sword.CanChain) Attack(swordQueuedHeavy);
            if (Sword.Finished) { Sword.End(); swordBasic = swordQueued = false; Combo = 0; }
        }

        /// <summary>
        /// Starts one attack. It sets the combo step and aim, chooses between the sweep, the dash
        /// clip, a finisher or a plain swing, and derives power, reach, cooldown and hit timing
        /// from that choice.
        /// </summary>
        void Attack(bool heavy)
        {
            Blocking = false;
            dashHit = DashRemaining > 0;
            heavyHit = heavy;
            skillHit = finisherHit = iaiHit = counterHit = radialHit = rushHit = false; counterTarget = null;
            // With a Sword, pressing mid-chain continues to the next step and any other press
            // restarts at 1. Without a Sword the count cycles 1, 2, 3, 1.
            Combo = Sword != null ? Sword.Active && !Sword.Finished && Sword.Step < Sword.Strikes ? Sword.Step + 1 : 1 : Combo % 3 + 1;
            comboWindow = 1.2f;
            if (heavy && Character != 0 && Sword != null) Combo = 3;
            Enemy nearest = Target ? Target : Game.NearestEnemy(Position, Spec.Reach + 2);
            if (Sword != null)
                swordAim = nearest ? (nearest.Position - Position).normalized : transform.forward;
            else if (nearest) Face(nearest.Position - Position, 1);
            // Character 0 turns every heavy, and a third combo step not made from a dash, into the
            // sweep, which always counts as heavy.
            bool iai = Character == 0 && (heavy || (!dashHit && Combo == 3));
            if (iai) heavyHit = true;
            // Only a light press made during a dash, by a fighter whose Sword has the dash clip,
            // plays the dash attack.
            bool dashClip = dashHit && Sword != null && Sword.HasSpecial(DashClip) && !heavy;
            bool finisherClip = !dashClip && !iai && Combo == (Sword != null ? Sword.Strikes : 3);
            finisherHit = finisherClip;
            float finisherScale = finisherClip ? Character == 2 && !heavy ? 2f : 1.75f : 1;
            // With Damage 10 and no buff, a character 1 light finisher deals 10 × 1.75 = 17.5, and
            // a character 2 light dash attack deals 18. The next line replaces all this with a
            // flat 1.5× for heavy attacks by characters 1 and 2.
            hitPower = Spec.Damage * (iai ? .85f : heavy ? 1.55f : 1) * (!iai && dashHit ? Character == 2 ? 1.8f : 1.35f : 1) *
                       finisherScale * (Buff > 0 ? 1.4f : 1);
            if (heavy && Character != 0) hitPower = Spec.Damage * 1.5f * (Buff > 0 ? 1.4f : 1);
            // Reach bonuses add up: a dashing light finisher with a buff gets 0.65 + 0.35 + 0.65 =
            // 1.65 extra.
            hitReach = Spec.Reach + (heavy ? .4f : 0) + (dashHit ? .65f : 0) + (finisherClip ? .35f : 0) + (Buff > 0 ? .65f : 0);
            if (iai) hitReach = Spec.Reach + 1 + (Buff > 0 ? .65f : 0);
            // These cooldowns hold only for fighters without a Sword; with one, the cooldown
            // becomes the clip duration below.
            AttackCooldown = heavy ? .65f : Character == 2 ? .29f : .38f;
            hitDelay = heavy ? .25f : .1f;
            pendingHit = true;
            AttackPose = StrikeTime;
            if (Sword != null)
            {
                if (iai) Sword.BeginHeavySweep(heavy ? 0 : Combo);
                else if (dashClip)
                {
                    // Per-character timings for the dash clip. The dash is then extended so the
                    // fighter keeps moving through the strike, and the combo count restarts.
                    Sword.BeginSpecial(DashClip, Character == 0 ? .09f : Character == 1 ? .11f : .13f,
                        Character == 0 ? .16f : Character == 1 ? .15f : .14f,
                        Character == 0 ? .1f : .12f,
                        Character == 0 ? .22f : Character == 1 ? .26f : .24f); Combo = 0;
                    DashRemaining = Character == 0 ? .32f : Character == 1 ? .15f : .2f;
                    dashDirection = transform.forward;
                    Invulnerable = Mathf.Max(Invulnerable, .16f);
                    if (Character == 1) dashLeap = Sword.Windup + Sword.Swing + Sword.Follow;
                    Game.Effects.Ripple(Position, Spec.Color, 1.5f, .28f);
                }
                else Sword.Begin(Combo, heavy);
                swordQueued = false;
                swordBasic = !dashClip && !iai;
                // Basic swings resolve from the clip's impact with pendingHit false. Only dash and
                // sweep clips need the pending flag and the clip's impact time.
                pendingHit = dashClip || iai;
                AttackPose = 0;
                AttackCooldown = Sword.Duration;
                if (dashClip || iai) hitDelay = Sword.ImpactTime;
                if (finisherClip) Game.Effects.Ripple(Position + Vector3.up * .15f, Spec.Color, 1.6f, Sword.Windup);
            }
            Game.Sound.Swing(Character, heavy || iai || finisherClip || dashClip);
        }

        /// <summary>
        /// Plays one spin beat on clip 2 with fixed timings: a radial skill hit at 1.55× damage
        /// with 1.7 extra reach. spinStage counts beats for the Tick chain.
        /// </summary>
        void SpinBeatBegin()
        {
            Sword.BeginTimed(2, SpinBeat[0], SpinBeat[1], SpinBeat[2], SpinBeat[3]);
            spinStage++;
            hitPower = Spec.Damage * 1.55f * (Buff > 0 ? 1.4f : 1);
            hitReach = Spec.Reach + 1.7f;
            heavyHit = skillHit = true; finisherHit = counterHit = iaiHit = dashHit = false; counterTarget = null;
            radialHit = true; rushHit = false;
            swordBasic = swordQueued = false;
            pendingHit = true;
            hitDelay = Sword.ImpactTime;
            AttackCooldown = Sword.Duration;
            AttackPose = 0;
            Game.Sound.Swing(Character, true);
        }

        /// <summary>
        /// Plays aerial stage 0, 1 or 2 on special clips 1 to 3. The first two deal 1.05× with 0.8
        /// extra reach; the last deals 1.6× with 1.15 extra reach and is radial and counts as a
        /// skill hit.
        /// </summary>
        void AerialBeatBegin()
        {
            bool last = aerialStage == 2;
            float[] beat = last ? AerialLast : aerialStage == 0 ? AerialFirst : AerialMiddle;
            Sword.BeginSpecial(1 + aerialStage, beat[0], beat[1], beat[2], beat[3]);
            aerialStage++;
            hitPower = Spec.Damage * (last ? 1.6f : 1.05f) * (Buff > 0 ? 1.4f : 1);
            hitReach = Spec.Reach + (last ? 1.15f : .8f);
            heavyHit = true;
            skillHit = last;
            finisherHit = counterHit = iaiHit = dashHit = false; counterTarget = null;
            radialHit = last;
            rushHit = false;
            swordBasic = swordQueued = false;
            pendingHit = true;
            hitDelay = Sword.ImpactTime;
            AttackCooldown = Sword.Duration;
            AttackPose = 0;
            Game.Sound.Swing(Character, last);
        }

        /// <summary>
        /// Applies the pending strike to every qualifying enemy, nearest first. Each landed hit
        /// adds Qi, and one or more hits trigger hit-stop, camera kick, impact effect and sound
        /// scaled by the kind of strike.
        /// </summary>
        void ResolveHit()
        {
            if (Dead || Stun > 0) return;
            // A slash effect is drawn for skill hits, or when the Sword has no trail of its own,
            // and then only for character 0 or radial hits.
            if (Sword == null || !Sword.HasTrail || skillHit)
            {
                if (Character == 0 || radialHit)
                    Game.Effects.Slash(Position + Vector3.up * 1.2f, transform.forward, hitReach,
                        skillHit ? new Color(1, .8f, .4f) : Spec.Color, heavyHit || finisherHit);
            }
            int count = 0;
            // Fallback impact point ahead of the fighter; each landed hit moves it to 62% of the
            // way to that enemy.
            Vector3 impact = Position + transform.forward * hitReach * .62f + Vector3.up * 1.15f;
            // Sorting a copied array puts the nearest enemies first without reordering
            // Game.Enemies; character 2's single-target break below relies on this order.
            var enemies = Game.Enemies.ToArray();
            System.Array.Sort(enemies, (a, b) => (a.Position - Position).sqrMagnitude.CompareTo((b.Position - Position).sqrMagnitude));
            foreach (var target in enemies)
            {
                // The character 2 ultimate hits only its chosen target.
                if (!target || target.Dead || rushHit && target != ultimateTarget) continue;
                var offset = target.Position - Position;
                offset.y = 0;
                // Sweep lane test. With origin 0, 2 units dashed and reach 3, an enemy 5.2 units
                // along the line and 1 unit to the side, with scale 1 and width 0.7, falls inside
                // both 5 + 0.35 and 0.7 + 0.35, so it is hit.
                if (iaiHit)
                {
                    var relative = target.Position - iaiOrigin;
                    relative.y = 0;
                    float along = Vector3.Dot(relative, iaiDirection);
                    float goal = Mathf.Max(0, Vector3.Dot(Position - iaiOrigin, iaiDirection)) + hitReach;
                    if (along < 0 || along > goal + target.Scale * .35f) continue;
                    if ((relative - iaiDirection * along).magnitude > (iaiWidth > 0 ? iaiWidth : .65f) + target.Scale * .35f)
                        continue;
                }
                else
                {
                    // Larger enemies are easier to reach: each unit of scale adds 0.35 to the
                    // reach.
                    if (offset.magnitude > hitReach + target.Scale * .35f) continue;
                    // Character 0's basic swings hit only a narrow strip straight ahead, about
                    // 0.35 units to each side plus 0.15 per unit of scale, and the enemy must also
                    // lie close to the facing line.
                    if (Character == 0 && swordBasic && !skillHit && !dashHit)
                    {
                        float forward = Vector3.Dot(transform.forward, offset);
                        float aside = (offset - transform.forward * forward).magnitude;
                        if (forward <= 0 || aside > .35f + target.Scale * .15f ||
                            Vector3.Dot(transform.forward, offset.normalized) < .9396926f) continue;
                    }
                    // Non-radial hits need the enemy within a facing cone whose dot threshold
                    // narrows from 0.17 to 0.5 to 0.82 by character. For characters 1 and 2, an
                    // enemy closer than about 0.39 units skips the cone check.
                    float requiredDot = Character == 0 ? .17f : Character == 1 ? .5f : .82f;
                    if (!radialHit && (Character == 0 || offset.sqrMagnitude > .15f) &&
                        Vector3.Dot(transform.forward, offset.normalized) < requiredDot) continue;
                }
                // Qi and the count grow only when the enemy's TakeHit reports true.
                if (target.TakeHit(hitPower, heavyHit || skillHit, Position))
                {
                    count++;
                    Qi = Mathf.Min(100, Qi + 7);
                    impact = Vector3.Lerp(Position, target.Position, .62f) + Vector3.up * (1.05f * target.Scale);
                    // Character 2's non-radial strikes stop after the first landed hit, which is
                    // the nearest qualifying enemy.
                    if (Character == 2 && !radialHit) break;
                }
            }
            if (count > 0)
            {
                // Strength tiers: a skill hit sets 1.0 and hit-stop 0.116 seconds; a plain light
                // hit sets 0.2 and 0.044 seconds.
                float power = skillHit ? 1 : finisherHit ? .78f : heavyHit ? .5f : .2f;
                Game.HitStop = Mathf.Max(Game.HitStop, .026f + .09f * power);
                Game.Kick(transform.forward, .055f + .2f * power);
                Game.Effects.Impact(impact, transform.forward, power,
                    skillHit ? new Color(1, .82f, .42f) : Spec.Color);
                Game.Sound.Hit(Character, heavyHit || finisherHit);
                if (finisherHit || skillHit) Game.Sound.Thump();
            }
        }

        /// <summary>
        /// Delivers the counter queued by TakeHit to the stored enemy only, for 3.4× damage, if it
        /// is alive and within 4.5 units plus 0.35 per unit of scale. The stored target and flag
        /// are cleared first, so each counter resolves once.
        /// </summary>
        void ResolveCounterHit()
        {
            var target = counterTarget; counterTarget = null; counterHit = false;
            if (Dead || Stun > 0 || !target || target.Dead ||
                Vector3.Distance(Position, target.Position) > 4.5f + target.Scale * .35f) return;
            if (!target.TakeHit(Spec.Damage * 3.4f, true, Position)) return;
            Game.Effects.Impact(Vector3.Lerp(Position, target.Position, .6f) + Vector3.up * 1.15f,
                (target.Position - Position).normalized, .9f, new Color(.62f, .9f, 1));
            Game.Sound.Hit(Character, true); Game.Sound.Thump();
        }

        /// <summary>
        /// Incoming damage is scaled by the game rules. It is then checked in order as parry or
        /// just guard, dash invulnerability or weave, and hurt cooldown before any block or damage
        /// applies; death returns before poison is applied.
        /// </summary>
        public void TakeHit(float amount, Vector3 origin, bool unblockable = false, Stance stance = Stance.Swift, float poisonDuration = 0)
        {
            amount *= Game.Rules.EnemyDamageScale;
            // Hard-stance attacks cannot be blocked and cannot be just-guarded.
            unblockable |= stance == Stance.Hard;
            // Hits from in front or from slightly behind the side count as frontal, since the dot
            // only has to exceed -0.1.
            bool hitFront = Vector3.Dot(transform.forward, (origin - Position).normalized) > -.1f;
            bool justGuard = JustGuardWindow && hitFront && !unblockable && stance == Stance.Swift;
            // An active parry window catches any hit, from any side and even unblockable ones. A
            // just guard catches only frontal, blockable Swift-stance hits in the first 0.18
            // seconds of blocking.
            if (!Dead && (Counter > 0 || justGuard))
            {
                CancelStrike();
                Counter = 0;
                Invulnerable = .5f; HurtCooldown = .4f;
                Qi = Mathf.Min(100, Qi + (justGuard ? 14 : 22));
                Blocking = false;
                DashRemaining = weaveWindow = hurtRemaining = 0;
                Game.Effects.Label(Position + Vector3.up * 2.5f, justGuard ? "柔 되받아치기" : "흘리기", Stances.Tint(Stance.Soft));
                Face(origin - Position, 1);
                // The counter goes to the enemy nearest the attack origin within 3.2 units, or
                // else the enemy nearest the fighter within 4.5.
                counterTarget = Game.NearestEnemy(origin, 3.2f) ?? Game.NearestEnemy(Position, 4.5f);
                counterHit = pendingHit = true;
                hitDelay = .06f + .0676f;
                // With a Sword, the counter clip (or clip 1 with fixed timings when it is missing)
                // sets the cooldown and impact timing, replacing the default delay.
                if (Sword != null)
                {
                    if (Sword.HasSpecial(1)) Sword.BeginSpecial(1, .07f, .12f, .1f, .24f);
                    else Sword.BeginTimed(1, .06f, .11f, .09f, .22f);
                    swordBasic = swordQueued = false;
                    swordAim = (origin - Position).normalized;
                    AttackCooldown = Sword.Duration;
                    hitDelay = Sword.ImpactTime;
                }
                Game.HitStop = Mathf.Max(Game.HitStop, .12f);
                Game.Kick(Position - origin, .24f);
                Game.Sound.Parry(); Game.Sound.Thump();
                Game.Effects.GuardImpact(Position + transform.forward * .45f + Vector3.up * 1.3f);
                return;
            }
            // Invulnerability and hurt cooldown swallow the hit. If the hit lands during a dash's
            // weave window, character 2 at skill level 2 or more also counters the nearest enemy
            // within 3 units for 1.5×. A 4-second cooldown follows.
            if (Dead || Invulnerable > 0 || HurtCooldown > 0)
            {
                if (!Dead && Invulnerable > 0 && weaveWindow > 0 && Character == 2 && SkillLevel >= 2 && WeaveCooldown <= 0)
                {
                    WeaveCooldown = 4f;
                    Qi = Mathf.Min(100f, Qi + 15f);
                    Game.Effects.Label(Position + Vector3.up * 2.6f, "위빙", Spec.Color);
                    var target = Game.NearestEnemy(Position, 3f);
                    if (target) target.TakeHit(Spec.Damage * 1.5f, true, Position);
                }
                return;
            }
            // A block needs a frontal, blockable hit.
            bool blocked = Blocking && !unblockable && hitFront;
            if (blocked)
            {
                // A 20-damage hit drains 40 Guard and deals 1.2 damage to character 0 or 2.4 to
                // the others. Guard reaching zero turns the block into a 1-second stun.
                Guard -= amount * 2;
                amount *= Character == 0 ? .06f : .12f;
                Qi = Mathf.Min(100, Qi + 5);
                Game.Effects.GuardImpact(Position + transform.forward * .45f + Vector3.up * 1.3f);
                Game.Sound.Block();
                if (Guard <= 0) { Stun = 1; Blocking = false; Game.Effects.Label(Position + Vector3.up * 2.5f, "가드 붕괴", Color.red); }
            }
            else
            {
                // An unblocked hit stuns for 0.22 seconds, costs 7 Qi and kicks the camera away
                // from the attacker.
                Stun = .22f; Qi = Mathf.Max(0, Qi - 7);
                Game.Kick(Position - origin, .22f);
            }
            // Both stun paths cancel any strike and start the flinch.
            if (Stun > 0) { CancelStrike(); hurtRemaining = .22f; Sword?.BeginHurt(); }
            HP = Mathf.Max(0, HP - amount); HurtCooldown = .4f;
            Flash();
            Game.Effects.Label(Position + Vector3.up * 2.4f, "−" + Mathf.CeilToInt(amount), new Color(1, .3f, .25f));
            if (HP <= 0) { Dead = true; Game.PlayerDied(); return; }
            // Only unblocked hits that leave the fighter alive apply poison.
            if (!blocked && poisonDuration > 0) ApplyPoison(poisonDuration);
        }

        /// <summary>
        /// Accumulates seconds of poison; each whole second deals one tick.
        /// </summary>
        private float poisonPulse;
        public float PoisonRemaining { get; private set; }
        public float HealGlow { get; private set; }
        public static readonly Color PoisonColor = new Color(.57f, .95f, .23f);

        /// <summary>
        /// Sanctuaries block new poison. A fresh poisoning resets the tick accumulator and
        /// announces itself; a repeat only extends the longer remaining duration, without stacking
        /// damage.
        /// </summary>
        void ApplyPoison(float duration)
        {
            if (Game.InSanctuary(Position)) return;
            if (PoisonRemaining <= 0)
            {
                poisonPulse = 0;
                Game.Effects.Label(Position + Vector3.up * 2.65f, "중독", PoisonColor);
                Game.Notify("중독 · 지속 피해 · 포션 또는 신부의 성역에서 해독", 3f);
            }
            PoisonRemaining = Mathf.Max(PoisonRemaining, duration);
        }

        public void CurePoison() => PoisonRemaining = poisonPulse = 0;

        /// <summary>
        /// Each full second of poison deals 2 damage scaled by the rules. The time counted is
        /// capped at what remains, so a 3.5-second poison deals 3 ticks and the trailing half
        /// second none. Standing in a sanctuary cures it.
        /// </summary>
        void TickPoison(float dt)
        {
            if (PoisonRemaining <= 0 || dt <= 0) return;
            if (Game.InSanctuary(Position)) { CurePoison(); return; }
            float consumed = Mathf.Min(dt, PoisonRemaining);
            PoisonRemaining = Mathf.Max(0, PoisonRemaining - consumed);
            poisonPulse += consumed;
            // The 0.99999 threshold lets a sum like 0.333 + 0.333 + 0.334 that lands just under 1
            // through float rounding still count as a full second.
            while (poisonPulse >= .99999f && !Dead)
            {
                poisonPulse = Mathf.Max(0, poisonPulse - 1f);
                float amount = 2f * Game.Rules.EnemyDamageScale;
                HP = Mathf.Max(0, HP - amount);
                Game.Effects.Label(Position + Vector3.up * 2.3f, "독 −" + amount.ToString("0.#"), PoisonColor);
                if (HP <= 0) { CurePoison(); Dead = true; Game.PlayerDied(); Game.Effects.ClearAll(); }
            }
            if (PoisonRemaining <= 0) poisonPulse = 0;
        }

        /// <summary>
        /// Spends a potion to heal 60% of MaxHP, clamped to MaxHP, and to cure poison. It is
        /// allowed at full health only while poisoned. From 70 of 100, health ends at 100.
        /// </summary>
        public void UsePotion()
        {
            if (Potions <= 0) { Game.Notify("포션이 없습니다. 신부에게 구매할 수 있습니다.", 3.8f); return; }
            if (HP >= MaxHP && PoisonRemaining <= 0) { Game.Notify("체력이 가득 찼습니다.", 3.8f); return; }
            Potions--;
            HP = Mathf.Min(MaxHP, HP + MaxHP * .6f);
            Game.Effects.Ripple(Position, new Color(.4f, 1, .65f), 2, .7f);
            Game.Sound.Chime();
            CurePoison();
            HealGlow = .9f;
            Game.Notify("포션 · 체력 60% 회복 · 해독", 3.8f);
        }

        /// <summary>
        /// Checks the skill level and the passive skill first, then the cooldown and busy states,
        /// then runs the action for this character and index; each branch sets its own cooldowns.
        /// Among characters 0 to 2, only character 2's first skill reaches the shared strike at the
        /// end.
        /// </summary>
        public void Skill(int index)
        {
            if (SkillLevel < index)
            {
                Game.Notify(index == 4 ? "필살기는 신부 상점에서 4단계 기술을 구매해야 합니다." : "신부 상점에서 먼저 기술을 해금하세요.", 3.8f);
                return;
            }
            if (IsPassiveSkill(index))
            {
                Game.Notify("위빙 카운터 · 대시 무적 중 공격을 받으면 자동 반격합니다.", 3.8f);
                return;
            }
            // Character 1's third skill may start mid-aerial despite cooldowns, and then
            // CancelStrike inside that branch ends the aerial in favour of a glide.
            bool airFinisher = index == 3 && Character == 1 && aerial > 0;
            if (((SkillCooldown > 0 || AttackCooldown > 0) && !airFinisher) || Stun > 0 || Charging || IaiCharging || ultimateActive) return;
            // Character 0's first skill does not strike at once: it starts the charge that Tick
            // grows while held and ReleaseIai fires. It is refused while dashing.
            if (index == 1 && Character == 0)
            {
                if (DashRemaining > 0) return;
                CancelStrike(); Blocking = false;
                iaiCharge = .001f; AttackCooldown = 0;
                Game.Notify("발도 · 길게 눌러 축기 · 놓으면 전진 횡베기", 2f);
                return;
            }
            // The ultimate needs full Qi. It grants per-character invulnerability of 0.85, 1.35 or
            // 2.2 seconds, locks onto the target or the nearest enemy within 10 units, and plays
            // the first beat; Tick chains the rest.
            if (index == 4)
            {
                if (Qi < 100) { Game.Notify("필살기에는 기 100이 필요합니다.", 3.8f); return; }
                CancelStrike();
                Qi = 0;
                Invulnerable = Character == 0 ? .85f : Character == 1 ? 1.35f : 2.2f;
                Game.Sound.Silence(1);
                ultimateTarget = Target ? Target : Game.NearestEnemy(Position, 10f);
                if (ultimateTarget) Face(ultimateTarget.Position - Position, 1);
                ultimateActive = true; ultimateBeat = 0; SkillCooldown = 8;
                BeginUltimateBeat();
                Game.Kick(transform.forward, .42f);
                Game.Effects.Flare(Position + Vector3.up * 1.4f, Color.Lerp(Spec.Color, Color.white, .4f), 1.6f, .9f);
                Game.Effects.Label(Position + Vector3.up * 3f, Spec.Skills[3], Spec.Color);
                return;
            }
            // Each character's third skill shares a 10-second cooldown but does something
            // different: an 8-second buff for character 0, a 1.4-second glide for character 1, and
            // an 8-second heavy-charge window for character 2.
            if (index == 3)
            {
                SkillCooldown = 10;
                if (Character == 0) { Buff = 8; Game.Notify("목검 강화 · 8초간 공격력과 리치 증가", 3.8f); return; }
                if (Character == 1)
                {
                    CancelStrike();
                    glide = 1.4f; AttackCooldown = 0;
                    Invulnerable = Mathf.Max(Invulnerable, .2f);
                    Game.Notify("활공 · 이동으로 방향 조절 · 공격하면 착지", 3.8f);
                    return;
                }
                ChargeReady = 8;
                Game.Notify("콤보 차지 · 강공격을 길게 누른 뒤 놓으세요", 3.8f);
                return;
            }
            // Starts the two-beat spin facing the target or the nearest enemy and records that
            // facing as the drift direction.
            if (index == 1 && Character == 1)
            {
                var foe = Target ? Target : Game.NearestEnemy(Position, Spec.Reach + 3);
                if (foe) Face(foe.Position - Position, 1);
                spinDrift = transform.forward;
                SkillCooldown = 6; Invulnerable = .3f;
                spinStage = 0; spin = SpinTime;
                SpinBeatBegin();
                Game.Effects.Ripple(Position, Spec.Color, 2.2f, .3f);
                Game.Effects.Label(Position + Vector3.up * 3, Spec.Skills[0], Spec.Color);
                Game.Sound.Thump();
                return;
            }
            // Starts the three-beat aerial with a short forward dash.
            if (index == 2 && Character == 1)
            {
                var foe = Target ? Target : Game.NearestEnemy(Position, Spec.Reach + 3.5f);
                if (foe) Face(foe.Position - Position, 1);
                SkillCooldown = 7; Invulnerable = .55f;
                dashDirection = transform.forward;
                DashRemaining = .14f;
                aerialStage = 0; aerial = AerialTime;
                AerialBeatBegin();
                Game.Effects.Ripple(Position, Spec.Color, 1.6f, .28f);
                Game.Effects.Label(Position + Vector3.up * 3, Spec.Skills[1], Spec.Color);
                Game.Sound.Thump();
                return;
            }
            // Opens the 1.4-second parry window that TakeHit checks.
            if (index == 2 && Character == 0)
            {
                Counter = 1.4f;
                SkillCooldown = 4f;
                Game.Notify("흘리기 · 받아넘기고 되받아 친다", 2f);
                Game.Effects.Ripple(Position, new Color(.55f, .85f, 1), 1.5f, .35f);
                Game.Sound.Block();
                Game.Effects.Label(Position + Vector3.up * 3, Spec.Skills[1], Spec.Color);
                return;
            }
            // Shared forward strike: 2.4× damage for index 1 and 3× otherwise, with 1.3 extra
            // reach. Characters 0 and 2 lunge 0.2 seconds with 0.3 invulnerability. The hit lands
            // through pendingHit after 0.15 seconds or at the clip's impact.
            hitPower = Spec.Damage * (index == 1 ? 2.4f : 3f);
            hitReach = Spec.Reach + 1.3f;
            if (Character == 0 || Character == 2)
            {
                dashDirection = transform.forward;
                DashRemaining = .2f;
                Invulnerable = .3f;
            }
            SkillCooldown = 5; AttackCooldown = .55f; AttackPose = StrikeTime;
            pendingHit = true; hitDelay = .15f; heavyHit = skillHit = true; finisherHit = counterHit = radialHit = rushHit = false; counterTarget = null;
            iaiHit = Character == 0 && index == 1;
            if (iaiHit)
            {
                iaiOrigin = Position; iaiDirection = transform.forward; iaiDirection.y = 0; iaiDirection.Normalize();
            }
            if (Sword != null)
            {
                // When the first special clip exists, the first skill lunges through its windup
                // and 60% of its swing and reaches 2.1 farther.
                if (index == 1 && Sword.HasSpecial(0))
                {
                    Sword.BeginSpecial(0, .34f, .13f, .12f, .3f);
                    dashDirection = transform.forward; DashRemaining = Sword.Windup + Sword.Swing * .6f;
                    Invulnerable = .34f; hitReach = Spec.Reach + 2.1f;
                }
                else Sword.Begin(index == 4 ? Sword.Strikes : 1, true);
                swordBasic = swordQueued = false;
                swordAim = transform.forward;
                AttackCooldown = Sword.Duration;
                hitDelay = Sword.ImpactTime;
            }
            if (index != 4) Game.Effects.Skill(Position, transform.forward, Spec.Color, hitReach, index == 3 ? .6f : 1f);
            Game.Effects.Label(Position + Vector3.up * 3, Spec.Skills[index - 1], Spec.Color);
            Game.Sound.Swing(Character, true);
            Game.Sound.Thump();
        }

        /// <summary>
        /// Starts one ultimate beat. Character 0 plays one 7× sweep that reaches 9; character 1
        /// plays 1.8× radial spins that reach 4.5; character 2 plays 1.1× target-only rushes that
        /// reach 3 and retarget within 6 units if the target is lost.
        /// </summary>
        void BeginUltimateBeat()
        {
            ultimateBeat++;
            if (Character == 2 && (!ultimateTarget || ultimateTarget.Dead))
                ultimateTarget = Game.NearestEnemy(Position, 6f);
            if (Character == 0) Sword.BeginSpecial(0, .30f, .14f, .10f, .30f);
            else if (Character == 1) Sword.BeginTimed(2, .07f, .1f, .05f, .1f);
            else Sword.BeginTimed((ultimateBeat - 1) % 3 + 1, .06f, .08f, .04f, .09f);
            hitPower = Spec.Damage * (Character == 0 ? 7f : Character == 1 ? 1.8f : 1.1f);
            hitReach = Character == 0 ? 9f : Character == 1 ? 4.5f : 3f;
            heavyHit = skillHit = true; radialHit = Character == 1; rushHit = Character == 2;
            // The sweep lane starts from where this beat begins; iaiWidth was zeroed by
            // CancelStrike in Skill, so the lane uses the 0.65 fallback.
            iaiHit = Character == 0; if (iaiHit) { iaiOrigin = Position; iaiDirection = transform.forward; }
            counterHit = finisherHit = dashHit = swordBasic = swordQueued = false;
            pendingHit = true;
            swordAim = transform.forward;
            AttackCooldown = Sword.Duration;
            Game.Sound.Swing(Character, true);
        }

        /// <summary>
        /// Loops a light combo on the title screen with unscaled time. Each chainable point
        /// advances a step, with character 0's third step played as the heavy sweep. After a
        /// sequence ends it waits 1.8 seconds before restarting.
        /// </summary>
        public void TitleDemo(float dt)
        {
            if (Sword.Active)
            {
                Sword.Advance(dt);
                if (Sword.CanChain)
                {
                    int step = Sword.Step + 1;
                    if (Character == 0 && step == 3) Sword.BeginHeavySweep(step);
                    else Sword.Begin(step, false);
                    Game.Sound.Swing(Character, step >= Sword.Strikes);
                }
                else if (Sword.Finished) { Sword.End(); demoTimer = 1.8f; }
            }
            else if ((demoTimer -= dt) <= 0)
            {
                Sword.Begin(1, false);
                Game.Sound.Swing(Character);
            }
            Sword.Apply(dt, 0, false, Time.unscaledTime);
        }

        /// <summary>
        /// Collects living enemies within 16 units, orders them left to right by x and moves the
        /// lock to the one after the current target. A missing or out-of-range target gives index
        /// -1, so the lock wraps to the leftmost enemy.
        /// </summary>
        public void CycleTarget()
        {
            var list = Game.Enemies.FindAll(e => e && !e.Dead && Vector3.Distance(Position, e.Position) < 16);
            list.Sort((a, b) => a.Position.x.CompareTo(b.Position.x));
            if (list.Count == 0) { Target = null; return; }
            int i = list.IndexOf(Target);
            Target = list[(i + 1) % list.Count];
        }
    }
}
