using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EntityStates.VoidSurvivor.CorruptMode;
using RoR2;
using RoR2.Skills;

namespace SubSkillsDisplay
{
    // A skill that no slot row can show, and the row it is listed under.
    // slot is the row's SkillSlot, or -1 for a hidden loadout row; lineToken then names that row.
    internal readonly struct ExtraSkill
    {
        internal readonly RoR2.Skills.SkillDef skill;
        internal readonly SkillSlot slot;
        internal readonly string lineToken;
        internal readonly string sourceToken;
        internal readonly string descriptionToken;
        // In the survivor's current loadout.
        internal readonly bool inLoadout;
        // The player has unlocked the skill.
        internal readonly bool unlocked;

        // descriptionToken replaces the skill's own description, which also decides what
        // counts as a duplicate.
        internal ExtraSkill(RoR2.Skills.SkillDef skill, SkillSlot slot, string sourceToken, bool inLoadout, bool unlocked,
                            string descriptionToken = null, string lineToken = null)
        {
            this.skill = skill;
            this.slot = slot;
            // A hidden-row title only means something when there is no slot; for a slot row it is
            // dropped so LineKey falls back to the slot name.
            this.lineToken = slot == (SkillSlot)(-1) ? lineToken : null;
            this.sourceToken = sourceToken;
            this.inLoadout = inLoadout;
            this.unlocked = unlocked;
            // An empty override counts as none, so the skill's own description is kept.
            this.descriptionToken = string.IsNullOrEmpty(descriptionToken) ? skill.skillDescriptionToken : descriptionToken;
        }

        // The slot's name, or the hidden row's title token.
        internal string LineKey => slot == (SkillSlot)(-1) ? (lineToken ?? string.Empty) : slot.ToString();
    }

    // Finds the skills that no slot row shows: hidden loadout rows, Acolyte's forms, CHEF's
    // boosts, Void Fiend's corrupted skills and the overrides some entity states swap in while
    // they are active. The picker adds what it finds as rows of their own.
    internal static class ExtraSkillCatalog
    {
        // Whether the extra skills of modded survivors are looked up too.
        internal static bool includeModdedSurvivors = true;

        // A state that skills enter, and the skill overrides it leads to.
        sealed class StateRule
        {
            internal readonly Type parentState;
            private readonly Func<IEnumerable<(SkillSlot, RoR2.Skills.SkillDef)>> resolve;
            private (SkillSlot, RoR2.Skills.SkillDef)[] extras;

            internal StateRule(Type parentState, Func<IEnumerable<(SkillSlot, RoR2.Skills.SkillDef)>> resolve)
            {
                this.parentState = parentState;
                this.resolve = resolve;
            }

            // Resolved the first time it is asked for rather than when this class is set up.
            internal (SkillSlot, RoR2.Skills.SkillDef)[] Extras =>
                extras ?? (extras = resolve().Where(extra => extra.Item2).ToArray());
        }

        static readonly StateRule[] stateRules = {
            new StateRule(typeof(EntityStates.Railgunner.Scope.WindUpScopeHeavy),
                () => ScopeShots<EntityStates.Railgunner.Scope.ActiveScopeHeavy>()),
            new StateRule(typeof(EntityStates.Railgunner.Scope.WindUpScopeLight),
                () => ScopeShots<EntityStates.Railgunner.Scope.ActiveScopeLight>()),
            new StateRule(typeof(EntityStates.Railgunner.Weapon.ChargeSnipeSuper), () => new[] {
                (SkillSlot.Primary, Configured<EntityStates.Railgunner.Backpack.ChargedSuper>().primaryOverride),
            }),
            new StateRule(typeof(EntityStates.Railgunner.Weapon.ChargeSnipeCryo), () => new[] {
                (SkillSlot.Primary, Configured<EntityStates.Railgunner.Backpack.ChargedCryo>().primaryOverride),
            }),
            new StateRule(typeof(EntityStates.Drifter.AimRepossess), () => {
                var bag = Configured<EntityStates.Drifter.Bag.BaggedObject>();
                return new[] {
                    (SkillSlot.Primary, bag.primaryOverride),
                    (SkillSlot.Utility, bag.utilityOverride),
                };
            }),
            new StateRule(typeof(EntityStates.Drifter.ChargeTornadoSlam), () => new[] {
                (SkillSlot.Primary, Configured<EntityStates.Drifter.TornadoSlam>().primaryOverride),
            }),
        };

