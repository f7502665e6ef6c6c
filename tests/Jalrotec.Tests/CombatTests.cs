/*
 * Drives combat through the public members of Game, Player and Enemy. It covers each fighter's
 * attacks and skills, guarding, poison, the skeleton's rebuild, gargoyle turns, the zombie lord's
 * patterns, arena locks and the gate, the shop, per-night scaling and checkpoints. Run builds the
 * paused run and parks enemies out of reach, and Dummy makes one enemy a 1000 HP target beside the
 * hero. Tick, Hits and Press step the hero in 5 ms slices, while Progress lets one real Playing
 * frame run so the stage logic advances. Expected damage is the fighter's base Damage times a
 * skill multiplier.
 */
using System.Linq;
using Jalrotec;
using UnityEngine;
using Xunit;

namespace Jalrotec.Tests
{
    /// <summary>Combat, enemies, stage and shop, with the run paused and ticked by the test as Playtest does, and the rules they rest on.</summary>
    public class CombatTests
    {
        /// <summary>A run on the given night with skills at level 4, paused; hero at x 10 facing right; enemies parked at x 60+ unless park is false.</summary>
        static Game Run(int fighter = 0, int night = 0, bool park = true)
        {
            // The save JSON sets difficulty to the night number. Night 0 is Difficulty.Begin, as
            // the cast in the night test shows.
            var g = Harness.Boot("{\"difficulty\":" + night + "}");
            g.SelectCharacter(fighter); g.StartRun(); g.Save.skillLevels[fighter] = 4; g.FinishIntro(); g.CompleteOpening();
            g.Mode = GameMode.Paused; g.Hero.transform.position = new Vector3(10, 0, 0); g.Hero.Face(Vector3.right, 1);
            // Each enemy goes to its own spot, x 60 plus its Id at z 5, far from the hero at x 10.
            // None joins a fight unless Dummy brings it back.
            if (park) foreach (var e in g.Enemies) e.transform.position = new Vector3(60 + e.Id, 0, 5);
            return g;
        }
        /// <summary>Enemy index moved to the hero's side with 1000 HP, so damage reads as 1000 - HP.</summary>
        static Enemy Dummy(Game g, int index, Vector3 offset)
        { var e = g.Enemies[index]; e.transform.position = g.Hero.Position + offset; e.HP = e.MaxHP = 1000; return e; }
        /// <summary>Ticks the hero in 5 ms steps with one input; a followed enemy is kept 1.8 ahead of it.</summary>
        static void Tick(Player p, float seconds, InputFrame input = default, Enemy follow = null)
        {
            // The last step shrinks to the time left, so 1 s runs as 200 ticks of 5 ms. The
            // 0.00001 margin keeps float drift from adding a near-empty extra tick. A time of 0
            // runs no tick at all.
            for (; seconds > 0.00001f; seconds -= 0.005f)
            { if (follow) follow.transform.position = p.Position + p.transform.forward * 1.8f; p.Tick(input, Mathf.Min(0.005f, seconds)); }
        }
        /// <summary>Ticks the hero with no input and counts the hits the foe takes.</summary>
        static int Hits(Player p, Enemy foe, float seconds, Enemy follow = null)
        {
            // A hit counts each time HP falls below the last value seen. Two hits that land within
            // one 5 ms step count as one.
            int hits = 0; float last = foe.HP;
            // Each step goes through Tick, so a followed enemy is placed 1.8 ahead before the hero
            // moves.
            for (; seconds > 0; seconds -= 0.005f) { Tick(p, 0.005f, default, follow); if (foe.HP < last) { hits++; last = foe.HP; } }
            return hits;
        }
        /// <summary>One frame of the game loop in Playing, so the stage's progress runs, then paused again.</summary>
        static void Progress(Game g) { g.Mode = GameMode.Playing; Harness.Frames(1); g.Mode = GameMode.Paused; }
        /// <summary>One 5 ms tick with the input (a key press), then thenTick seconds with none.</summary>
        static void Press(Player p, InputFrame input, float thenTick = 0, Enemy follow = null) { p.Tick(input, 0.005f); Tick(p, thenTick, default, follow); }

