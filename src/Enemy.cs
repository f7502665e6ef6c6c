/*
 * Drives one enemy's behaviour each frame: dying and reassembly, entering the arena, knockback,
 * gargoyle petrification, charges, telegraphed windups, and otherwise walking toward or circling
 * the hero. Init sets health, model and a staggered first cooldown, and Tick must then run every
 * frame. An attack starts only when Game.Acquire approves it; Tick then counts Windup down to
 * Execute, which applies the effect and starts Cooldown and Recover. TakeHit can interrupt a
 * non-boss windup, guard a skeleton's front, cut boss damage, or turn a first skeleton death into
 * a timed rebuild. Die, CancelAttack and OnDestroy all remove the telegraph ring and clear
 * HasToken.
 */
using UnityEngine;

// Every enemy action reads as a Stance attack. Skeletons guard light hits
// until a heavy attack breaks through.
namespace Jalrotec
{
    /// <summary>Enemy actor with telegraphed melee, guards, summons and boss phases.</summary>
    public class Enemy : Actor
    {
        public EnemyKind Kind;
        public int Id;
        public int Twin;
        public int Pattern;
        public bool Summoned;
        public bool Explosive;
        public bool Rebuilt;
        public bool Petrified;
        public bool HasToken;
        public float Cooldown;
        public float Windup;
        public float Recover;
        public float Resurrection;
        public float Vulnerable;
        public float Entry;
        public string ActionName = "";
        public Stance Stance = Stance.Swift;
        /// <summary>
        /// attackPoint is locked when a windup begins, so Execute aims at where the hero stood
        /// then, not where the hero is now.
        /// </summary>
        Vector3 attackPoint, chargeDirection, knock;
        float charge;
        float specialClock;
        float deathAge;
        float squash;
        LineRenderer warning;
        /// <summary>
        /// True in the same state in which TakeHit can guard a skeleton, apart from facing and hit
        /// weight; for the boss it is true only while Vulnerable runs.
        /// </summary>
        public bool Braced => (Kind == EnemyKind.Skeleton && Recover <= 0f && Stun <= 0 && Windup <= 0f) || (Boss && Vulnerable > 0);

        /// <summary>Whether this enemy is the Zombie Lord.</summary>
        public bool Boss => Kind == EnemyKind.ZombieLord;

        /// <summary>Whether this enemy is a Gargoyle.</summary>
        public bool Mini => Kind == EnemyKind.Gargoyle;

        /// <summary>Configures the actor and available animation rig.</summary>
        public void Init(Game game, EnemyKind kind, int id, Vector3 p, bool summoned = false, int twin = 0)
        {
            Game = game;
            Kind = kind;
            Id = id;
            Summoned = summoned;
            Twin = twin;
            transform.position = p;
            // A skeleton with an EnemyHealthScale of 1.5 gets 88 × 1.5 = 132 HP.
            MaxHP = (Boss ? 900 : Mini ? 230 : kind == EnemyKind.Skeleton ? 88 : 66) * Game.Rules.EnemyHealthScale;
            HP = MaxHP;
            SetupModel(kind == EnemyKind.Skeleton ? "BoneSkeleton" : kind.ToString(), Boss ? 2.15f : Mini ? 1.35f : kind == EnemyKind.Skeleton ? 2.74f : 1.08f);
            Face(Vector3.left, 1);
            // Staggers first attacks by id: id 4 gives 1 + (4 % 3) × .35 = 1.35 s.
            Cooldown = 1f + id % 3 * .35f;
            specialClock = 0;
        }