        internal static List<ExtraSkill> For(SurvivorLoadout body, bool includeOtherLoadouts)
        {
            var found = new List<ExtraSkill>();
            // An invalid body yields an empty list without reading any source.
            if (!body.IsValid) return found;

            Collect("hidden loadout rows", () => AddHiddenSlots(body, found));
            Collect("Acolyte forms", () => AddAcolyteForms(body, found));
            Collect("CHEF boosts", () => AddChefBoosts(body, found));
            Collect("Void Fiend corruption", () => AddCorruptedSkills(body, found));
            foreach (StateRule rule in stateRules)
                Collect(rule.parentState.Name, () => AddForState(body, rule.parentState, rule.Extras, null, found));
            // Runs last, so a modded survivor's entries follow the built-in ones when duplicates
            // are dropped.
            if (includeModdedSurvivors) Collect("modded survivors", () => ModdedExtraSkills.Add(body, found));

            // A skill that is already a visible row's choice is shown there already.
            var choices = new HashSet<(string, string)>();
            // Only visible rows count here; skills in hidden rows are exactly what the list is
            // for.
            foreach (GenericSkill slot in body.slots)
                if (!slot.hideInCharacterSelect)
                    foreach ((RoR2.Skills.SkillDef skill, bool _, bool _) in body.Variants(slot))
                        choices.Add((skill.skillNameToken, skill.skillDescriptionToken));

            // Must stay a fresh set per call: Add returns false for a repeat, so only the first
            // entry with a given row, name and description is kept.
            var listed = new HashSet<(string, string, string)>();
            return found
                .Where(extra => extra.unlocked && (extra.inLoadout || includeOtherLoadouts))
                .Where(extra => !choices.Contains((extra.skill.skillNameToken, extra.descriptionToken)))
                .Where(extra => listed.Add((extra.LineKey, extra.skill.skillNameToken, extra.descriptionToken)))
                .ToList();
        }

        internal static void LogAll(UserProfile profile)
        {
            // The pooled loadout has to go back to the pool even if a survivor throws, hence the
            // finally.
            Loadout loadout = Loadout.RequestInstance();
            try {
                var sb = new StringBuilder("Extra skills per unlocked survivor (all unlocked loadouts):");
                foreach (SurvivorDef survivor in SurvivorCatalog.orderedSurvivorDefs) {
                    if (!SurvivorCatalog.SurvivorIsUnlockedOnThisClient(survivor.survivorIndex)) continue;
                    List<ExtraSkill> found = For(SurvivorLoadout.FromLoadout(
                        SurvivorCatalog.GetBodyIndexFromSurvivorIndex(survivor.survivorIndex), loadout, profile), true);
                    // Survivors with nothing extra are left out of the log entirely.
                    if (found.Count == 0) continue;
                    sb.Append("\n  ").Append(Language.GetString(survivor.displayNameToken)).Append(": ");
                    sb.Append(string.Join(", ", found.Select(extra =>
                        extra.LineKey + ": " + Language.GetString(extra.skill.skillNameToken) +
                        " [" + extra.skill.skillName + "] (" + Language.GetString(extra.sourceToken ?? "") + ")")));
                }
                Log.Info(sb.ToString());
            }
            finally { Loadout.ReturnInstance(loadout); }
        }

        static void AddHiddenSlots(SurvivorLoadout body, List<ExtraSkill> found)
        {
            CaptainSupplyDropController supplyDropController = body.GetComponent<CaptainSupplyDropController>();
            AcolyteFormController acolyteFormController = body.GetComponent<AcolyteFormController>();
            // Acolyte's form row is listed with its forms instead.
            foreach (GenericSkill slot in body.slots.Where(slot => slot.hideInCharacterSelect)) {
                // Skipped here because AddAcolyteForms lists this row as the Special forms.
                if (acolyteFormController && slot == acolyteFormController.transformSkillSlot) continue;

                // A supply drop is listed under a slot row, with the skill that prepares it as its source.
                SkillSlot rowSlot = (SkillSlot)(-1);
                string dropSource = null;
                if (supplyDropController && (slot == supplyDropController.supplyDrop1Skill ||
                                             slot == supplyDropController.supplyDrop2Skill)) {
                    // The first drop slot goes under Primary and the second under Secondary.
                    rowSlot = slot == supplyDropController.supplyDrop1Skill ? SkillSlot.Primary : SkillSlot.Secondary;
                    dropSource = body.Selected(supplyDropController.prepSupplyDropSkill)?.skillNameToken;
                }

                // An empty title is turned into null so LineKey becomes an empty string rather
                // than a blank token.
                string line = string.IsNullOrEmpty(slot.loadoutTitleToken) ? null : slot.loadoutTitleToken;
                foreach ((RoR2.Skills.SkillDef skill, bool inLoadout, bool unlocked) in body.Variants(slot))
                    found.Add(new ExtraSkill(skill, rowSlot, dropSource, inLoadout, unlocked, lineToken: line));
            }
        }