        /// <summary>
        /// Per fighter: the multiplier on the light hit that follows a dash, and how many separate
        /// HP drops the ultimate deals to the foe in front within 4 s.
        /// </summary>
        [Theory, InlineData(0, 1.35f, 1), InlineData(1, 1.35f, 4), InlineData(2, 1.8f, 8)]
        public void EachFighterLandsLightHitDashAttackAndUltimateAtFullQi(int fighter, float dashBonus, int ultimateHits)
        {
            var g = Run(fighter); var p = g.Hero; var foe = Dummy(g, 0, Vector3.right * 1.6f);
            // One tick of Light, then 201 ticks in all, so the swing has time to land and finish.
            Press(p, new InputFrame { Light = true }, 1f);
            Assert.Equal(p.Spec.Damage, 1000 - foe.HP, 3);
            Assert.Equal(1, g.Effects.Imported.Hits);
            // HP is read before the dash, so only the dash attack's damage is compared. For
            // fighter 2, a base damage d must take 1.8 d off.
            float hp = foe.HP; Press(p, new InputFrame { Dash = true, Move = Vector3.right });
            // A light press right after the dash is the dash attack. The foe follows 1.8 ahead so
            // it stays in reach while the hero moves.
            Press(p, new InputFrame { Light = true }, 1f, foe);
            Assert.Equal(p.Spec.Damage * dashBonus, hp - foe.HP, 3);
            // Enemy 0 is reset to 1000 HP at 1.8 ahead. Enemy 1 stands 2 units along z, beside the
            // hero rather than in front of it.
            var near = Dummy(g, 0, Vector3.right * 1.8f); var aside = Dummy(g, 1, Vector3.forward * 2f);
            // 99 qi is one short of the 100 the ultimate needs, so the press is refused with a
            // notice.
            p.Qi = 99; Press(p, new InputFrame { Ultimate = true });
            Assert.Equal((false, "필살기에는 기 100이 필요합니다."), (p.UltimateActive, g.Notification));
            p.Qi = 100; Press(p, new InputFrame { Ultimate = true });
            Assert.Equal((ultimateHits, false), (Hits(p, near, 4f), p.UltimateActive));   // Hanseok's ultimate is his rush
            Assert.Equal(fighter == 1, aside.HP < 1000);             // only Sea's spin sweeps around her
        }

        /// <summary>A hand's grip axis in the world, read from the sword's private socket.</summary>
        static Vector3 GripAxis(Player p, string hand, string field) => p.GetComponentsInChildren<Transform>().First(t => t.name == hand)
            .TransformVector((Vector3)typeof(BakedMotion).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(p.Sword));