        /// <summary>Advances Enemy state and side effects.</summary>
        public void Tick(float dt)
        {
            // Dead enemies only shrink, losing .85 scale per second with a floor of .02, and are
            // deactivated after 1.3 s; no other logic runs.
            if (Dead)
            {
                deathAge += dt;
                transform.localScale = Vector3.one * Mathf.Max(.02f, 1 - deathAge * .85f);
                if (deathAge > 1.3f) gameObject.SetActive(false);
                return;
            }
            // While rebuilding, the enemy is drawn at quarter size and skips all logic; when the
            // timer ends it returns at full scale with 40% HP.
            if (Resurrection > 0)
            {
                Resurrection -= dt;
                transform.localScale = Vector3.one * .25f;
                if (Resurrection <= 0)
                {
                    HP = MaxHP * .4f;
                    transform.localScale = Vector3.one;
                    Game.Effects.Label(Position + Vector3.up * 2.6f, "재조립", new Color(.8f, .8f, .6f));
                }
                return;
            }
            Animate(dt, true);
            Cooldown -= dt;
            Recover = Mathf.Max(0, Recover - dt);
            Vulnerable = Mathf.Max(0, Vulnerable - dt);
            specialClock += dt;
            // An entering enemy walks along z toward the centre at 5.2 units per second. It keeps
            // entering until it is within 6.5 of z = 0 or the Entry time runs out.
            if (Entry > 0)
            {
                Entry = Mathf.Max(0, Entry - dt);
                var toward = new Vector3(0, 0, Position.z > 0 ? -1 : 1);
                transform.position = Game.ClampEnemy(Position + toward * dt * 5.2f, true);
                Face(toward, dt * 8f); WalkAmount = 1f;
                if (Mathf.Abs(Position.z) > 6.5f) return;
                Entry = 0;
            }
            // Knockback moves the enemy and then eases toward zero. Below a squared length of
            // .0004 it is ignored.
            if (knock.sqrMagnitude > .0004f) { transform.position = Game.ClampEnemy(Position + knock * dt, false); knock = Vector3.Lerp(knock, Vector3.zero, Mathf.Min(1, dt * 12f)); }
            // A hit's squash value runs down at 3.4 per second while the scale wobbles. A heavy
            // hit's .3 lasts about .09 s.
            if (squash > 0)
            {
                squash = Mathf.Max(0, squash - dt * 3.4f);
                float wob = Mathf.Sin(squash * 14f) * .13f;
                transform.localScale = new Vector3(1 + wob, 1 - wob, 1 + wob);
            }
            else if (transform.localScale != Vector3.one) transform.localScale = Vector3.one;
            var toHero = Game.Hero.Position - Position;
            float dist = toHero.magnitude;
            // Apart from the boss, an enemy stops and drops any windup or charge while the hero is
            // in a sanctuary.
            if (Game.InSanctuary(Game.Hero.Position) && !Boss) { WalkAmount = 0f; CancelAttack(); return; }
            if (Mini)
            {
                bool sister = Game.Enemies.Exists(e => e != this && e.Mini && !e.Dead);
                // With another living gargoyle present, stone time switches every 5 s. During
                // seconds 0–5 the gargoyle whose Twin is 0 is stone, during 5–10 the one whose
                // Twin is 1, and so on.
                Petrified = sister && (int)(Game.Now / 5f) % 2 == Twin;
                if (Petrified)
                {
                    Release(); CancelWarning(); Windup = 0; WalkAmount = 0;
                    SetBone("ArmL", 0, 0, -55); SetBone("ArmR", 0, 0, 55);
                    return;
                }
            }
            if (Stun > 0) { WalkAmount = 0; return; }
            // The charge moves 12 (boss) or 14 units per second and can hit the hero on every
            // frame it stays within 1.7.
            if (charge > 0)
            {
                charge -= dt;
                Vector3 next = Position + chargeDirection * dt * (Boss ? 12 : 14);
                transform.position = Game.ClampEnemy(next, false);
                if (Vector3.Distance(Position, Game.Hero.Position) < 1.7f)
                    Game.Hero.TakeHit(Boss ? 20 : 10, Position, false, Stance);
                // The charge ends when its time runs out, or when clamping left the enemy more
                // than .08 from the intended step, meaning it ran into a bound. Recover and
                // Vulnerable are then both set to 2 s for the boss, or 1 s otherwise.
                if (charge <= 0 || Vector3.Distance(next, Position) > .08f) { charge = 0; Recover = Boss ? 2 : 1; Vulnerable = Recover; Release(); }
                return;
            }
            if (Windup > 0)
            {
                Windup -= dt; Face(toHero, dt * 5f); WalkAmount = 0f;
                // the attack poses as the matching stance
                if (Stance == Stance.Hard) { SetBone("Body", 18, 0, 0); SetBone("ArmL", -125, 0, -32); SetBone("ArmR", -125, 0, 32); SetBone("ForearmL", -35, 0, -14); SetBone("ForearmR", -35, 0, 14); }
                else if (Stance == Stance.Soft) { SetBone("ArmL", -35, 0, -65); SetBone("ArmR", -35, 0, 65); SetBone("ForearmL", -70, 0, 0); SetBone("ForearmR", -70, 0, 0); }
                else { SetBone("Body", 5, 0, -12); SetBone("ArmL", -40, 0, -15); SetBone("ArmR", -65, 0, 22); SetBone("ForearmL", -96, 0, -14); SetBone("ForearmR", -96, 0, 14); }
                // The ring's width pulses between .025 and .055 during the windup.
                if (warning) warning.startWidth = warning.endWidth = .04f + Mathf.Sin(Game.Now * 16f) * .015f;
                if (Windup <= 0) Execute();
                return;
            }
            if (Recover > 0) { WalkAmount = 0; return; }
            // Apart from the boss, enemies farther than 13 units stay idle.
            if (dist > 13 && !Boss) { WalkAmount = 0; return; }
            Face(toHero, dt * 7f);
            if (Boss && Cooldown <= 0)
            {
                if (!Game.Acquire(this)) return;
                // Pattern advances only after Acquire succeeds. From its initial 0 the boss goes
                // summon, breath, charge, then repeats.
                Pattern = (Pattern + 1) % 3;
                // The summon's 3 s windup comes with 3.4 s of Vulnerable, so the boss takes full
                // damage for a short time after the summon lands.
                if (Pattern == 1) { Stance = Stance.Soft; ActionName = "시체 소환"; Windup = 3f; Vulnerable = 3.4f; }
                else if (Pattern == 2) { Stance = Stance.Hard; ActionName = "부패 브레스"; Windup = 1f; attackPoint = Position + toHero.normalized * 3f; ShowWarning(3.6f); }
                else { Stance = Stance.Hard; ActionName = "박치기 돌진"; Windup = .9f; attackPoint = Game.Hero.Position; ShowWarning(1.8f); }
                return;
            }
            // Attack reach is 6 for gargoyles, 3.1 for ghouls and 2.5 for skeletons.
            if (dist < (Mini ? 6 : Kind == EnemyKind.Ghoul ? 3.1f : 2.5f) && Cooldown <= 0 && Game.Acquire(this))
            {
                attackPoint = Game.Hero.Position;
                // Gargoyles alternate between their two attacks. A ghoul bites only when more than
                // 6 s have passed since its last bite, which resets the clock.
                Pattern = Mini ? (Pattern + 1) % 2 : (Kind == EnemyKind.Ghoul && specialClock > 6f ? 1 : 0);
                if (Pattern == 1) specialClock = 0;
                ActionName = Mini ? (Pattern == 0 ? "급강하" : "돌 파편") : (Kind == EnemyKind.Skeleton ? "방패 밀치기" : (Pattern == 1 ? "독 물어뜯기" : "할퀴기"));
                // dives, shield bashes and bites read as Hard; the rest swing Swift
                Stance = Mini ? (Pattern == 0 ? Stance.Hard : Stance.Swift) : (Kind == EnemyKind.Skeleton ? Stance.Hard : (Pattern == 1 ? Stance.Hard : Stance.Swift));
                Windup = Mini ? 1.05f : Pattern == 1 ? .9f : .65f;
                ShowWarning(Mini ? 1.8f : 1.15f);
                return;
            }
            float speed = Mini ? 3.5f : Kind == EnemyKind.Ghoul ? 2.5f : 1.7f;
            if (Kind == EnemyKind.Ghoul && HP < MaxHP * .2f) speed *= 1.5f;
            var dir = toHero.normalized;
            // When close, or when every attack token is taken, the enemy circles sideways at .4
            // speed. Even ids circle one way and odd ids the other.
            if (dist < 2.1f || Game.ActiveTokens >= Game.Rules.AttackTokens) dir = new Vector3(-toHero.z, 0, toHero.x).normalized * (Id % 2 == 0 ? 1 : -1) * .4f;
            Vector3 push = Vector3.zero;
            foreach (var other in Game.Enemies)
            {
                if (!other || other == this || other.Dead) continue;
                var apart = Position - other.Position;
                // Each neighbour closer than about 1.26 units, a squared distance under 1.6,
                // pushes this enemy away by .9. The .001 floor skips enemies at the same position,
                // where there is no direction.
                if (apart.sqrMagnitude < 1.6f && apart.sqrMagnitude > .001f) push += apart.normalized * .9f;
            }
            // The boss stops walking within 4 units, though it can still be pushed apart by other
            // enemies.
            if (Boss && dist < 4) dir = Vector3.zero;
            transform.position = Game.ClampEnemy(Position + (dir * speed + push) * dt, false);
            WalkAmount = dir.sqrMagnitude > .02f ? 1 : 0;
        }

