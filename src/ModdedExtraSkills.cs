using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace SubSkillsDisplay
{
    /// <summary>
    /// Finds skills that modded survivors can be given but that their loadout does not list. These are skills held in the
    /// fields of their states and of their body's components, and skill overrides that their mods' code applies to them.
    /// </summary>
    internal static class ModdedExtraSkills
    {
        /// <summary>Survivors that live in modded content packs, keyed by their body.</summary>
        private static Dictionary<BodyIndex, ModdedSurvivor> survivors;

        /// <summary>Skills that already are a variant in some skill family, so they are never reported a second time.</summary>
        private static HashSet<SkillDef> loadoutChoices;

        /// <summary>Adds to <paramref name="found"/> every skill the vanilla loadout could not find for this survivor.</summary>
        internal static void Add(SurvivorLoadout body, List<ExtraSkill> found)
        {
            // The search runs once, on the first call. Afterwards survivors is never null, even
            // when it is empty.
            if (survivors == null)
            {
                FindSurvivors();
            }

            if (!survivors.TryGetValue(body.bodyIndex, out var survivor))
            {
                return;
            }

            var links = new Dictionary<SkillDef, (SkillSlot slot, string stateToken, bool choosable, bool active)>();
            foreach (var generic in body.slots)
            {
                foreach (var (skill, choosable, active) in body.Variants(generic))
                {
                    foreach (var (skillDef, slot) in SkillsNamedBy(skill.activationState.stateType)
                        .Where(entry => IsCandidate(entry.skillDef)))
                    {
                        // The field's name decides the slot where it can; otherwise a slot recorded for the skill elsewhere does.
                        var where = slot != SkillSlot.None ? slot : survivor.unlinked.TryGetValue(skillDef, out var recorded) ? recorded : SkillSlot.None;
                        // When a skill is reached from several variants, the first named slot is
                        // kept, the name token comes from a choosable variant where there is one,
                        // and choosable and active hold if any variant had them.
                        links[skillDef] = links.TryGetValue(skillDef, out var previous)
                            ? (previous.slot != SkillSlot.None ? previous.slot : where,
                               choosable ? skill.skillNameToken : previous.stateToken,
                               previous.choosable || choosable,
                               previous.active || active)
                            : (where, skill.skillNameToken, choosable, active);
                    }
                }
            }

            // Skills reached through loadout states come first, followed by those found only
            // elsewhere.
            foreach (var link in links)
            {
                found.Add(new ExtraSkill(link.Key, link.Value.slot, link.Value.stateToken, link.Value.choosable, link.Value.active, null, null, null));
            }

            // Skills found outside any loadout state.
            foreach (var entry in survivor.unlinked.Where(entry => !links.ContainsKey(entry.Key)))
            {
                found.Add(Unlinked(body, entry.Key, entry.Value));
            }
        }

        private static ExtraSkill Unlinked(SurvivorLoadout body, SkillDef skill, SkillSlot slot)
        {
            foreach (var generic in body.slots)
            {
                foreach (var (variant, choosable, unlocked) in body.Variants(generic))
                {
                    // A skill whose name and description tokens both match a loadout variant is
                    // treated as a copy of that variant and takes its slot and state.
                    if (variant.skillNameToken == skill.skillNameToken && variant.skillDescriptionToken == skill.skillDescriptionToken)
                    {
                        var variantSlot = body.KindOf(generic);
                        // The variant's own slot is used when no slot was recorded or it agrees;
                        // otherwise the recorded slot stands and no variant is attached.
                        var placed = slot == SkillSlot.None || slot == variantSlot;
                        return new ExtraSkill(skill, placed ? variantSlot : slot, variant.skillNameToken, choosable, unlocked, null, null, placed ? variant : null);
                    }
                }
            }

            // A skill that matches no variant is reported as choosable and active.
            return new ExtraSkill(skill, slot, null, true, true, null, null, null);
        }

        private sealed class ModdedSurvivor
        {
            internal readonly Dictionary<SkillDef, SkillSlot> unlinked = new Dictionary<SkillDef, SkillSlot>();

            internal void AddUnlinked(SkillDef skill, SkillSlot slot)
            {
                // A named slot, once recorded, is kept; an unnamed one gives way to the next.
                if (!unlinked.TryGetValue(skill, out var recorded) || recorded == SkillSlot.None)
                {
                    unlinked[skill] = slot;
                }
            }
            internal BodyIndex bodyIndex;
            internal GameObject body;

            /// <summary>The name token up to its last BODY, or else NAME.</summary>
            internal string tokenStem;

            /// <summary>Namespaces of the survivor's loadout states.</summary>
            internal HashSet<string> stateNamespaces;

            /// <summary>Plugin assemblies of the survivor's states and components.</summary>
            internal HashSet<Assembly> assemblies;
        }

        /// <summary>
        /// The order must follow the SkillSlot values 0 to 3, because SlotFromName casts a word's
        /// index straight to SkillSlot.
        /// </summary>
        private static readonly string[] slotWords = ["primary", "secondary", "utility", "special"];

        /// <summary>Skills each state type holds in its fields, read once per type.</summary>
        private static readonly Dictionary<Type, (SkillDef skillDef, SkillSlot slot)[]> skillsNamedByState = new();

        private static void FindSurvivors()
        {
            survivors = new();

            // Every skill that already is a variant in some skill family.
            loadoutChoices = new HashSet<SkillDef>(
                from family in SkillCatalog.allSkillFamilies
                where family
                from variant in family.variants
                let skill = variant.skillDef
                where skill
                select skill);

            foreach (var pack in ContentManager.allLoadedContentPacks.Where(pack => !IsVanilla(pack.identifier)))
            {
                foreach (var survivorDef in pack.survivorDefs)
                {
                    // Hidden survivors and survivors without a body prefab are skipped.
                    var bodyIndex = survivorDef && !survivorDef.hidden && survivorDef.bodyPrefab
                        ? BodyCatalog.FindBodyIndex(survivorDef.bodyPrefab)
                        : BodyIndex.None;

                    // When two survivor defs share a body, the first pack's entry is kept.
                    if (bodyIndex == BodyIndex.None || survivors.ContainsKey(bodyIndex))
                    {
                        continue;
                    }

                    survivors[bodyIndex] = Describe(survivorDef, bodyIndex);
                }
            }

            // With no modded survivors there is nothing to scan, and nothing is logged.
            if (survivors.Count == 0)
            {
                return;
            }

            // One assembly may add several survivors; each skill found in it goes to the survivor it belongs to.
            foreach (var assembly in survivors.Values.SelectMany(survivor => survivor.assemblies).Distinct())
            {
                var owners = survivors.Values.Where(survivor => survivor.assemblies.Contains(assembly)).ToList();
                List<OverrideCallScanner.Found> swaps;
                try
                {
                    swaps = OverrideCallScanner.Scan(assembly, owners.Select(owner => owner.body).ToArray());
                }
                catch (Exception e)
                {
                    // A failed scan skips only that assembly. Its survivors' states and components
                    // are still searched.
                    Log.Warning($"Could not read {assembly.GetName().Name}'s code for skill overrides: {e.Message}");
                    continue;
                }

                foreach (var swap in swaps.Where(swap => IsCandidate(swap.skill)))
                {
                    // A swap tied to a body goes only to that survivor. With one owner the swap
                    // goes to it, and with several the Owner heuristic decides. A null owner drops
                    // the skill.
                    var owner = swap.body
                        ? owners.FirstOrDefault(survivor => survivor.body == swap.body)
                        : owners.Count == 1 ? owners[0] : Owner(swap.skill, owners);
                    owner?.AddUnlinked(swap.skill, swap.slot);
                }
            }

            // Skills held in the fields of the survivor's own components, directly or in data objects whose fields name
            // the slot they go into.
            foreach (var survivor in survivors.Values)
            {
                foreach (var component in survivor.body.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // GenericSkill is skipped, so the skills a slot itself holds are not read as
                    // extra ones.
                    if (!component || component is GenericSkill)
                    {
                        continue;
                    }

                    foreach (var (skillDef, slot) in SkillsIn(component).Where(entry => IsCandidate(entry.skillDef)))
                    {
                        survivor.AddUnlinked(skillDef, slot);
                    }
                }
            }

            Log.Info($"Searched {survivors.Count} modded survivor(s) for extra skills; found {survivors.Values.Sum(survivor => survivor.unlinked.Count)} outside their loadout states.");
        }

        private static ModdedSurvivor Describe(SurvivorDef survivorDef, BodyIndex bodyIndex)
        {
            var body = BodyCatalog.GetBodyPrefab(bodyIndex);
            var component = BodyCatalog.GetBodyPrefabBodyComponent(bodyIndex);
            // A body with no skill slots gives no state types, and so no state namespaces.
            var stateTypes = (BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex) ?? Array.Empty<GenericSkill>())
                .Where(slot => slot && slot.skillFamily)
                .SelectMany(slot => slot.skillFamily.variants)
                .Select(variant => variant.skillDef ? variant.skillDef.activationState.stateType : null)
                .Where(type => type != null)
                .ToArray();
            var componentTypes = body.GetComponentsInChildren<MonoBehaviour>(true).Where(component => component).Select(component => component.GetType());

            var survivor = new ModdedSurvivor
            {
                bodyIndex = bodyIndex,
                body = body,
                tokenStem = TokenStem(component ? component.baseNameToken : null) ?? TokenStem(survivorDef.displayNameToken),
                stateNamespaces = new HashSet<string>(stateTypes.Select(type => type.Namespace).Where(name => !string.IsNullOrEmpty(name))),
                assemblies = new HashSet<Assembly>(
                    stateTypes.Concat(componentTypes).Select(type => type.Assembly)
                    .Where(IsModCode)),
            };
            return survivor;
        }

        /// <summary>True for a skill plugin code could plausibly hand a survivor: a named skill the loadout did not already offer.</summary>
        private static bool IsCandidate(SkillDef skill)
        {
            if (!skill || loadoutChoices.Contains(skill))
            {
                return false;
            }

            var token = skill.skillNameToken;
            // A token with no translation comes back unchanged, so skills without a readable name
            // are left out.
            return !string.IsNullOrEmpty(token) && Language.GetString(token) != token;
        }

        /// <summary>The survivor whose skills this def most plausibly is, when several of them came from the same plugin.</summary>
        private static ModdedSurvivor Owner(SkillDef skill, List<ModdedSurvivor> candidates)
        {
            // The longest name stem that prefixes the skill's token wins, unless another one is just as long.
            var prefixed = candidates.Where(survivor => survivor.tokenStem != null
                && skill.skillNameToken.StartsWith(survivor.tokenStem, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(survivor => survivor.tokenStem.Length)
                .ToList();

            // Two equally long matching stems count as a tie and fall through to the namespace
            // test.
            if (prefixed.Count == 1 || (prefixed.Count > 1 && prefixed[0].tokenStem.Length > prefixed[1].tokenStem.Length))
            {
                return prefixed[0];
            }

            // Otherwise the one survivor whose states share the namespace of the skill's state.
            var stateNamespace = skill.activationState.stateType?.Namespace;
            // The namespace test only decides when exactly one survivor shares it. Otherwise the
            // skill has no owner.
            var owners = stateNamespace == null ? [] : candidates.Where(survivor => survivor.stateNamespaces.Contains(stateNamespace)).ToList();
            return owners.Count == 1 ? owners[0] : null;
        }

        /// <summary>The token up to its last BODY, or else NAME: FOO_BODY_NAME → FOO_.</summary>
        private static string TokenStem(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            // Example: "FOO_BODY_NAME" finds BODY at index 4 and gives "FOO_". "MYSURV_NAME" has
            // no BODY, so NAME at index 7 gives "MYSURV_". The match ignores case.
            var stemEnd = token.LastIndexOf("BODY", StringComparison.OrdinalIgnoreCase);
            if (stemEnd < 0)
            {
                stemEnd = token.LastIndexOf("NAME", StringComparison.OrdinalIgnoreCase);
            }

            // A stem under 3 characters, such as the "X_" from "X_NAME", gives null, so that
            // survivor never wins on its token.
            return stemEnd >= 3 ? token.Substring(0, stemEnd) : null;
        }

        /// <summary>The slot a field name says its skills go into, or None when it names none.</summary>
        private static SkillSlot SlotFromName(string name)
        {
            for (var slot = 0; slot < slotWords.Length; slot++)
            {
                // This is a substring match and the first word in slotWords order wins, so a field
                // named "primaryToSecondary" maps to Primary.
                if (name.IndexOf(slotWords[slot], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return (SkillSlot)slot;
                }
            }

            return SkillSlot.None;
        }

        private static bool IsVanilla(string identifier)
        {
            // Only packs whose identifier starts with "RoR2." count as vanilla, except
            // RoR2.LegacyModContent. A null identifier counts as modded.
            return identifier != null && identifier.StartsWith("RoR2.", StringComparison.Ordinal) && identifier != "RoR2.LegacyModContent";
        }

        /// <summary>True for assemblies loaded from the plugin folder, other than this one.</summary>
        private static bool IsModCode(Assembly assembly)
        {
            // This add-on's own assembly is excluded, so its code and fields are never scanned.
            if (assembly.IsDynamic || assembly == typeof(ModdedExtraSkills).Assembly)
            {
                return false;
            }

            try
            {
                var path = assembly.Location;
                // Both paths are made full before the prefix test, so relative paths and separator
                // differences do not matter.
                return !string.IsNullOrEmpty(path)
                    && Path.GetFullPath(path).StartsWith(Path.GetFullPath(Paths.PluginPath), StringComparison.OrdinalIgnoreCase);
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>The skills a state type holds in its own fields, each with the slot its field's name says.</summary>
        private static (SkillDef skillDef, SkillSlot slot)[] SkillsNamedBy(Type stateType)
        {
            if (stateType == null)
            {
                return Array.Empty<(SkillDef, SkillSlot)>();
            }

            // Results are cached even when empty or cut short by an exception, so a type is never
            // read twice.
            if (skillsNamedByState.TryGetValue(stateType, out var cached))
            {
                return cached;
            }

            var found = new List<(SkillDef skillDef, SkillSlot slot)>();
            try
            {
                var fields = new List<FieldInfo>();
                // Each level reads only its own fields, so nothing is counted twice. The walk
                // stops before EntityState's own fields.
                for (var type = stateType; type != null && type != typeof(EntityState); type = type.BaseType)
                {
                    fields.AddRange(type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                        .Where(field => OverrideCallScanner.HoldsSkills(field.FieldType)));
                }

                // Instance fields can only be read from a state instance.
                var state = fields.Any(field => !field.IsStatic) ? EntityStateCatalog.InstantiateState(stateType) : null;
                foreach (var field in fields)
                {
                    // If the state could not be created, its instance fields yield nothing, while
                    // static fields are still read.
                    var value = field.IsStatic ? field.GetValue(null) : state != null ? field.GetValue(state) : null;
                    found.AddRange(Skills(value).Select(skill => (skill, SlotFromName(field.Name))));
                }
            }
            catch (Exception e)
            {
                Log.Debug($"Could not read the skills {stateType.FullName} names: {e.Message}");
            }

            // Distinct works on the pair, so one skill found under two different slots stays
            // twice. The test drops null and destroyed defs.
            var skills = found.Where(entry => entry.skillDef).Distinct().ToArray();
            skillsNamedByState[stateType] = skills;
            return skills;
        }

        /// <summary>
        /// The skills held in the instance fields of one of the survivor's own components, each named by the slot its
        /// field's name says.
        /// </summary>
        private static IEnumerable<(SkillDef skillDef, SkillSlot slot)> SkillsIn(MonoBehaviour component)
        {
            var found = new List<(SkillDef skillDef, SkillSlot slot)>();
            try
            {
                for (var type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (OverrideCallScanner.HoldsSkills(field.FieldType))
                        {
                            found.AddRange(Skills(field.GetValue(component)).Select(skill => (skill, SlotFromName(field.Name))));
                            // A field that holds skills itself is not also read as a data object.
                            continue;
                        }

                        var dataType = DataType(field.FieldType);
                        var skillFields = dataType?.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                            .Where(inner => OverrideCallScanner.HoldsSkills(inner.FieldType)).ToArray();
                        if (skillFields == null || skillFields.Length == 0)
                        {
                            continue;
                        }

                        // A plain data object, or a collection of them, whose skill fields name the slot they go into.
                        var value = field.GetValue(component);
                        // A single object is wrapped as one element, and a null field value
                        // becomes a null element that is skipped.
                        foreach (var element in value is IEnumerable list ? list : new[] { value })
                        {
                            if (element == null)
                            {
                                continue;
                            }

                            foreach (var inner in skillFields)
                            {
                                var slot = SlotFromName(inner.Name);
                                // An inner field that names no slot falls back to the outer
                                // field's name. Elements of "specialSkills" with a field "def" map
                                // to Special.
                                found.AddRange(Skills(inner.GetValue(element)).Select(skill => (skill, slot == SkillSlot.None ? SlotFromName(field.Name) : slot)));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Debug($"Could not read the skills {component.GetType().FullName} names: {e.Message}");
            }

            return found;
        }

        /// <summary>A modded data type's type for a field that holds an instance or a collection of instances of it.</summary>
        private static Type DataType(Type type)
        {
            // Arrays give their element type and one-argument generic collections give their
            // argument. Dictionaries and other multi-argument generics give null, and any other
            // type stands for itself.
            var element = type.IsArray ? type.GetElementType()
                : type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type) ? type.GetGenericArguments().Length == 1 ? type.GetGenericArguments()[0] : null
                : type;

            // Primitives, enums, strings, Unity objects, delegates and System or UnityEngine types
            // are not treated as data objects.
            return element != null && !element.IsPrimitive && !element.IsEnum && element != typeof(string)
                && !typeof(UnityEngine.Object).IsAssignableFrom(element) && !typeof(Delegate).IsAssignableFrom(element)
                && (element.IsValueType || element.IsClass) && element.Namespace?.StartsWith("System", StringComparison.Ordinal) != true
                && element.Namespace?.StartsWith("UnityEngine", StringComparison.Ordinal) != true ? element : null;
        }

        private static IEnumerable<SkillDef> Skills(object value)
        {
            switch (value)
            {
                case SkillDef skill:
                    return [skill];
                // A string is enumerable too, but OfType filters it down to nothing.
                case IEnumerable list:
                    return list.OfType<SkillDef>();
                default:
                    return [];
            }
        }

    }
}