        [Fact] public void DohunDrawsIaiParriesAndBuffsTheBlade()
        {
            var g = Run(0); var p = g.Hero;
            // crossed stands 2 ahead and ahead stands 8 ahead, both on the line the hero faces.
            // side is off that line at z 3. Enemy 2 stays parked.
            var crossed = Dummy(g, 0, Vector3.right * 2f); var ahead = Dummy(g, 1, Vector3.right * 8f); var side = Dummy(g, 3, new Vector3(5, 0, 3));
            // Skill1 is pressed once, then only held for 1.8 s. While charging, nothing is hit and
            // the hero does not move.
            p.Tick(new InputFrame { Skill1 = true, Skill1Held = true }, 0.005f); Tick(p, 1.8f, new InputFrame { Skill1Held = true });
            Assert.True(p.IaiCharging && p.IaiChargeAmount == 1f && crossed.HP == 1000 && p.Position.x == 10);
            Assert.True(p.Sword.PalmGap < 0.015f, "both hands stay on the hilt");
            Assert.True(Vector3.Angle(GripAxis(p, "HandL", "leftAxis"), GripAxis(p, "HandR", "rightAxis")) < 0.5f, "the left hand's grip axis follows the handle");
            // A second with no input lets go of the held skill, which fires the draw along the
            // line.
            Tick(p, 1f);
            Assert.Equal(p.Spec.Damage * 3.4f, 1000 - crossed.HP, 3);
            Assert.True(ahead.HP < 1000 && side.HP == 1000 && p.Position.x > 12);
            // The cooldown is cleared so the next skill starts at once. The attacker is a fresh
            // 1000 HP dummy 1.8 ahead.
            p.SkillCooldown = 0; var attacker = Dummy(g, 0, Vector3.right * 1.8f); float hp = p.HP;
            Press(p, new InputFrame { Skill2 = true });
            p.TakeHit(20f, attacker.Position, true, Stance.Hard); Tick(p, 1f);   // the ward turns even an unblockable hit
            Assert.Equal(hp, p.HP);
            Assert.Equal(p.Spec.Damage * 3.4f, 1000 - attacker.HP, 3);
            p.SkillCooldown = 0; attacker = Dummy(g, 0, Vector3.right * 1.6f);
            // Skill3 buffs the blade, and the light hit after it must deal 1.4 times base damage.
            Press(p, new InputFrame { Skill3 = true }); Press(p, new InputFrame { Light = true }, 1f);
            Assert.Equal(p.Spec.Damage * 1.4f, 1000 - attacker.HP, 3);
        }

        [Fact] public void SeaSpinsKicksThreeTimesInTheAirAndGlides()
        {
            var g = Run(1); var p = g.Hero;
            var behind = Dummy(g, 0, Vector3.left * 1.8f); var front = Dummy(g, 1, Vector3.right * 1.8f);
            // The spin is started with foes both behind and in front, then 1.2 s lets it run out.
            Press(p, new InputFrame { Skill1 = true }, 1.2f);
            Assert.True(behind.HP < 1000 && front.HP < 1000 && !p.Spinning);
            p.SkillCooldown = 0; var foe = Dummy(g, 3, Vector3.right * 1.4f); p.Target = foe;
            Press(p, new InputFrame { Skill2 = true });
            // Keeping the foe 1.8 ahead through the kicks lets each of the three land while the
            // hero moves in the air.
            Assert.Equal((3, false), (Hits(p, foe, 1.7f, foe), p.Airborne));
            p.SkillCooldown = 0; float z = p.Position.z;
            // After Skill3, holding forward (+z) for 0.35 s must carry the gliding hero more than
            // 2 units.
            Press(p, new InputFrame { Skill3 = true }); Tick(p, 0.35f, new InputFrame { Move = Vector3.forward });
            Assert.True(p.Gliding && p.Position.z > z + 2);
            // A light attack ends the glide.
            Press(p, new InputFrame { Light = true });
            Assert.False(p.Gliding);
        }

