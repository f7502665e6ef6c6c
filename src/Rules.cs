/*
 * Supplies per-stance display values and per-difficulty tuning, arena spans and enemy layouts for
 * the stage. StageRules.For picks a DifficultyRules row from a fixed table by the enum's integer
 * value. Placements and Forecourt pass their argument through For first, so the extras they add
 * follow the same fallback. DifficultyRules scales silver rewards and decides when the gate may
 * open.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalrotec
{
    public static class Stances
    {
        /// <summary>
        /// Any stance other than Soft or Hard falls through to the third value, here and in Answer
        /// and Tint.
        /// </summary>
        public static string Mark(this Stance s)=>s==Stance.Soft?"柔":s==Stance.Hard?"剛":"快";
        public static string Answer(this Stance s)=>s==Stance.Soft?"강공격으로 깨세요":s==Stance.Hard?"피하세요":"막으세요";
        public static Color Tint(this Stance s)=>s==Stance.Soft?new Color(.38f,.62f,.96f):s==Stance.Hard?new Color(.95f,.27f,.18f):new Color(.96f,.8f,.28f);
    }

    public sealed class DifficultyRules
    {
        public readonly Difficulty Difficulty;
        public readonly string Description;
        public readonly float EnemyHealthScale;
        public readonly float EnemyDamageScale;
        public readonly float SilverScale;
        public readonly int KillThreshold;
        public readonly int AttackTokens;
        /// <summary>
        /// Derived from the difficulty rather than stored, so only Begin shows telegraphs.
        /// </summary>
        public bool ShowTelegraphs=>Difficulty==Difficulty.Begin;
        internal DifficultyRules(Difficulty difficulty,string description,float health,float damage,float silver,int threshold,int tokens)
        {
            Difficulty=difficulty;Description=description;EnemyHealthScale=health;EnemyDamageScale=damage;
            SilverScale=silver;KillThreshold=threshold;AttackTokens=tokens;
        }
        /// <summary>
        /// The float scale is widened to double before rounding, so exact halves are rare: on
        /// Begin, 1.3f is about 1.29999995, and 5 silver gives 6.4999998, which rounds to 6 rather
        /// than 7.
        /// </summary>
        public int Silver(int amount)=>(int)Math.Round(amount*(double)SilverScale,MidpointRounding.ToEven);
        /// <summary>
        /// All four conditions must hold. On Normal, 20 kills with one regular still alive keeps
        /// the gate shut.
        /// </summary>
        public bool CanOpenGate(int kills,int liveRegulars,int liveGargoyles,bool summoned)=>kills>=KillThreshold&&liveRegulars==0&&liveGargoyles==0&&summoned;
    }

    public readonly struct EnemyPlacement
    {
        public readonly EnemyKind Kind;public readonly float X,Z;
        public EnemyPlacement(EnemyKind kind,float x,float z){Kind=kind;X=x;Z=z;}
    }
    public readonly struct ArenaLock
    {
        public readonly float Entry,Exit;public readonly string Name;
        public ArenaLock(float entry,float exit,string name){Entry=entry;Exit=exit;Name=name;}
    }

    public static class StageRules
    {
        /// <summary>
        /// Rows must stay in enum order because For indexes by (int)difficulty. The numeric columns
        /// are health scale, damage scale, silver scale, kill threshold and attack tokens.
        /// </summary>
        static readonly DifficultyRules[] rules =
        {
            new DifficultyRules(Difficulty.Begin,"피해 50% · 적 체력 70% · 붉은 공격 예고 · 은화 130%",.7f,.5f,1.3f,14,2),
            new DifficultyRules(Difficulty.Normal,"표준 전투 · 동시 공격 2명 · 적의 동작을 읽고 회피",1,1,1,20,2),
            new DifficultyRules(Difficulty.Hell,"피해 200% · 협공 3명 · 추가 적 배치 · 은화 70%",1.5f,2,.7f,26,3)
        };
        /// <summary>
        /// Entry and exit values along the stage's X axis for the three locked arenas.
        /// </summary>
        public static readonly ArenaLock[] Arenas={new ArenaLock(7,32,"골목 어귀"),new ArenaLock(40,74,"광장"),new ArenaLock(84,110,"대성당 앞뜰")};
        /// <summary>
        /// Any out-of-range enum value gets the Begin row at index 0.
        /// </summary>
        public static DifficultyRules For(Difficulty difficulty)=>rules[(int)difficulty>=0&&(int)difficulty<rules.Length?(int)difficulty:0];

        /// <summary>
        /// Builds 18 base enemies, then adds 6 more on Normal and 12 more on Hell, for 18, 24 and
        /// 30 in total.
        /// </summary>
        public static EnemyPlacement[] Placements(Difficulty difficulty)
        {
            var list=new List<EnemyPlacement>();
            float[] positions={9,12,15,18,22,25,28,40,43,46,49,52,55,58,61,64,67,70};
            // i%3 cycles through 0, 1 and 2, giving lanes Z = -2.6, 0 and 2.6, and kind 1 only on
            // the third lane. For example, i=2 at X=15 gives kind 1 at Z=2.6.
            for(int i=0;i<positions.Length;i++)list.Add(new EnemyPlacement((EnemyKind)(i%3==2?1:0),positions[i],(i%3-1)*2.6f));
            // Normalising here makes unknown values behave as Begin and get no extras.
            difficulty=For(difficulty).Difficulty;
            if(difficulty!=Difficulty.Begin)
            {
                list.Add(new EnemyPlacement(EnemyKind.Ghoul,16,4.2f));list.Add(new EnemyPlacement(EnemyKind.Skeleton,26,-4.2f));
                list.Add(new EnemyPlacement(EnemyKind.Ghoul,42,-4.2f));list.Add(new EnemyPlacement(EnemyKind.Skeleton,51,4.2f));
                list.Add(new EnemyPlacement(EnemyKind.Ghoul,60,-4.2f));list.Add(new EnemyPlacement(EnemyKind.Skeleton,69,4.2f));
            }
            if(difficulty==Difficulty.Hell)
            {
                list.Add(new EnemyPlacement(EnemyKind.Skeleton,13,4.2f));list.Add(new EnemyPlacement(EnemyKind.Ghoul,23,-4.2f));
                list.Add(new EnemyPlacement(EnemyKind.Skeleton,45,4.2f));list.Add(new EnemyPlacement(EnemyKind.Ghoul,54,-4.2f));
                list.Add(new EnemyPlacement(EnemyKind.Skeleton,63,4.2f));list.Add(new EnemyPlacement(EnemyKind.Ghoul,71,-4.2f));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Same pattern as Placements for the cathedral forecourt: 8 base enemies on lanes of ±2.9,
        /// with 3 added on Normal and 2 more on Hell, giving 8, 11 or 13.
        /// </summary>
        public static EnemyPlacement[] Forecourt(Difficulty difficulty)
        {
            var list=new List<EnemyPlacement>();
            float[] positions={86,89,92,95,98,101,104,107};
            for(int i=0;i<positions.Length;i++)list.Add(new EnemyPlacement((EnemyKind)(i%3==2?1:0),positions[i],(i%3-1)*2.9f));
            difficulty=For(difficulty).Difficulty;
            if(difficulty!=Difficulty.Begin)
            {
                list.Add(new EnemyPlacement(EnemyKind.Ghoul,88,4.4f));list.Add(new EnemyPlacement(EnemyKind.Skeleton,99,-4.4f));
                list.Add(new EnemyPlacement(EnemyKind.Ghoul,106,4.4f));
            }
            if(difficulty==Difficulty.Hell)
            {
                list.Add(new EnemyPlacement(EnemyKind.Skeleton,91,-4.4f));list.Add(new EnemyPlacement(EnemyKind.Ghoul,103,4.4f));
            }
            return list.ToArray();
        }
    }
}
