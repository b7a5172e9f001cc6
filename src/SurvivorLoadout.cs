using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SubSkillsDisplay
{
    // A survivor's skill slots and which variant each selects, either from a loadout against the
    // body prefab or from a running body.
    internal sealed class SurvivorLoadout
    {
        internal readonly BodyIndex bodyIndex;
        internal readonly GameObject body;
        internal readonly SkillLocator skillLocator;
        internal readonly GenericSkill[] slots;
        // Which SkillSlot kind each slot plays, resolved against the body prefab's SkillLocator
        // when its slots line up with these, else against this body's; SkillSlot.None when
        // neither resolves.
        private readonly SkillSlot[] kinds;
        /// <summary>
        /// Given a slot's index in slots and the slot, the skill this loadout picks there, or null.
        /// </summary>
        private readonly Func<int, GenericSkill, SkillDef> pickedSkill;
        private readonly UserProfile profile;

        private SurvivorLoadout(BodyIndex bodyIndex, GameObject body, GenericSkill[] slots,
                                Func<int, GenericSkill, SkillDef> pickedSkill, UserProfile profile)
        {
            this.bodyIndex = bodyIndex;
            this.body = body;
            this.slots = slots ?? Array.Empty<GenericSkill>();
            this.pickedSkill = pickedSkill;
            this.profile = profile;
            skillLocator = body ? body.GetComponent<SkillLocator>() : null;
            GenericSkill[] prefabSlots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
            GameObject prefab = BodyCatalog.GetBodyPrefab(bodyIndex);
            SkillLocator prefabLocator = prefab ? prefab.GetComponent<SkillLocator>() : null;
            // The prefab's kinds are only trusted when its slot count matches these slots, so
            // indices line up one to one.
            bool resolved = prefabLocator && prefabSlots != null && prefabSlots.Length == this.slots.Length;
            kinds = new SkillSlot[this.slots.Length];
            for (int i = 0; i < kinds.Length; i++)
            {
                kinds[i] = resolved ? prefabLocator.FindSkillSlot(prefabSlots[i])
                                    : skillLocator ? skillLocator.FindSkillSlot(this.slots[i]) : SkillSlot.None;
            }
        }

        internal static SurvivorLoadout FromLoadout(BodyIndex bodyIndex, Loadout loadout, UserProfile profile) =>
            new SurvivorLoadout(bodyIndex, BodyCatalog.GetBodyPrefab(bodyIndex),
                BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex), (index, slot) =>
                {
                    uint variant = loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, index);
                    SkillFamily.Variant[] variants = slot.skillFamily.variants;
                    // An out-of-range stored variant gives null rather than throwing; the ulong
                    // casts also keep a large uint from wrapping to a negative index.
                    return (ulong)variant >= (ulong)variants.Length ? null : variants[variant].skillDef;
                }, profile);

        // One body's slots, from its skill locator or else its GenericSkill components, with each
        // slot's base skill as the selection.
        internal static SurvivorLoadout FromBody(CharacterBody body, UserProfile profile)
        {
            SkillLocator locator = body.skillLocator;
            GenericSkill[] slots = locator && locator.allSkills != null ? locator.allSkills : body.GetComponents<GenericSkill>();
            // A running body reports each slot's base skill, not any override active at the
            // moment.
            return new SurvivorLoadout(body.bodyIndex, body.gameObject, slots, (index, slot) => slot.baseSkill, profile);
        }

        internal bool IsValid => body && skillLocator;

        // A component on the body.
        internal T GetComponent<T>() where T : Component => body.GetComponent<T>();

        // A skill's slot kind under this loadout, SkillSlot.None when it isn't one of its slots.
        internal SkillSlot KindOf(GenericSkill slot)
        {
            int index = Array.IndexOf(slots, slot);
            return index < 0 ? SkillSlot.None : kinds[index];
        }

        internal GenericSkill SlotOf(SkillSlot kind)
        {
            int index = Array.IndexOf(kinds, kind);
            // Only the first slot of a kind is returned when several share it; unresolved kinds
            // never match a slot.
            return kind == SkillSlot.None || index < 0 ? null : slots[index];
        }

        // A slot's skill as the loadout selects it, null for a slot not in this loadout or
        // without a skill family.
        internal SkillDef Selected(GenericSkill slot)
        {
            int index = Array.IndexOf(slots, slot);
            return index < 0 || !slot.skillFamily ? null : pickedSkill(index, slot);
        }

        /// <summary>
        /// A kind with no slot gives null, and Selected then returns null for it.
        /// </summary>
        internal SkillDef Selected(SkillSlot kind) => Selected(SlotOf(kind));

        // A slot's variants: the skill, whether the loadout selects it and whether the profile
        // has the skill's unlockable.
        internal IEnumerable<(SkillDef skillDef, bool inLoadout, bool unlocked)> Variants(GenericSkill slot)
        {
            if (!slot || !slot.skillFamily)
            {
                yield break;
            }

            SkillDef selected = Selected(slot);
            foreach (SkillFamily.Variant variant in slot.skillFamily.variants)
            {
                if (variant.skillDef)
                {
                    yield return (variant.skillDef, variant.skillDef == selected, IsUnlocked(variant));
                }
            }
        }

        // Whether the profile has one of the slot's variants, by skillName.
        internal bool IsUnlocked(SkillSlot kind, string skillName)
        {
            GenericSkill slot = SlotOf(kind);
            if (!slot || !slot.skillFamily)
            {
                return false;
            }

            foreach (SkillFamily.Variant variant in slot.skillFamily.variants)
            {
                if (variant.skillDef && variant.skillDef.skillName == skillName && IsUnlocked(variant))
                {
                    return true;
                }
            }

            return false;
        }

        // Unlocked when there is no profile, no unlockable, or the profile has it.
        private bool IsUnlocked(SkillFamily.Variant variant) =>
            profile == null || !variant.unlockableDef || profile.HasUnlockable(variant.unlockableDef);
    }
}