        [Fact] public void HanseokBodyBlowsWeavesPassivelyAndChargesAPunch()
        {
            var g = Run(2); var p = g.Hero; var foe = Dummy(g, 0, Vector3.right * 1.8f);
            // The body blow is followed for a second with the foe in reach, for 2.4 times base
            // damage.
            Press(p, new InputFrame { Skill1 = true }, 1f, foe);
            Assert.Equal(p.Spec.Damage * 2.4f, 1000 - foe.HP, 3);
            float hp = p.HP, before = foe.HP;
            Press(p, new InputFrame { Skill2 = true });
            Assert.Equal((true, false), (g.Notification.StartsWith("위빙 카운터"), p.Sword.Active));   // E only explains the passive
            // A dash, then a hit from the foe, triggers the weaving counter. The hero takes
            // nothing and returns 1.5 times base damage, measured from before.
            Press(p, new InputFrame { Dash = true, Move = Vector3.right }); p.TakeHit(20f, foe.Position);
            Assert.Equal(hp, p.HP);
            Assert.Equal(p.Spec.Damage * 1.5f, before - foe.HP, 3);
            // A second of idling lets the dash and cooldown settle. before is read again so only
            // the punch is measured.
            p.SkillCooldown = 0; Tick(p, 1f); before = foe.HP;
            // Skill3 readies the charge, and Heavy pressed then held for 0.9 s keeps charging
            // without damage yet.
            Press(p, new InputFrame { Skill3 = true }); p.Tick(new InputFrame { Heavy = true, HeavyHeld = true }, 0.005f);
            Tick(p, 0.9f, new InputFrame { HeavyHeld = true }, foe);
            Assert.True(p.Charging && foe.HP == before);
            // Letting go of Heavy throws the punch, which must exceed 3 times base damage.
            Tick(p, 1f, default, foe);
            Assert.True(before - foe.HP > p.Spec.Damage * 3f);
        }

        [Fact] public void JustGuardCountersAHeldBlockLetsAChipThroughAndHardAttacksBreakIt()
        {
            var g = Run(0); var p = g.Hero; var foe = Dummy(g, 0, Vector3.right * 1.6f); float hp = p.HP;
            // Block pressed for one tick just before the hit makes it a just guard, which costs no
            // HP and counters for 3.4 times base damage.
            Press(p, new InputFrame { Block = true });
            p.TakeHit(14f, foe.Position, false, Stance.Swift); Tick(p, 1.3f);
            Assert.Equal(hp, p.HP);
            Assert.Equal(p.Spec.Damage * 3.4f, 1000 - foe.HP, 3);
            // 0.3 s of holding Block puts the next hit past the just-guard moment, so it is an
            // ordinary blocked hit.
            Tick(p, 0.3f, new InputFrame { Block = true }); p.TakeHit(30f, foe.Position);
            Assert.Equal(hp - 0.9f, p.HP, 3);                        // 15 at Begin's 50%, of which Dohun's guard lets 6% through
            // A Hard hit breaks the held block. 30 at 50% is 15, taken in full on top of the
            // earlier 0.9, giving 15.9.
            Tick(p, 0.45f, new InputFrame { Block = true }); p.TakeHit(30f, foe.Position, false, Stance.Hard);
            Assert.Equal(hp - 15.9f, p.HP, 3);
        }

        [Fact] public void GhoulBitePoisonsUntilAPotionOrTheSanctuaryCuresIt()
        {
            var g = Run(0); var p = g.Hero; var ghoul = g.Enemies[0];
            // With cooldown 0 and the hero 1.8 away, 6.1 s of ticking brings the ghoul to its bite
            // pattern.
            ghoul.transform.position = p.Position + Vector3.right * 1.8f; ghoul.Cooldown = 0; ghoul.Tick(6.1f);
            Assert.Equal((1, "독 물어뜯기", Stance.Hard), (ghoul.Pattern, ghoul.ActionName, ghoul.Stance));
            // Another second lets the wind-up finish, so the bite lands with its damage and
            // poison.
            ghoul.Tick(1f);
            Assert.Equal((4f, p.MaxHP - 8.5f), (p.PoisonRemaining, p.HP));
            p.HP = 30; Tick(p, 2.01f);
            Assert.Equal(28f, p.HP, 3);                              // 2 a second at Begin's 50%
            // The one potion carried heals to full and clears the poison.
            Press(p, new InputFrame { Potion = true });
            Assert.Equal((100f, 0f, 0), (p.HP, p.PoisonRemaining, p.Potions));
            Press(p, new InputFrame { Potion = true }, 1f);
            Assert.Equal("포션이 없습니다. 신부에게 구매할 수 있습니다.", g.Notification);
            p.TakeHit(0f, p.Position + Vector3.right, true, Stance.Hard, 4f);
            // (34, 0, 3) is the spot beside the priest used in the shop test, and one 20 ms tick
            // there must clear the poison.
            p.transform.position = new Vector3(34, 0, 3); Tick(p, 0.02f);
            Assert.Equal(0f, p.PoisonRemaining);
        }

