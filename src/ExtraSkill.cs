using RoR2;
using RoR2.Skills;

namespace SubSkillsDisplay
{
    // An extra skill the selected character has, shown in the skill strip
    // either on one of the usual slot lines or as an extra line.
    internal readonly struct ExtraSkill
    {
        // The skill this extra occupies or adds.
        internal readonly SkillDef skill;

        // The slot it uses if it occupies one of the usual 4 lines, or
        // SkillSlot.None when it is displayed as an extra line.
        internal readonly SkillSlot slot;

        // Line token for extras displayed as an extra line.
        internal readonly string lineToken;

        // Token describing where this extra comes from.
        internal readonly string sourceToken;

        // Description token for this entry.
        internal readonly string descriptionToken;

        internal readonly bool inLoadout;

        internal readonly bool unlocked;

        // The base skill this entry replaces, if any.
        internal readonly SkillDef replaces;

        /// <summary>
        /// skill is read only when descriptionToken is null or empty, so a null skill throws
        /// NullReferenceException only in that case.
        /// </summary>
        internal ExtraSkill(SkillDef skill, SkillSlot slot,
                            string sourceToken, bool inLoadout, bool unlocked,
                            string descriptionToken = null,
                            string lineToken = null, SkillDef replaces = null)
        {
            this.replaces = replaces;
            this.skill = skill;
            this.slot = slot;
            // Line tokens are kept only for extra lines. LineKey then gives the slot name for a
            // usual slot, and the token or an empty string otherwise.
            this.lineToken = slot == SkillSlot.None ? lineToken : null;
            this.sourceToken = sourceToken;
            this.inLoadout = inLoadout;
            this.unlocked = unlocked;
            // Without an explicit token, fall back to the def's own.
            this.descriptionToken = string.IsNullOrEmpty(descriptionToken)
                ? skill.skillDescriptionToken : descriptionToken;
        }

        // The key that routes this entry's icon to the right line.
        internal string LineKey => slot == SkillSlot.None ? lineToken ?? string.Empty : slot.ToString();
    }
}
