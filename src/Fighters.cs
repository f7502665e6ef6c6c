/*
 * Holds the fixed game content as static tables: three fighter specs, a per-level skill price
 * table with a purchase check, five prologue pages with matching titles, a victory narration and
 * one closing line per fighter. The arrays line up by index. Each fighter's Skills has four
 * entries, as SkillPrices does, and PrologueTitles pairs with Prologue page by page. Callers read
 * these tables by index.
 */
using System;
using UnityEngine;

namespace Jalrotec
{
    /// <summary>
    /// A plain record of one fighter's display text and combat tuning, with public fields so Unity
    /// can serialize it.
    /// </summary>
    [Serializable]
    public class FighterSpec
    {
        public string Name;
        public string Discipline;
        public string Model;
        public string Description;
        public string Weapon;
        public string Mark;
        public string Profile;
        public string Strength;
        public string Weakness;
        /// <summary>
        /// Four names per fighter, one for each purchase tier in SkillPrices.
        /// </summary>
        public string[] Skills;
        public float Health;
        public float Speed;
        public float Reach;
        public float Damage;
        /// <summary>
        /// Built with the three-channel Color constructor, so alpha is 1.
        /// </summary>
        public Color Color;
    }

    public static class GameData
    {
        public const int WelcomeSilver = 100;
        /// <summary>
        /// The price of the next purchase, indexed by the current level: level 0 pays 250 and level
        /// 3 pays 1000. With four entries, level 4 is the cap.
        /// </summary>
        public static readonly int[] SkillPrices = { 250, 450, 700, 1000 };

        /// <summary>
        /// This order sets each fighter's index, which FinalLines and any per-fighter array such as
        /// saved skill levels must follow.
        /// </summary>
        public static readonly FighterSpec[] Fighters =
        {
            new FighterSpec
            {
                Name = "한도훈", Discipline = "검도", Model = "DohunKendo",
                Description = "머리치기와 가로베기 · 긴 리치 · 견고한 막기",
                Weapon = "성수로 축복한 목검", Mark = "劍道",
                Profile = "시범단 단장, 35세. 말수가 적고 누구에게나 존댓말을 쓴다.\n백 년 전 봉인에 참여한 무도가의 직계 후손이다.",
                Strength = "머리치기 후 넓은 가로베기 · 긴 리치 · 견고한 막기",
                Weakness = "느린 공격 회수 · 느린 이동",
                Health = 120, Speed = 5.4f, Reach = 3.2f, Damage = 19,
                Color = new Color(0.32f,0.65f,0.79f),
                Skills = new[] { "발도", "흘리기", "목검 강화", "일섬" }
            },
            new FighterSpec
            {
                Name = "유세아", Discipline = "태권도", Model = "SeaTaekwondo",
                Description = "빠른 발놀림 · 회전 공격 · 공중 연격",
                Weapon = "성인 유해를 감은 각반", Mark = "跆拳道",
                Profile = "시범단 최연소, 24세. 겁이 없고 말이 빠르다.\n괴물을 보고도 가장 먼저 달려드는 쪽이다.",
                Strength = "빠른 이동 · 삼단 공중차기 · 방향 조절 활공",
                Weakness = "세 사람 중 가장 낮은 체력",
                Health = 95, Speed = 6.9f, Reach = 2.6f, Damage = 20,
                Color = new Color(0.8f,0.67f,0.39f),
                Skills = new[] { "나래차기", "삼단 공중차기", "활공", "회전 연격" }
            },
            new FighterSpec
            {
                Name = "정한석", Discipline = "복싱", Model = "HanseokBoxer",
                Description = "짧은 거리 · 강한 주먹 · 돌진 훅",
                Weapon = "은을 녹여 만든 글러브", Mark = "拳鬪",
                Profile = "은퇴한 전 동양 챔피언, 41세. 현재는 체육관 관장.\n무뚝뚝하고 현실적이며 상황 판단이 가장 빠르다.",
                Strength = "근거리 폭딜 · 강한 대시 공격 · 보스전 강세",
                Weakness = "짧은 리치 · 다수에 포위되면 취약",
                Health = 150, Speed = 5.9f, Reach = 2.1f, Damage = 27,
                Color = new Color(0.78f,0.38f,0.3f),
                Skills = new[] { "보디 블로", "위빙 카운터", "콤보 차지", "러시" }
            }
        };

        /// <summary>
        /// Five titles, one for the Prologue page at the same index.
        /// </summary>
        public static readonly string[] PrologueTitles = { "백 년 전", "도착", "의식", "봉인 해제", "첫 접촉" };
        public static readonly string[] Prologue =
        {
            "백 년 전, 세 명의 무도가가 이 관에 못을 박았다.\n그들은 자신이 무엇을 가두었는지 끝내 알지 못했다.",
            "백 년이 지나고, 세 사람이 이 도시에 초대되었다.\n국제 무도 교류전. 카르파티아 산맥 아래의 옛 도시.\n셋을 태운 버스가 해가 진 뒤에야 산길을 내려왔다.",
            "같은 시각, 대성당. 촛불과 후드 차림의 사람들.\n바닥에 놓인 관을 감은 사슬이 하나씩 끊어진다.\n얼굴 없는 사내가 관 위에 손을 얹는다.",
            "달이 붉게 먹힌다.\n오늘 밤, 못은 스스로 빠져나온다.\n가로등이 차례로 꺼지고, 버스 창밖이 안개에 지워진다.",
            "버스가 급정거한다. 안개가 발목까지 차 있다.\n거리 끝에서 무언가 절뚝이며 다가온다.\n가로등 아래로 들어서는 순간, 그것은 사람이 아니었다."
        };

        public const string VictoryNarration = "좀비 로드가 무너지고, 대성당에 정적이 돌아왔다.\n신부의 기록은 네 개의 사슬을 가리킨다.\n세 사람은 서로 다른 길로 발걸음을 옮긴다.";
        /// <summary>
        /// One line per fighter, in the order of Fighters. Keep the count equal to
        /// Fighters.Length.
        /// </summary>
        public static readonly string[] FinalLines =
        {
            "관은 열렸지만, 그는 아직 온전하지 못합니다.",
            "아직 끝난 게 아니야. 둘 다 무사해야 해.",
            "날이 밝기 전에 끝내자. 아직 할 일이 남았어."
        };

        /// <summary>
        /// The range check runs before the price lookup, so a negative level or a maxed level of 4
        /// returns false instead of throwing. Example: with 500 silver, level 1 needs 450 and
        /// returns true, while level 2 needs 700 and returns false.
        /// </summary>
        public static bool CanBuySkill(int silver, int level) => level >= 0 && level < SkillPrices.Length && silver >= SkillPrices[level];
    }
}