        [Fact] public void SkeletonGuardsItsFrontAndReassemblesOnce()
        {
            var g = Run(0); var s = g.Enemies[2];
            // Facing left turns the skeleton's front toward the hero at x 10.
            s.transform.position = g.Hero.Position + Vector3.right * 2f; s.Face(Vector3.left, 1);
            // A hit from the hero's side meets the guarded front and is refused.
            Assert.False(s.TakeHit(20f, false, g.Hero.Position));
            Assert.True(s.TakeHit(20f, false, s.Position + Vector3.right) && s.HP < s.MaxHP);   // not from behind
            // The first lethal heavy hit does not kill. It starts the rebuild, and hits during the
            // rebuild are refused.
            Assert.True(s.TakeHit(999f, true, g.Hero.Position) && !s.Dead && s.Resurrection > 0);
            Assert.False(s.TakeHit(999f, true, g.Hero.Position));
            // After 2.05 s the rebuild is done at 40% of max HP, and the next lethal hit kills for
            // good.
            s.Tick(2.05f);
            Assert.Equal(s.MaxHP * 0.4f, s.HP, 3);
            Assert.True(s.TakeHit(999f, true, g.Hero.Position) && s.Dead);
        }

        [Fact] public void TwinGargoylesTakeTurnsInStoneAndTheZombieLordSummonsWhileOpenThenBreathesPoison()
        {
            var g = Run(0);
            var a = g.Spawn(EnemyKind.Gargoyle, new Vector3(20, 0, -2), false, 0); var b = g.Spawn(EnemyKind.Gargoyle, new Vector3(22, 0, 2), false, 1);
            // The stone turns are read from g.Now, which the test sets by hand. At 2 a, the token
            // holder, is stone. At 7 the twins have swapped.
            g.Acquire(a); g.Now = 2; a.Tick(0.01f); b.Tick(0.01f);
            Assert.True(a.Petrified && !b.Petrified && !a.HasToken);
            // Hits on a petrified gargoyle are refused, even heavy ones.
            Assert.False(a.TakeHit(50f, true, g.Hero.Position));
            g.Now = 7; a.Tick(0.01f); b.Tick(0.01f);
            Assert.True(!a.Petrified && b.Petrified);
            // Once a is dead, b no longer turns to stone, because there is no twin left to trade
            // turns with.
            a.Die(); b.Tick(0.01f);
            Assert.False(b.Petrified);
            var p = g.Hero; var lord = g.Spawn(EnemyKind.ZombieLord, p.Position + Vector3.right * 5f);
            // With cooldown 0, the lord 5 units away starts its first pattern, the summon.
            lord.Cooldown = 0; lord.Tick(0.02f);
            Assert.Equal((1, "시체 소환"), (lord.Pattern, lord.ActionName));
            // While summoning, the lord is open and takes the full 100.
            float hp = lord.HP; lord.TakeHit(100f, true, p.Position);
            Assert.Equal(hp - 100f, lord.HP, 3);
            // 3.01 s finishes the summon, which brings in three ghouls marked Summoned.
            lord.Tick(3.01f);
            Assert.Equal(3, g.Enemies.Count(e => e.Summoned && e.Kind == EnemyKind.Ghoul));
            // 0.7 s later the open window has closed.
            lord.Tick(0.7f); hp = lord.HP; lord.TakeHit(100f, true, p.Position);
            Assert.Equal(hp - 30f, lord.HP, 3);                      // outside its open window the lord takes 30%
            lord.Cooldown = 0; lord.Tick(0.02f);
            Assert.Equal((2, "부패 브레스"), (lord.Pattern, lord.ActionName));
            // The breath lands within 1.1 s. Effects is ticked as well, so the poison reaches the
            // hero.
            lord.Tick(1.1f); g.Effects.Tick(0.02f);
            Assert.Equal(5f, p.PoisonRemaining);
        }

