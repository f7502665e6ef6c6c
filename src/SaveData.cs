/*
 * Keeps player progress and settings as one JSON string in PlayerPrefs. It repairs out-of-range
 * values on load and can build copies that keep preferences across a reset.
 */
using System;
using UnityEngine;

namespace Jalrotec
{
    [Serializable] public class SaveData
    {
        public int version = 1;
        public int silver;
        public bool introSeen;
        public bool cleared;
        /// <summary>
        /// One level per fighter, each kept between 0 and 4 to match the three fighters and the
        /// four SkillPrices tiers.
        /// </summary>
        public int[] skillLevels = new int[3];
        public float volume = .65f;
        public bool autoSkip;
        public Difficulty difficulty;

        public static SaveData Read()
        {
            try
            {
                var data = JsonUtility.FromJson<SaveData>(PlayerPrefs.GetString("jalrotec.save.v1", "{}"));
                if (data == null) return new SaveData();
                // An array of the wrong length is replaced rather than resized, so every level
                // restarts at 0.
                if (data.skillLevels == null || data.skillLevels.Length != 3) data.skillLevels = new int[3];
                data.silver = Mathf.Max(0, data.silver);
                for (int i = 0; i < 3; i++) data.skillLevels[i] = Mathf.Clamp(data.skillLevels[i], 0, 4);
                data.volume = Mathf.Clamp01(data.volume);
                // The stored difficulty is passed through StageRules.For and replaced by the
                // Difficulty it returns.
                data.difficulty = StageRules.For(data.difficulty).Difficulty;
                return data;
            }
            catch { return new SaveData(); }
        }
        public void Write()
        {
            PlayerPrefs.SetString("jalrotec.save.v1", JsonUtility.ToJson(this));
            PlayerPrefs.Save();
        }
        public void ResetRunEconomy()
        {
            silver = 0;
            skillLevels = new int[GameData.Fighters.Length];
        }
        public SaveData Copy() => JsonUtility.FromJson<SaveData>(JsonUtility.ToJson(this));
        public SaveData WithPreferencesFrom(SaveData current)
        {
            var next = Copy();
            next.volume = current.volume;
            next.autoSkip = current.autoSkip;
            // The OR keeps the intro marked as seen once either save has seen it. Silver, levels
            // and the cleared flag still come from this instance.
            next.introSeen |= current.introSeen;
            return next;
        }
    }
}
