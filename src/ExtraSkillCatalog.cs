/*
 * Collects, for one survivor body, the skills it can use beyond the choices shown in its loadout,
 * and filters them into a display list. For runs a series of readers; each adds ExtraSkill entries
 * to one shared list, and each runs through Collect so that a reader that throws is logged and the
 * readers after it still run. Readers driven by an entity state go through AddForState, which
 * matches every loadout variant whose activation state is the given state or derives from it. Each
 * StateRule's overrides are resolved on first use and cached in static state that later calls
 * share. LogAll calls For for every unlocked survivor and writes one summary through Log.Info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RoR2;
using RoR2.Skills;

namespace SubSkillsDisplay
{
    /// <summary>
    /// Skills a body can use that are not among its own loadout choices: hidden
    /// loadout rows, the Acolyte's forms, CHEF's boosts, Void Fiend's corruption,
    /// named skill transformations, and the skills its states exchange for others
    /// (Railgunner either scope, Drifter repossession, Huntress sniping) -- each
    /// one read from the component or state that makes it.
    /// </summary>
    internal static class ExtraSkillCatalog
    {
        /// <summary>
        /// Whether the extras that modded survivors provide are collected too.
        /// </summary>
        internal static bool includeModdedSurvivors = true;

        /// <summary>
        /// One row per state that exchanges this body's skills for overrides configured
        /// on another state. The overrides are resolved once, on first use, and kept.
        /// </summary>
        private sealed class StateRule
        {
            /// <summary>
            /// The state that a loadout variant must enter, either exactly or through a subclass,
            /// for this rule's extras to be added. Its type name also labels this rule in warnings.
            /// </summary>
            internal readonly Type parentState;
            private readonly Func<IEnumerable<(SkillSlot slot, SkillDef skillDef)>> resolve;
            /// <summary>
            /// Null until Extras is first read. It then holds the resolved entries with null skill
            /// defs removed.
            /// </summary>
            private (SkillSlot slot, SkillDef skillDef)[] extras;

            internal StateRule(Type parentState, Func<IEnumerable<(SkillSlot slot, SkillDef skillDef)>> resolve) {
                this.parentState = parentState;
                this.resolve = resolve;
            }

            /// <summary>
            /// resolve runs only while extras is null. If resolve throws, nothing is stored, so the
            /// next read calls it again, and the exception surfaces inside Collect.
            /// </summary>
            internal (SkillSlot slot, SkillDef skillDef)[] Extras =>
                extras ?? (extras = resolve().Where(extra => extra.skillDef).ToArray());
        }

        /// <summary>
        /// The lambdas do not run when this array is built. Each runs the first time For reads its
        /// rule's Extras.
        /// </summary>
        private static readonly StateRule[] stateRules = {
            new StateRule(typeof(EntityStates.Railgunner.Scope.WindUpScopeHeavy), () => ScopeShots<EntityStates.Railgunner.Scope.ActiveScopeHeavy>()),
            new StateRule(typeof(EntityStates.Railgunner.Scope.WindUpScopeLight), () => ScopeShots<EntityStates.Railgunner.Scope.ActiveScopeLight>()),

            new StateRule(typeof(EntityStates.Railgunner.Weapon.ChargeSnipeSuper), () => new[] {
                (SkillSlot.Primary, Configured<EntityStates.Railgunner.Backpack.ChargedSuper>().primaryOverride),
            }),
            new StateRule(typeof(EntityStates.Railgunner.Weapon.ChargeSnipeCryo), () => new[] {
                (SkillSlot.Primary, Configured<EntityStates.Railgunner.Backpack.ChargedCryo>().primaryOverride),
            }),

            new StateRule(typeof(EntityStates.Drifter.AimRepossess), () => {
                // One BaggedObject instance supplies both overrides. If either is null, the filter
                // in Extras drops it.
                var state = Configured<EntityStates.Drifter.Bag.BaggedObject>();
                return new[] {
                    (SkillSlot.Primary, state.primaryOverride),
                    (SkillSlot.Utility, state.utilityOverride),
                };
            }),
            new StateRule(typeof(EntityStates.Drifter.ChargeTornadoSlam), () => new[] {
                (SkillSlot.Primary, Configured<EntityStates.Drifter.TornadoSlam>().primaryOverride),
            }),

            new StateRule(typeof(EntityStates.Huntress.BeginArrowSnipe), () => new[] {
                (SkillSlot.Primary, EntityStates.Huntress.AimArrowSnipe.primarySkillDef),
            }),

            new StateRule(typeof(EntityStates.Captain.Weapon.SetupAirstrike), () => new[] {
                (SkillSlot.Primary, EntityStates.Captain.Weapon.SetupAirstrike.primarySkillDef),
            }),

            new StateRule(typeof(EntityStates.DroneTech.DroneLeap), () => new[] {
                (SkillSlot.Utility, EntityStates.DroneTech.ParkourState.overrideSkill),
            }),
        };

        /// <summary>
        /// Skill transformations looked up by their custom name, with the state a parent
        /// skill must enter for the transformation to apply.
        /// </summary>
        private static readonly (string name, Type parentState)[] transformations = {
            ("ProtectAndServe", typeof(EntityStates.Enforcer.ProtectAndServeBaseState)),
            ("TearGas", typeof(EntityStates.Enforcer.FireTearGasGrenade)),
        };

        /// <summary>
        /// Returns an empty list for an invalid body. The readers run in a fixed order, which sets
        /// the order of the result and decides which of two duplicates survives. When
        /// includeOtherLoadouts is false, only entries flagged inLoadout are kept.
        /// </summary>
        internal static List<ExtraSkill> For(SurvivorLoadout body, bool includeOtherLoadouts) {
            var found = new List<ExtraSkill>();
            if (!body.IsValid) {
                return found;
            }

            // Each reader appends to found. A reader that throws partway keeps the entries it
            // added before the exception.
            Collect("hidden loadout rows", () => AddHiddenSlots(body, found));
            Collect("Acolyte forms", () => AddAcolyteForms(body, found));
            Collect("CHEF boosts", () => AddChefBoosts(body, found));
            Collect("Void Fiend corruption", () => AddCorruptedSkills(body, found));
            Collect("skill transformations", () => AddTransformations(body, found));
            foreach (var rule in stateRules) {
                // rule.Extras is read inside the closure, so a failure while resolving a rule's
                // overrides is caught and logged under the parent state's type name.
                Collect(rule.parentState.Name, () => AddForState(body, rule.parentState, rule.Extras, null, found));
            }
            if (includeModdedSurvivors) {
                Collect("modded survivors", () => ModdedExtraSkills.Add(body, found));
            }

            // A skill already offered as one of this body's own choices is not listed again.
            var choices = new HashSet<(string name, string description, UnityEngine.Sprite icon)>();
            // Only visible slots count as choices. Variants of hidden slots, as listed by
            // AddHiddenSlots, are therefore never removed by this set.
            foreach (var slot in body.slots.Where(slot => !slot.hideInCharacterSelect)) {
                foreach (var (variant, _, _) in body.Variants(slot)) {
                    // A choice is matched on its name token, description token and icon together.
                    // An extra whose description token differs from the choice with the same name
                    // is still kept.
                    choices.Add((variant.skillNameToken, variant.skillDescriptionToken, variant.icon));
                }
            }

            // listed.Add returns false for a repeat, so only the first entry with a given line
            // key, name and description is kept. Where is lazy, so this runs during ToList and
            // only for entries that passed the earlier filters.
            var listed = new HashSet<(string key, string name, string description)>();
            return found
                .Where(extra => extra.unlocked && (extra.inLoadout || includeOtherLoadouts))
                .Where(extra => !choices.Contains((extra.skill.skillNameToken, extra.descriptionToken, extra.skill.icon)))
                .Where(extra => listed.Add((extra.LineKey, extra.skill.skillNameToken, extra.descriptionToken)))
                .ToList();
        }

        /// <summary>
        /// A pooled Loadout is requested and returned in finally, even if reading a survivor
        /// throws. Locked survivors are skipped, as are survivors that have no extras. For runs
        /// with includeOtherLoadouts set to true.
        /// </summary>
        internal static void LogAll(UserProfile profile) {
            var loadout = Loadout.RequestInstance();
            try {
                var log = new StringBuilder("Extra skills per unlocked survivor (all unlocked loadouts):");
                foreach (var survivor in SurvivorCatalog.orderedSurvivorDefs) {
                    if (!SurvivorCatalog.SurvivorIsUnlockedOnThisClient(survivor.survivorIndex)) {
                        continue;
                    }
                    // The same requested loadout and the same profile are passed for every
                    // survivor.
                    var extras = For(
                        SurvivorLoadout.FromLoadout(SurvivorCatalog.GetBodyIndexFromSurvivorIndex(survivor.survivorIndex), loadout, profile),
                        true);
                    if (extras.Count == 0) {
                        continue;
                    }
                    log.Append("\n  ").Append(Language.GetString(survivor.displayNameToken)).Append(": ");
                    log.Append(string.Join(", ", extras.Select(extra =>
                        extra.LineKey + ": " + Language.GetString(extra.skill.skillNameToken) + " [" + extra.skill.skillName + "] (" + Language.GetString(extra.sourceToken ?? "") + ")")));
                }
                Log.Info(log.ToString());
            }
            finally {
                Loadout.ReturnInstance(loadout);
            }
        }

        /// <summary>
        /// Lists every variant of the slots hidden in character select, except the Acolyte's form
        /// slot. For Captain, the two supply-drop slots are tagged with a slot kind and, as their
        /// source, the name of the skill selected in the prep slot.
        /// </summary>
        private static void AddHiddenSlots(SurvivorLoadout body, List<ExtraSkill> found) {
            var supplies = body.GetComponent<CaptainSupplyDropController>();
            var form = body.GetComponent<AcolyteFormController>();
            foreach (var slot in body.slots.Where(slot => slot.hideInCharacterSelect)) {
                // The Acolyte's form slot is listed by AddAcolyteForms.
                if (form && slot == form.transformSkillSlot) {
                    continue;
                }
                var supply = SkillSlot.None;
                string prepSkill = null;
                if (supplies) {
                    if (slot == supplies.supplyDrop1Skill || slot == supplies.supplyDrop2Skill) {
                        // For example, a variant in supplyDrop2Skill is recorded as Secondary, and
                        // one in supplyDrop1Skill as Primary. Variants in any other hidden slot
                        // keep SkillSlot.None and have a null source.
                        supply = slot == supplies.supplyDrop1Skill ? SkillSlot.Primary : SkillSlot.Secondary;
                        prepSkill = body.Selected(supplies.prepSupplyDropSkill)?.skillNameToken;
                    }
                }
                // An empty title token is passed on as null.
                var loadoutTitle = string.IsNullOrEmpty(slot.loadoutTitleToken) ? null : slot.loadoutTitleToken;
                foreach (var (variant, inLoadout, unlocked) in body.Variants(slot)) {
                    found.Add(new ExtraSkill(variant, supply, prepSkill, inLoadout, unlocked, null, loadoutTitle, null));
                }
            }
        }

        /// <summary>
        /// Runs only for bodies with an AcolyteBodySwapController and adds three groups. The first
        /// is the variants of the form slot, as Special entries sourced by that slot's title. The
        /// second is the swap's overrides, tied to variants that enter EnterBodySwap and sourced by
        /// the swap's base name. The third is the Acolyte projectile overrides, sourced by the
        /// skill selected in the slot they replace.
        /// </summary>
        private static void AddAcolyteForms(SurvivorLoadout body, List<ExtraSkill> found) {
            var swap = body.GetComponent<AcolyteBodySwapController>();
            if (!swap) {
                return;
            }
            var form = body.GetComponent<AcolyteFormController>();
            var human = form ? form.transformSkillSlot : null;
            foreach (var (variant, inLoadout, unlocked) in body.Variants(human)) {
                found.Add(new ExtraSkill(variant, SkillSlot.Special, human.loadoutTitleToken, inLoadout, unlocked, null, null, null));
            }

            var extras = new List<(SkillSlot slot, SkillDef skillDef)> {
                (SkillSlot.Primary, swap.primarySkillOverride),
                (SkillSlot.Secondary, swap.secondarySkillOverride),
                (SkillSlot.Utility, swap.utilitySkillOverride),
                (SkillSlot.Special, swap.specialSkillOverride),
            };
            // Each reaper projectile override is filed under the kind of the slot its original
            // skill occupies, found through body.KindOf.
            extras.AddRange(swap.reaperProjectileSkillOverrides.Select(projectileOverride => (body.KindOf(projectileOverride.skill), projectileOverride.skillOverride)));
            AddForState(body, typeof(EntityStates.Acolyte.EnterBodySwap), extras, swap.baseNameToken, found);

            foreach (var projectileOverride in swap.acolyteProjectileSkillOverrides) {
                // The pair is skipped unless both skills are set. The original skill gives the
                // slot kind and the source name, and the override is the skill that is listed.
                // Entries in this group are always marked as in the loadout and unlocked.
                if (projectileOverride.skillOverride && projectileOverride.skill) {
                    found.Add(new ExtraSkill(projectileOverride.skillOverride, body.KindOf(projectileOverride.skill), body.Selected(projectileOverride.skill)?.skillNameToken, true, true, null, null, null));
                }
            }
        }

        /// <summary>
        /// For each variant in any slot that enters YesChef or a subclass of it, adds every
        /// non-null boost. Secondary and Utility each have two boosts, so one such variant can
        /// yield up to five entries, two of them Secondary.
        /// </summary>
        private static void AddChefBoosts(SurvivorLoadout body, List<ExtraSkill> found) {
            var chef = body.GetComponent<ChefController>();
            if (!chef) {
                return;
            }
            var boosts = new (SkillSlot slot, SkillDef skill)[] {
                (SkillSlot.Primary, chef.primarySkillOverrideDef),
                (SkillSlot.Secondary, chef.secondarySkillOverrideDef),
                (SkillSlot.Secondary, chef.secondaryAltSkillOverrideDef),
                (SkillSlot.Utility, chef.utilitySkillOverrideDef),
                (SkillSlot.Utility, chef.utilityAltSkillOverrideDef),
            };
            foreach (var slot in body.slots) {
                foreach (var (variant, inLoadout, unlocked) in body.Variants(slot).Where(variant => Enters(variant.skillDef, typeof(EntityStates.Chef.YesChef)))) {
                    foreach (var (skillSlot, boosted) in boosts) {
                        if (boosted) {
                            // The matching variant in the boosted slot is found by skillName, not
                            // by reference. If none matches, the default tuple has both flags
                            // false, so the entry is unlocked=false and For drops it.
                            var (skillDef, inBodyLoadout, bodyUnlocked) = body.Variants(body.SlotOf(skillSlot)).FirstOrDefault(candidate => candidate.skillDef.skillName == boosted.skillName);
                            found.Add(new ExtraSkill(boosted, skillSlot, variant.skillNameToken, inLoadout && inBodyLoadout, unlocked && bodyUnlocked, null, null, skillDef));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs only for bodies with a VoidSurvivorController. The four overrides come from a fresh
        /// CorruptMode instance, and each non-null one is added as in the loadout and unlocked.
        /// </summary>
        private static void AddCorruptedSkills(SurvivorLoadout body, List<ExtraSkill> found) {
            if (!body.GetComponent<VoidSurvivorController>()) {
                return;
            }
            var corrupt = Configured<EntityStates.VoidSurvivor.CorruptMode.CorruptMode>();
            var corruptions = new (SkillSlot slot, SkillDef skillDef)[] {
                (SkillSlot.Primary, corrupt.primaryOverrideSkillDef),
                (SkillSlot.Secondary, corrupt.secondaryOverrideSkillDef),
                (SkillSlot.Utility, corrupt.utilityOverrideSkillDef),
                (SkillSlot.Special, corrupt.specialOverrideSkillDef),
            };
            // The source is the first non-null selection among visible slots whose kind is None.
            // If there is none, a null source is passed.
            var choice = body.slots.Where(slot => !slot.hideInCharacterSelect && body.KindOf(slot) == SkillSlot.None)
                .Select(body.Selected).FirstOrDefault(skill => skill);
            foreach (var (slot, corruption) in corruptions) {
                if (!corruption) {
                    continue;
                }
                var selected = body.Selected(slot);
                string corruptedDescription = null;
                // A description token is taken only when the selected skill shares the corruption's
                // description. It is the first keyword that does not start with "KEYWORD_",
                // compared ordinally.
                if (selected && selected.skillDescriptionToken == corruption.skillDescriptionToken && selected.keywordTokens != null) {
                    // For example, if the first keyword starts with KEYWORD_ and the second does
                    // not, the second is used. If every keyword starts with the prefix, the
                    // description stays null.
                    corruptedDescription = selected.keywordTokens.FirstOrDefault(token => !token.StartsWith("KEYWORD_", StringComparison.Ordinal));
                }
                found.Add(new ExtraSkill(corruption, slot, choice ? choice.skillNameToken : null, true, true, corruptedDescription, null, null));
            }
        }

        /// <summary>
        /// For each named transformation found on body.body, the parents are the variants in any
        /// slot that enter its state. OrderByDescending on the bool puts parents that are in the
        /// loadout first.
        /// </summary>
        private static void AddTransformations(SurvivorLoadout body, List<ExtraSkill> found) {
            foreach (var (transformationName, parentState) in transformations) {
                var controller = SkillTransformationController.FindByCustomName(body.body, transformationName);
                if (!controller) {
                    continue;
                }
                var parents = body.slots.SelectMany(slot => body.Variants(slot).Where(variant => Enters(variant.skillDef, parentState)).Select(variant => (slot, variant))).OrderByDescending(parent => parent.variant.inLoadout).ToList();
                foreach (var swap in controller.transformationSkillDefs) {
                    // The owning slot is the first slot that has the pair's original skill among
                    // its variants. The pair is skipped if there is no such slot or no override.
                    var owning = body.slots.FirstOrDefault(candidate => body.Variants(candidate).Any(variant => variant.skillDef == swap.skillDef));
                    if (!owning || !swap.overrideSkillDef) {
                        continue;
                    }
                    var (_, inLoadout, unlocked) = body.Variants(owning).First(variant => variant.skillDef == swap.skillDef);
                    // A parent in another slot always pairs. A parent in the owning slot pairs
                    // only when it is the transformed skill itself.
                    foreach (var parent in parents.Where(parent => parent.slot != owning || parent.variant.skillDef == swap.skillDef)) {
                        // The flags are true only if both the parent variant and the transformed
                        // variant are in the loadout and unlocked. The transformed skill is passed
                        // as the last argument.
                        found.Add(new ExtraSkill(swap.overrideSkillDef, body.KindOf(owning), parent.variant.skillDef.skillNameToken, parent.variant.inLoadout && inLoadout, parent.variant.unlocked && unlocked, null, null, swap.skillDef));
                    }
                }
            }
        }

        /// <summary>
        /// Null skill defs are dropped once, before the loops. Every variant that enters
        /// parentState adds each present extra, sourced by sourceToken or else by the variant's own
        /// name.
        /// </summary>
        private static void AddForState(SurvivorLoadout body, Type parentState, IEnumerable<(SkillSlot slot, SkillDef skillDef)> extras, string sourceToken, List<ExtraSkill> found) {
            var present = extras.Where(extra => extra.skillDef).ToArray();
            foreach (var slot in body.slots) {
                foreach (var (variant, inLoadout, unlocked) in body.Variants(slot).Where(variant => Enters(variant.skillDef, parentState))) {
                    foreach (var (skillSlot, skillDef) in present) {
                        // The variant is passed as the last argument only when the extra's slot
                        // kind is not None and equals the kind of the variant's slot. For example,
                        // a Secondary variant with a Primary extra passes null.
                        found.Add(new ExtraSkill(skillDef, skillSlot, sourceToken ?? variant.skillNameToken, inLoadout, unlocked, null, null, skillSlot != SkillSlot.None && skillSlot == body.KindOf(slot) ? variant : null));
                    }
                }
            }
        }

        /// <summary>
        /// The scope's primary shot, followed by the reload's primary when that shot
        /// queues a reload.
        /// </summary>
        private static IEnumerable<(SkillSlot slot, SkillDef skillDef)> ScopeShots<TActiveScope>()
            where TActiveScope : EntityStates.Railgunner.Scope.BaseActive, new()
        {
            // A null shot is still yielded, and Extras filters it out.
            var shot = Configured<TActiveScope>().primaryOverride;
            yield return (SkillSlot.Primary, shot);
            var shotState = shot ? shot.activationState.stateType : null;
            // The shot's state is instantiated only to read queueReload, and only when the shot
            // and its state type are both present.
            if (shotState != null && EntityStateCatalog.InstantiateState(shotState) is EntityStates.Railgunner.Weapon.BaseFireSnipe queue && queue.queueReload) {
                yield return (SkillSlot.Primary, Configured<EntityStates.Railgunner.Reload.Reloading>().primaryOverride);
            }
        }

        /// <summary>
        /// A fresh instance of the state, holding its configured values.
        /// </summary>
        private static T Configured<T>() where T : EntityStates.EntityState, new() => new T();

        /// <summary>
        /// Whether the skill's activation state is the given state or one derived from it.
        /// </summary>
        private static bool Enters(SkillDef skillDef, Type state) {
            // A skill whose activation state has no type never matches. A state that derives from
            // the given state matches through IsSubclassOf, while an unrelated state does not.
            var activation = skillDef.activationState.stateType;
            return activation != null && (activation == state || activation.IsSubclassOf(state));
        }

        /// <summary>
        /// One reader's failing must not cost the other readers theirs. The failure
        /// still reaches the console.
        /// </summary>
        private static void Collect(string source, Action collect) {
            try {
                collect();
            }
            catch (Exception error) {
                // The warning carries the reader's label and the full exception text. Collect then
                // returns normally, so For goes on to the next reader.
                Log.Warning($"Could not read the extra skills from {source}: {error}");
            }
        }

    }
}