        [Fact] public void StageLocksArenasWakesGargoylesAtTheQuotaOpensTheGateAndTheBossPast117EndsInACleared()
        {
            // Enemies stay where the stage placed them. With the hero at x 41, one Playing frame
            // locks an arena.
            var g = Run(0, 0, park: false); g.Hero.transform.position = new Vector3(41, 0, 0); Progress(g);
            Assert.Equal(("골목 어귀", 32f), (g.LockedBy, g.Barrier));     // both arenas hold: the nearer exit wins
            // Killing everything west of x 35.5 frees the first arena. The next frames, with the
            // hero put back at x 41, let the lock pass to the square.
            foreach (var e in g.Enemies.Where(e => e.Position.x < 35.5f).ToArray()) e.Die();
            Progress(g); g.Hero.transform.position = new Vector3(41, 0, 0); Progress(g);
            Assert.Equal(("광장", 74f), (g.LockedBy, g.Barrier));
            foreach (var e in g.Enemies.ToArray()) e.Die();
            // Clearing the square does not open the gate yet. It calls two mini gargoyles first.
            Progress(g); var twins = g.Enemies.Where(e => e.Mini).ToArray();
            Assert.True(g.GargoylesSummoned && twins.Length == 2 && !g.GateOpened);
            // One twin is sent to x 100, out of the square, and the clock is set to 2 for the
            // stone turns.
            twins[1].transform.position = new Vector3(100, 0, 0); g.Now = 2; Progress(g);
            Assert.Equal((null, 75.8f), (g.LockedBy, g.Barrier));     // the twin left in the square is stone
            foreach (var t in twins) t.Die();
            // With both twins dead the gate opens, and the forecourt spawns its enemies past x 84.
            Progress(g);
            Assert.True(g.GateOpened && g.World.GateOpen);
            Assert.Equal(StageRules.Forecourt(Difficulty.Begin).Length, g.Enemies.Count(e => !e.Dead && e.Position.x > 84));
            foreach (var e in g.Enemies.ToArray()) e.Die();
            // At x 116.5 the boss has not started, but at 118 it has.
            Progress(g); g.Hero.transform.position = new Vector3(116.5f, 0, 0); Progress(g);
            Assert.Null(g.Boss);
            g.Hero.transform.position = new Vector3(118, 0, 0); Progress(g);
            Assert.True(g.BossStarted && g.Boss.Boss && g.Boss.Position.x > 130);
            // Once the boss fight starts, x is held between 116 and 148, so a point at x 100
            // clamps to 116.
            Assert.Equal((116f, 148f), (g.ClampPosition(new Vector3(100, 0, 0)).x, g.Barrier));
            // The boss's death ends in Victory and writes cleared into the save that Harness
            // captured.
            g.Boss.Die();
            Assert.Equal((GameMode.Victory, true), (g.Mode, JsonUtility.FromJson<SaveData>(Harness.Saved()).cleared));
            Assert.Empty(Harness.Errors);
        }