        static void AddAcolyteForms(SurvivorLoadout body, List<ExtraSkill> found)
        {
            AcolyteBodySwapController bodySwap = body.GetComponent<AcolyteBodySwapController>();
            if (!bodySwap) return;

            AcolyteFormController form = body.GetComponent<AcolyteFormController>();
            GenericSkill formSlot = form ? form.transformSkillSlot : null;
            // formSlot is dereferenced below, so this source throws when the form controller is
            // missing; Collect then skips only the Acolyte rows.
            foreach ((RoR2.Skills.SkillDef skill, bool inLoadout, bool unlocked) in body.Variants(formSlot))
                found.Add(new ExtraSkill(skill, SkillSlot.Special, formSlot.loadoutTitleToken, inLoadout, unlocked));

            var overrides = new List<(SkillSlot, RoR2.Skills.SkillDef)>{
                (SkillSlot.Primary, bodySwap.primarySkillOverride),
                (SkillSlot.Secondary, bodySwap.secondarySkillOverride),
                (SkillSlot.Utility, bodySwap.utilitySkillOverride),
                (SkillSlot.Special, bodySwap.specialSkillOverride),
            };
            // Each reaper override goes under the slot kind of the skill it replaces, not a fixed
            // slot.
            overrides.AddRange(bodySwap.reaperProjectileSkillOverrides.Select(projectileOverride =>
                (body.KindOf(projectileOverride.skill), projectileOverride.skillOverride)));
            // Every source in this call names the swapped body rather than the variant that enters
            // the swap.
            AddForState(body, typeof(EntityStates.Acolyte.EnterBodySwap), overrides, bodySwap.baseNameToken, found);

            // The projectile overrides, listed under the slot of the skill they replace.
            foreach (AcolyteBodySwapController.ProjectileSkillOverrideData projectileOverride in bodySwap.acolyteProjectileSkillOverrides) {
                // Both ends are needed: one gives the listed skill, the other the row and source.
                if (!projectileOverride.skillOverride || !projectileOverride.skill) continue;
                found.Add(new ExtraSkill(projectileOverride.skillOverride, body.KindOf(projectileOverride.skill),
                    body.Selected(projectileOverride.skill)?.skillNameToken, true, true));
            }
        }

        static void AddChefBoosts(SurvivorLoadout body, List<ExtraSkill> found)
        {
            ChefController chef = body.GetComponent<ChefController>();
            if (!chef) return;

            var boosts = new[] {
                (SkillSlot.Primary, chef.primarySkillOverrideDef),
                (SkillSlot.Secondary, chef.secondarySkillOverrideDef),
                (SkillSlot.Secondary, chef.secondaryAltSkillOverrideDef),
                (SkillSlot.Utility, chef.utilitySkillOverrideDef),
                (SkillSlot.Utility, chef.utilityAltSkillOverrideDef),
            };
            // The boosts are listed under each variant that enters the boosting state.
            foreach (GenericSkill slot in body.slots) {
                foreach ((RoR2.Skills.SkillDef skill, bool inLoadout, bool unlocked) in body.Variants(slot)
                                                       .Where(variant => Enters(variant.skill, typeof(EntityStates.Chef.YesChef)))) {
                    foreach ((SkillSlot rowSlot, RoR2.Skills.SkillDef boost) in boosts) {
                        if (!boost) continue;
                        RoR2.Skills.SkillDef current = body.Selected(rowSlot);
                        // Compared by skillName, not by reference, to tell which boost goes with
                        // the selected skill.
                        bool active = current && current.skillName == boost.skillName;
                        bool boostUnlocked = body.IsUnlocked(rowSlot, boost.skillName);
                        // Both the boosting variant and the boost need to be picked and unlocked.
                        found.Add(new ExtraSkill(boost, rowSlot, skill.skillNameToken, inLoadout && active, unlocked && boostUnlocked));
                    }
                }
            }
        }