        void ShowWarning(float radius)
        {
            CancelWarning();
            // When telegraphs are off, warning stays null. Every use of it checks for that first.
            if (Game.Rules.ShowTelegraphs) warning = Art.Ring("Begin attack telegraph", attackPoint, radius, Stances.Tint(Stance), .07f);
        }
        void CancelWarning() { if (warning) Destroy(warning.gameObject); warning = null; }

        /// <summary>Cancels the current attack and frees its attack token.</summary>
        public void CancelAttack()
        { Windup = 0; charge = 0; Vulnerable = 0; CancelWarning(); Release(); }

        void Execute()
        {
            CancelWarning(); AttackPose = .4f;
            // The boss attacks every 3.6 s, or every 2 s below half health.
            Cooldown = Boss ? (HP < MaxHP * .5f ? 2f : 3.6f) : Mini ? 2.2f : 1.7f;
            Recover = .6f;
            if (Boss && Pattern == 1)
            {
                int minions = Game.Enemies.FindAll(e => e.Summoned && !e.Dead).Count;
                // Summons fill up to five live minions, at most three per cast. With 3 alive, 2
                // spawn; with 5 or more, none. Spawn offsets in x are −2, 0 and +2. Minions
                // summoned below half boss health are explosive.
                for (int i = 0; i < Mathf.Min(3, 5 - minions); i++) Game.Spawn(EnemyKind.Ghoul, Position + new Vector3((i - 1) * 2f, 0, 2), true).Explosive = HP < MaxHP * .5f;
                Game.Sound.Growl(); Release(); return;
            }
            if (Boss && Pattern == 2) { Game.Effects.Hazard(attackPoint, 3.6f, 2f, 7f); Release(); return; }
            if (Boss && Pattern == 0)
            { chargeDirection = (attackPoint - Position).normalized; charge = 1.2f; Face(chargeDirection, 1f); return; }
            if (Mini && Pattern == 0)
            {
                // The dive moves the gargoyle onto the locked point and hurts the hero only if the
                // hero is within 2 of it.
                transform.position = Game.ClampEnemy(attackPoint, false);
                Game.Effects.Ripple(Position, new Color(.8f, .33f, .15f), 2f, .6f); Game.Shake = .16f;
                if (Vector3.Distance(Position, Game.Hero.Position) < 2f) Game.Hero.TakeHit(14, Position, false, Stance);
                Recover = 1.2f;
            }
            else if (Mini)
                for (int i = -1; i <= 1; i++) Game.Effects.Projectile(Position + Vector3.up * 1.3f, Quaternion.Euler(0, i * 12f, 0) * (Game.Hero.Position - Position).normalized, 9f, 8f);
            else
            {
                // A melee hit needs the hero within 3 of the enemy and within 1.75 of the locked
                // attackPoint, so leaving the marked spot during the windup avoids it. A ghoul
                // bite also passes true and 4 as its extra values.
                if (Vector3.Distance(Position, Game.Hero.Position) < 3f && Vector3.Distance(attackPoint, Game.Hero.Position) < 1.75f)
                    Game.Hero.TakeHit(Kind == EnemyKind.Skeleton ? 13 : Pattern == 1 ? 17 : 10, Position, Kind == EnemyKind.Ghoul && Pattern == 1, Stance, Kind == EnemyKind.Ghoul && Pattern == 1 ? 4 : 0);
                Game.Effects.Slash(Position + Vector3.up, transform.forward, 1.6f, new Color(.85f, .3f, .2f), false);
            }
            // An explosive minion leaves a hazard and dies after its first attack.
            if (Explosive) { Game.Effects.Hazard(Position, 2f, 1f, 12f); Die(); }
            Release();
        }