        [Fact] public void TNearThePriestOpensTheShopWhereArrowsAndEnterBuyAndEscLeaves()
        {
            var g = Harness.Boot("{\"introSeen\":true,\"autoSkip\":true}");
            // Four Enter presses, the last after a 0.4 s wait, take the game from boot into play.
            // The save JSON marks the intro as seen.
            Harness.Press("enter"); Harness.Press("enter"); Harness.Press("enter"); Harness.Seconds(0.4f); Harness.Press("enter");
            // T pressed away from the priest does nothing and leaves the game in Playing.
            Harness.Press("t");
            Assert.Equal(GameMode.Playing, g.Mode);
            // At (34, 0, 3), beside the priest, T opens the shop with 100 silver.
            g.Hero.transform.position = new Vector3(34f, 0f, 3f); Harness.Press("t");
            Assert.Equal((GameMode.Shop, 100), (g.Mode, g.Save.silver));
            // Down selects the second item, the potion, which costs 80 and leaves 20 silver.
            Harness.Press("down"); Harness.Press("enter");
            Assert.Equal((2, 20), (g.Hero.Potions, g.Save.silver));
            // With 20 silver a second potion cannot be bought, and the shortage notice is drawn on
            // screen.
            Harness.Press("enter");
            Assert.Equal(2, g.Hero.Potions);
            Assert.Contains("은화가 부족합니다.", Screen.Text);
            Harness.Press("escape");
            Assert.Equal(GameMode.Playing, g.Mode);
            Assert.Empty(Harness.Errors);
        }

        [Fact] public void ShopSellsAtItsPricesAndRefusesWithANoticeSpendingNothing()
        {
            // Skill level 0 lets all four unlock prices be bought in order.
            var g = Run(0); g.Save.skillLevels[0] = 0;
            Assert.False(g.Purchase(1));                             // not in the shop
            // 2660 silver is 260 for the first three items plus 2400 for the four unlocks, so
            // silver ends at 0.
            g.OpenShop(); g.Save.silver = 2660; g.Hero.HP = 10; g.Hero.Qi = 0;
            Assert.True(g.Purchase(0) && g.Purchase(1) && g.Purchase(2));
            Assert.Equal((g.Hero.MaxHP, 2, 100f, 2400), (g.Hero.HP, g.Hero.Potions, g.Hero.Qi, g.Save.silver));
            foreach (int price in new[] { 250, 450, 700, 1000 })    // the expected side is read before the purchase
                Assert.Equal((true, g.Save.silver - price, g.Hero.Spec.Skills[g.Hero.SkillLevel] + " 해금"), (g.Purchase(3), g.Save.silver, g.Notification));
            g.Save.silver = 5000; g.Hero.Potions = 3;
            // Items -1 and 4 are out of range, and a fifth unlock past level 4 is refused.
            Assert.False(g.Purchase(-1) || g.Purchase(4) || g.Purchase(3));
            var notices = new[] { (0, "이미 체력이 가득 찼습니다."), (1, "포션은 최대 3개까지 소지할 수 있습니다."), (2, "기가 가득 찼습니다.") };
            foreach (var (item, notice) in notices)
                Assert.Equal((false, notice), (g.Purchase(item), g.Notification));
            // 249 is one short of the first unlock price of 250.
            g.Save.skillLevels[0] = 0; g.Save.silver = 249;
            Assert.Equal((false, "은화가 부족합니다.", 249, 0), (g.Purchase(3), g.Notification, g.Save.silver, g.Hero.SkillLevel));
        }