        // Void Fiend's corrupted skills, taken from the corrupt mode state's overrides.
        static void AddCorruptedSkills(SurvivorLoadout body, List<ExtraSkill> found)
        {
            if (!body.GetComponent<VoidSurvivorController>()) return;

            CorruptMode corruptMode = Configured<CorruptMode>();
            var corrupted = new[] {
                (SkillSlot.Primary, corruptMode.primaryOverrideSkillDef),
                (SkillSlot.Secondary, corruptMode.secondaryOverrideSkillDef),
                (SkillSlot.Utility, corruptMode.utilityOverrideSkillDef),
                (SkillSlot.Special, corruptMode.specialOverrideSkillDef),
            };
            // The selected skill of the first visible row that is no skill slot is the source.
            RoR2.Skills.SkillDef reader = body.slots
                .Where(slot => !slot.hideInCharacterSelect && body.KindOf(slot) == SkillSlot.None)
                .Select(body.Selected)
                .FirstOrDefault(skill => skill);
            foreach ((SkillSlot slot, RoR2.Skills.SkillDef skill) in corrupted) {
                if (!skill) continue;
                RoR2.Skills.SkillDef current = body.Selected(slot);
                // Where the selected skill shares the corrupted one's description, its first
                // non-keyword token is used as the description to tell them apart.
                string symptom = null;
                // Without a distinct description, the corrupted skill would be filtered out as a
                // copy of the visible choice.
                if (current && current.skillDescriptionToken == skill.skillDescriptionToken && current.keywordTokens != null)
                    symptom = current.keywordTokens.FirstOrDefault(token => !token.StartsWith("KEYWORD_", StringComparison.Ordinal));
                found.Add(new ExtraSkill(skill, slot,
                    reader ? reader.skillNameToken : null, true, true, symptom));
            }
        }

        static void AddForState(SurvivorLoadout body, Type parentState,
                                IEnumerable<(SkillSlot, RoR2.Skills.SkillDef)> extras, string sourceToken, List<ExtraSkill> found)
        {
            (SkillSlot, RoR2.Skills.SkillDef)[] resolved = extras.Where(extra => extra.Item2).ToArray();

            foreach (GenericSkill slot in body.slots) {
                foreach ((RoR2.Skills.SkillDef skill, bool inLoadout, bool unlocked)
                         in body.Variants(slot).Where(variant => Enters(variant.skill, parentState))) {
                    foreach ((SkillSlot rowSlot, RoR2.Skills.SkillDef extra) in resolved)
                        found.Add(new ExtraSkill(extra, rowSlot, sourceToken ?? skill.skillNameToken, inLoadout, unlocked));
                }
            }
        }

        // The primary a scope swaps in, and the reload's primary when that shot queues a reload.
        static IEnumerable<(SkillSlot, RoR2.Skills.SkillDef)> ScopeShots<TActiveScope>()
            where TActiveScope : EntityStates.Railgunner.Scope.BaseActive, new()
        {
            RoR2.Skills.SkillDef shot = Configured<TActiveScope>().primaryOverride;
            yield return (SkillSlot.Primary, shot);

            // Without a shot there is no state to check, so only the null entry is yielded, which
            // StateRule removes.
            var shotState = shot ? shot.activationState.stateType : null;
            if (shotState != null &&
                EntityStateCatalog.InstantiateState(shotState) is EntityStates.Railgunner.Weapon.BaseFireSnipe fireSnipe &&
                fireSnipe.queueReload)
                yield return (SkillSlot.Primary, Configured<EntityStates.Railgunner.Reload.Reloading>().primaryOverride);
        }

        // Whether the skill's activation state is the given state or a subclass of it.
        static bool Enters(RoR2.Skills.SkillDef skill, Type state)
        {
            Type entered = skill.activationState.stateType;
            // A skill with no activation state type never matches.
            return entered != null && (entered == state || entered.IsSubclassOf(state));
        }

        /// <summary>
        /// A new instance carries the state's configured field values, which is all these readers
        /// use.
        /// </summary>
        static T Configured<T>() where T : EntityStates.EntityState, new() => new T();

        // Each source is read alone, so one that fails skips only its own rows.
        static void Collect(string source, Action collect)
        {
            try { collect(); }
            catch (Exception error) { Log.Warning($"Could not read the extra skills from {source}: {error}"); }
        }
    }
}