        /// <summary>Applies hit reaction and adaptive enemy response.</summary>
        public bool TakeHit(float damage, bool heavy, Vector3 origin)
        {
            // Returns false when the hit had no effect: dead, rebuilding, petrified or guarded.
            if (Dead || Resurrection > 0) return false;
            if (Petrified) { Game.Effects.Label(Position + Vector3.up * 3f, "석화 · 다른 가고일을 공격", new Color(.6f, .7f, .8f)); return false; }
            var toward = (origin - Position).normalized;
            // A skeleton guards a light hit that comes from in front (dot above .1) while it is
            // idle, not winding up, recovering or stunned.
            if (Kind == EnemyKind.Skeleton && !heavy && Recover <= 0 && Stun <= 0 && Windup <= 0 && Vector3.Dot(transform.forward, toward) > .1f)
            { Game.Effects.GuardImpact(Position + transform.forward * .4f + Vector3.up * 1.2f); Game.Effects.Label(Position + Vector3.up * 2.4f, "柔 가드 · 강공격으로 깨세요", Stances.Tint(Stance.Soft)); Game.Sound.Block(); return false; }
            // Outside Vulnerable the boss takes 30% damage: a 50 hit deals 15.
            if (Boss && Vulnerable <= 0) damage *= .3f;
            HP = Mathf.Max(0, HP - damage);
            Flash();
            Game.Effects.Sparks(Position + Vector3.up * 1.2f, heavy ? 12 : 7);
            Game.Effects.Label(Position + Vector3.up * 2.3f, Mathf.RoundToInt(damage).ToString(), heavy ? new Color(1, .79f, .4f) : Color.white);
            squash = heavy ? .3f : .17f;
            // Apart from the boss, every hit interrupts the windup, stuns for .38 s (heavy) or .22
            // s, and knocks the enemy away from the origin.
            if (!Boss) { Stun = heavy ? .38f : .22f; Recover = Mathf.Max(Recover, Stun); Windup = 0; CancelWarning(); Release(); knock = (Position - origin).normalized * (heavy ? 6.6f : 1.9f); }
            if (HP <= 0)
            {
                // A skeleton survives its first death once: it becomes Rebuilt and starts a 2 s
                // reassembly instead of dying.
                if (Kind == EnemyKind.Skeleton && !Rebuilt) { Rebuilt = true; Resurrection = 2f; HP = MaxHP * .4f; Game.Effects.Label(Position + Vector3.up * 2.6f, "뼈가 다시 맞물린다", Color.gray); return true; }
                Die();
            }
            return true;
        }
        /// <summary>Marks the actor dead and hides the visible object.</summary>
        public void Die()
        {
            // Repeat calls do nothing, so EnemyDied is reported once.
            if (Dead) return;
            Dead = true; HP = 0; CancelWarning(); Release(); Game.EnemyDied(this);
            Game.Effects.Sparks(Position + Vector3.up, 16);
        }
        /// <summary>Keeps enemies in an idle, roaming pose behind the title screen.</summary>
        public void TitlePose(float clock)
        {
            // Scaling the phase by Id keeps title-screen enemies from swaying in step.
            float phase = Id * 1.7f;
            float sway = Mathf.Sin(clock * .8f + phase) * 4f;
            SetBone("Body", 2f + Mathf.Sin(clock * .5f + phase) * 2f, sway, 0);
            SetBone("ArmL", -17f - sway * .7f, 0, -9);
            SetBone("ArmR", -13f + sway * .7f, 0, 9);
            SetBone("ForearmL", -24f - sway, 0, 6);
            SetBone("ForearmR", -20f + sway, 0, -6);
            SetBone("LegL", -4, 0, 0); SetBone("LegR", 3, 0, 0);
        }
        /// <summary>Releases attack token without cancelling damage state.</summary>
        public void Release() { HasToken = false; }
        /// <summary>
        /// Removes the telegraph ring along with the enemy.
        /// </summary>
        void OnDestroy() { CancelWarning(); Release(); }
    }
}