        /// <summary>
        /// Per night: enemy health and incoming damage factors, silver after the first kill, the
        /// gate quota and the number of attack tokens.
        /// </summary>
        [Theory, InlineData(0, .7f, .5f, 13, 14, 2), InlineData(1, 1f, 1f, 10, 20, 2), InlineData(2, 1.5f, 2f, 7, 26, 3)]
        public void EachNightScalesEnemiesDamageSilverQuotaAndAttackTokens(int night, float health, float damage, int silver, int quota, int tokens)
        {
            var g = Run(0, night); var e = g.Enemies;
            // Nights 0 to 2 give 18, 24 and 30 enemies, and forecourts of 8, 11 and 13 (for night
            // 2, 8 + 3 + 2).
            Assert.Equal((18 + 6 * night, 8 + (night > 0 ? 3 : 0) + (night > 1 ? 2 : 0)), (e.Count, StageRules.Forecourt((Difficulty)night).Length));
            // Enemy 0 has 66 base HP, so night 0 gives 46.2 and night 2 gives 99.
            Assert.Equal(66f * health, e[0].MaxHP, 3);
            float hp = g.Hero.HP; g.Hero.TakeHit(20f, g.Hero.Position + Vector3.right);
            Assert.Equal(20f * damage, hp - g.Hero.HP, 3);
            e[6].Die();
            Assert.Equal((silver, 1, night == 0), (g.Save.silver, g.Kills, g.Rules.ShowTelegraphs));
            var r = g.Rules;
            // CanOpenGate needs the quota met, both middle counts at 0 and the last flag true.
            // Each refused call breaks exactly one of these.
            Assert.True(r.CanOpenGate(quota, 0, 0, true));
            Assert.False(r.CanOpenGate(quota - 1, 0, 0, true) || r.CanOpenGate(quota, 1, 0, true) || r.CanOpenGate(quota, 0, 1, true) || r.CanOpenGate(quota, 0, 0, false));
            var waiting = e[tokens + 1];
            // Each of the first enemies takes a token. Asking again while holding one still
            // succeeds.
            for (int i = 0; i < tokens; i++) Assert.True(g.Acquire(e[i]) && g.Acquire(e[i]));
            // The waiting enemy is in reach with no cooldown, so only the lack of a token stops
            // its wind-up.
            waiting.transform.position = g.Hero.Position + Vector3.right * 2f; waiting.Cooldown = 0; waiting.Tick(0.02f);
            Assert.Equal((false, 0f), (waiting.HasToken, waiting.Windup));   // every token is out: it waits
            // Hitting a holder frees its token, and the waiting enemy takes it on its next tick.
            e[0].TakeHit(1f, false, g.Hero.Position); waiting.Tick(0.02f);
            Assert.True(waiting.Windup > 0 && waiting.HasToken);              // a hit frees the token
            // A holder's death also frees its token.
            e[1].Die(); Assert.True(g.Acquire(e[tokens]));
            // Opening the shop hands every token back.
            g.OpenShop(); Assert.Equal(0, g.ActiveTokens);
        }

        [Fact] public void CheckpointRestoresTheEncounterAsItWasSaved()
        {
            // Enemy 8 is the skeleton, and a lethal heavy hit from behind starts its rebuild
            // before the save.
            var g = Run(0, 0, park: false); var skeleton = g.Enemies[8];
            skeleton.TakeHit(999f, true, skeleton.Position + Vector3.left);
            foreach (var e in g.Enemies.Where(e => e.Position.x < 30).ToArray()) e.Die();
            // Walking to x 33 and running one frame reaches the checkpoint, which saves the
            // encounter.
            g.Hero.transform.position = new Vector3(33, 0, 0); Progress(g);
            Assert.Equal("성유물 안식처", g.CheckpointName);
            int silver = g.Save.silver;
            // These changes come after the save: a kill, 500 silver, no potions and 1 HP. The
            // restart must undo all of them.
            g.Enemies[9].Die(); g.Save.silver += 500; g.Hero.Potions = 0; g.Hero.HP = 1;
            g.RestartCheckpoint();
            var h = g.Hero;
            // The hero returns at (34, 0, 1) with full HP, one potion and the kills and silver
            // held at the save.
            Assert.Equal((new Vector3(34, 0, 1), 7, silver, 1, h.MaxHP, true), (h.Position, g.Kills, g.Save.silver, h.Potions, h.HP, g.RelicReceived));
            Assert.Equal((7, false), (g.Enemies.Count(e => e.Dead && !e.gameObject.activeSelf), g.Enemies[9].Dead));
            skeleton = g.Enemies[8];
            Assert.True(skeleton.Rebuilt && skeleton.Resurrection > 0);
            skeleton.Tick(2.05f); skeleton.TakeHit(999f, true, skeleton.Position + Vector3.left);
            Assert.True(skeleton.Dead);                              // rebuilt before the save, so it stays down
            Assert.Empty(Harness.Errors);
        }
    }
}
