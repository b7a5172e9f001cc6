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
    /// Looks for the skills a modded survivor uses without its loadout offering them: skills named by the fields
    /// of its states and body behaviours, and skills its code swaps in through override calls.
    /// </summary>
    internal static class ModdedExtraSkills
    {
        // What is known about one modded survivor: its body, the stem its tokens start with, the namespaces its
        // states live in, and the mod assemblies its states and body behaviours come from.
        private sealed class ModdedSurvivor
        {
            internal BodyIndex bodyIndex;
            internal GameObject body;
            internal string tokenStem;
            internal HashSet<string> stateNamespaces;
            internal HashSet<Assembly> assemblies;

            // Skills found for this survivor outside its loadout states, with the slot they are used in when known.
            internal readonly Dictionary<SkillDef, SkillSlot> unlinked = new Dictionary<SkillDef, SkillSlot>();
            /// <summary>
            /// A known slot is never replaced, but a skill first seen with SkillSlot.None takes the
            /// first real slot reported for it later.
            /// </summary>
            internal void AddUnlinked(SkillDef skill, SkillSlot slot) { if (!unlinked.TryGetValue(skill, out SkillSlot known) || known == SkillSlot.None) unlinked[skill] = slot; }
        }

        // Found once, the first time extra skills are asked for.
        private static Dictionary<BodyIndex, ModdedSurvivor> survivors;

        // Every skill a loadout can equip outright; those are already shown.
        private static HashSet<SkillDef> loadoutChoices;

        // Adds the extra skills of a modded survivor: those named by the states of its loadout variants, then
        // whatever else was found for it.
        internal static void Add(SurvivorLoadout body, List<ExtraSkill> found)
        {
            if (survivors == null) FindSurvivors();
            if (!survivors.TryGetValue(body.bodyIndex, out ModdedSurvivor survivor)) return;

            // A skill named from several variants becomes one entry: the first known slot is kept, and the name
            // token comes from a variant with an override when there is one.
            Dictionary<SkillDef, (SkillSlot slot, string token, bool linked, bool isAlternate)> links =
                new Dictionary<SkillDef, (SkillSlot, string, bool, bool)>();
            foreach (GenericSkill slot in body.slots)
            {
                foreach ((SkillDef skill, bool hasOverride, bool isAlternate) in body.Variants(slot))
                {
                    // Only the activation state's own fields are read here; the result is cached
                    // per state class, so variants sharing a state cost one read.
                    foreach ((SkillDef source, SkillSlot socketed) in SkillsNamedBy(skill.activationState.stateType).Where(entry => IsCandidate(entry.skill)))
                    {
                        // A slot inferred from the state field's name wins; otherwise the slot
                        // found earlier by the override scan or body behaviours is used.
                        SkillSlot inSlot = socketed != SkillSlot.None ? socketed
                            : survivor.unlinked.TryGetValue(source, out SkillSlot known) ? known : SkillSlot.None;
                        // Merging keeps the first non-None slot and ORs the linked and alternate
                        // flags, so order of slots and variants only decides the slot and, among
                        // variants without an override, the token.
                        links[source] = links.TryGetValue(source, out var existing)
                            ? (existing.slot != SkillSlot.None ? existing.slot : inSlot,
                                hasOverride ? skill.skillNameToken : existing.token,
                                existing.linked || hasOverride, existing.isAlternate || isAlternate)
                            : (inSlot, skill.skillNameToken, hasOverride, isAlternate);
                    }
                }
            }
            foreach (var link in links)
                found.Add(new ExtraSkill(link.Key, link.Value.slot, link.Value.token, link.Value.linked, link.Value.isAlternate, null, null));
            // Skills already listed through a loadout state are skipped here so each skill appears
            // once; the rest are marked linked and alternate with no token of their own.
            foreach (var leftover in survivor.unlinked.Where(entry => !links.ContainsKey(entry.Key)))
                found.Add(new ExtraSkill(leftover.Key, leftover.Value, null, true, true, null, null));
        }

        // Finds every visible survivor a non-vanilla content pack adds, then collects the skills its mod code
        // swaps in and the skills its body behaviours name.
        private static void FindSurvivors()
        {
            survivors = new Dictionary<BodyIndex, ModdedSurvivor>();
            // Null families and null skill defs are filtered out so a broken family cannot make
            // the set throw or hold a destroyed object.
            loadoutChoices = new HashSet<SkillDef>(SkillCatalog.allSkillFamilies.Where(family => family)
                .SelectMany(family => family.variants).Select(variant => variant.skillDef).Where(skill => skill));
            foreach (ReadOnlyContentPack pack in ContentManager.allLoadedContentPacks.Where(pack => !IsVanilla(pack.identifier)))
            {
                foreach (SurvivorDef def in pack.survivorDefs)
                {
                    // Hidden survivors and those without a body prefab get BodyIndex.None and are
                    // skipped; the first pack to name a body keeps it.
                    BodyIndex bodyIndex = def && !def.hidden && def.bodyPrefab ? BodyCatalog.FindBodyIndex(def.bodyPrefab) : BodyIndex.None;
                    if (bodyIndex != BodyIndex.None && !survivors.ContainsKey(bodyIndex)) survivors[bodyIndex] = Describe(def, bodyIndex);
                }
            }
            // With no modded survivors there is nothing to scan, and loadoutChoices is still set
            // for later IsCandidate calls.
            if (survivors.Count == 0) return;

            // Each mod assembly is scanned once for override calls. A skill found there goes to the survivor whose
            // body the call names, else to the only survivor of that assembly, else to the one its token or state
            // namespace points to.
            foreach (Assembly assembly in survivors.Values.SelectMany(survivor => survivor.assemblies).Distinct())
            {
                // An assembly may serve several survivors; these are the only ones its override
                // calls may be credited to.
                List<ModdedSurvivor> candidates = survivors.Values.Where(survivor => survivor.assemblies.Contains(assembly)).ToList();
                List<OverrideCallScanner.Found> swaps;
                // A failing scan costs only that assembly's overrides; the other assemblies and
                // the behaviour pass below still run.
                try { swaps = OverrideCallScanner.Scan(assembly, candidates.Select(owner => owner.body).ToArray()); }
                catch (Exception exception) { Log.Warning("Could not read " + assembly.GetName().Name + "'s code for skill overrides: " + exception.Message); continue; }
                foreach (OverrideCallScanner.Found swap in swaps.Where(swap => IsCandidate(swap.skill)))
                {
                    // A call naming a body outside this assembly's survivors yields null and the
                    // skill is dropped rather than guessed.
                    ModdedSurvivor owner = swap.body ? candidates.FirstOrDefault(survivor => survivor.body == swap.body) : candidates.Count == 1 ? candidates[0] : Owner(swap.skill, candidates);
                    owner?.AddUnlinked(swap.skill, swap.slot);
                }
            }

            // Every behaviour on a survivor's body, other than its skill slots, is read for fields that name skills.
            foreach (ModdedSurvivor survivor in survivors.Values)
                foreach (MonoBehaviour component in survivor.body.GetComponentsInChildren<MonoBehaviour>(true))
                    if (component && component is not GenericSkill)
                        foreach ((SkillDef skill, SkillSlot slot) in SkillsIn(component).Where(entry => IsCandidate(entry.skill)))
                            survivor.AddUnlinked(skill, slot);
            Log.Info($"Searched {survivors.Count} modded survivor(s) for extra skills; found {survivors.Values.Sum(survivor => survivor.unlinked.Count)} outside their loadout states.");
        }

        private static ModdedSurvivor Describe(SurvivorDef survivorDef, BodyIndex bodyIndex)
        {
            GameObject body = BodyCatalog.GetBodyPrefab(bodyIndex);
            CharacterBody characterBody = BodyCatalog.GetBodyPrefabBodyComponent(bodyIndex);
            // A body with no skill slots yields no state types, so its namespaces are empty and
            // only its behaviours supply assemblies.
            Type[] stateTypes = (BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex) ?? Array.Empty<GenericSkill>()).Where(slot => slot && slot.skillFamily)
                .SelectMany(slot => slot.skillFamily.variants).Select(variant => variant.skillDef ? variant.skillDef.activationState.stateType : null)
                .Where(type => type != null).ToArray();
            IEnumerable<Type> behaviourTypes = body.GetComponentsInChildren<MonoBehaviour>(true).Where(component => component)
                .Select(component => component.GetType());
            // The token stem comes off the body's name token first, and off the survivor's display name otherwise.
            return new ModdedSurvivor
            {
                bodyIndex = bodyIndex,
                body = body,
                tokenStem = TokenStem(characterBody ? characterBody.baseNameToken : null) ?? TokenStem(survivorDef.displayNameToken),
                stateNamespaces = new HashSet<string>(stateTypes.Select(type => type.Namespace).Where(name => !string.IsNullOrEmpty(name))),
                assemblies = new HashSet<Assembly>(stateTypes.Concat(behaviourTypes).Select(type => type.Assembly).Where(IsModCode))
            };
        }

        // A candidate is a skill no loadout offers whose name token has a translation.
        private static bool IsCandidate(SkillDef skill)
        {
            if (!skill || loadoutChoices.Contains(skill)) return false;
            string token = skill.skillNameToken;
            // Language.GetString returns the token itself when there is no translation, so an
            // equal result means the skill has no display name.
            return !string.IsNullOrEmpty(token) && Language.GetString(token) != token;
        }

        // The survivor a skill belongs to: the one whose tokens it starts with, preferring the longest such stem,
        // else the single survivor whose states live in the namespace its state machine does.
        private static ModdedSurvivor Owner(SkillDef skill, List<ModdedSurvivor> candidates)
        {
            List<ModdedSurvivor> owners = candidates
                .Where(survivor => survivor.tokenStem != null && skill.skillNameToken.StartsWith(survivor.tokenStem, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(survivor => survivor.tokenStem.Length).ToList();
            // A tie between the two longest stems is ambiguous, so it falls through to the
            // namespace test instead of picking either.
            if (owners.Count == 1 || owners.Count > 1 && owners[0].tokenStem.Length > owners[1].tokenStem.Length) return owners[0];
            string stateNamespace = skill.activationState.stateType?.Namespace;
            List<ModdedSurvivor> namedBy = stateNamespace == null ? new List<ModdedSurvivor>()
                : candidates.Where(survivor => survivor.stateNamespaces.Contains(stateNamespace)).ToList();
            // Ambiguity again yields null, and the caller then drops the skill.
            return namedBy.Count == 1 ? namedBy[0] : null;
        }

        // The part of a token before its last "BODY", or its last "NAME" failing that.
        private static string TokenStem(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            int end = token.LastIndexOf("BODY", StringComparison.OrdinalIgnoreCase);
            if (end < 0) end = token.LastIndexOf("NAME", StringComparison.OrdinalIgnoreCase);
            // A marker found before index 3 leaves a stem too short to tell survivors apart; for
            // example "ABCBODY_NAME" gives stem "ABC", but "ABBODY" gives null.
            return end < 3 ? null : token.Substring(0, end);
        }

        // Which of the four slots a field is named for, when it is named for one.
        private static readonly string[] slotWords = { "primary", "secondary", "utility", "special" };
        private static SkillSlot SlotFromName(string name)
        {
            // The first word found wins, in slot order: a field named "primaryOrSpecial" counts as
            // the primary slot. The cast relies on SkillSlot's first four values following this
            // array's order.
            for (int i = 0; i < slotWords.Length; i++)
                if (name.IndexOf(slotWords[i], StringComparison.OrdinalIgnoreCase) >= 0) return (SkillSlot)i;
            return SkillSlot.None;
        }

        private static bool IsVanilla(string identifier)
            => identifier != null && identifier.StartsWith("RoR2.", StringComparison.Ordinal) && identifier != "RoR2.LegacyModContent";

        // Mod code is any assembly loaded from the plugin folder, other than this plugin's own.
        private static bool IsModCode(Assembly assembly)
        {
            if (assembly.IsDynamic || assembly == typeof(ModdedExtraSkills).Assembly) return false;
            try
            {
                string path = assembly.Location;
                // Both paths are made full before comparing so relative or differently written
                // paths to the plugin folder still match.
                return !string.IsNullOrEmpty(path) && Path.GetFullPath(path).StartsWith(Path.GetFullPath(Paths.PluginPath), StringComparison.OrdinalIgnoreCase);
            }
            catch (NotSupportedException) { return false; }
        }

        // The skills a state class names through its fields, up to the base state, read once per class. Instance
        // fields are read off a fresh instance of the state, created only when there are any.
        private static readonly Dictionary<Type, (SkillDef skill, SkillSlot slot)[]> skillsNamedByState = new Dictionary<Type, (SkillDef, SkillSlot)[]>();
        private static (SkillDef skill, SkillSlot slot)[] SkillsNamedBy(Type stateType)
        {
            if (stateType == null) return Array.Empty<(SkillDef, SkillSlot)>();
            if (skillsNamedByState.TryGetValue(stateType, out var cached)) return cached;
            List<(SkillDef skill, SkillSlot slot)> found = new List<(SkillDef, SkillSlot)>();
            try
            {
                List<FieldInfo> fields = new List<FieldInfo>();
                // The walk stops at EntityState so the base class's own fields are never
                // collected.
                for (Type type = stateType; type != null && type != typeof(EntityState); type = type.BaseType)
                    fields.AddRange(type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                        .Where(field => OverrideCallScanner.HoldsSkills(field.FieldType)));
                // Creating a state can run its constructor, so it is done only when an instance
                // field needs it.
                object state = fields.Any(field => !field.IsStatic) ? EntityStateCatalog.InstantiateState(stateType) : null;
                foreach (FieldInfo field in fields)
                {
                    // If instancing returned null, instance fields read as null and contribute
                    // nothing.
                    object value = field.IsStatic ? field.GetValue(null) : state != null ? field.GetValue(state) : null;
                    found.AddRange(Skills(value).Select(skill => (skill, SlotFromName(field.Name))));
                }
            }
            catch (Exception exception) { Log.Debug("Could not read the skills " + stateType.FullName + " names: " + exception.Message); }
            // Null skills are removed and duplicate skill-and-slot pairs collapsed before caching.
            return skillsNamedByState[stateType] = found.Where(entry => entry.skill).Distinct().ToArray();
        }

        // The skills a behaviour names through its fields, directly or inside plain data types and collections of
        // them. The slot an inner field is named for wins over the one its outer field is named for.
        private static IEnumerable<(SkillDef skill, SkillSlot slot)> SkillsIn(MonoBehaviour component)
        {
            List<(SkillDef skill, SkillSlot slot)> found = new List<(SkillDef, SkillSlot)>();
            try
            {
                // Fields declared on MonoBehaviour and above are Unity's own and are never read.
                for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        if (OverrideCallScanner.HoldsSkills(field.FieldType))
                            found.AddRange(Skills(field.GetValue(component)).Select(skill => (skill, SlotFromName(field.Name))));
                        else if (DataType(field.FieldType) is { } dataType
                            && dataType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(inner => OverrideCallScanner.HoldsSkills(inner.FieldType)).ToArray() is { Length: > 0 } inside)
                        {
                            object value = field.GetValue(component);
                            // A single data value is wrapped in an array so the collection and the
                            // single case share one loop; null elements are skipped.
                            foreach (object element in value is IEnumerable collection ? collection : new[] { value })
                                if (element != null)
                                    foreach (FieldInfo inner in inside)
                                    {
                                        SkillSlot slot = SlotFromName(inner.Name);
                                        found.AddRange(Skills(inner.GetValue(element))
                                            .Select(skill => (skill, slot != SkillSlot.None ? slot : SlotFromName(field.Name))));
                                    }
                        }
            }
            catch (Exception exception) { Log.Debug("Could not read the skills " + component.GetType().FullName + " names: " + exception.Message); }
            return found;
        }

        // The type of a field, or of its elements, when it is a plain data type worth looking inside; null for
        // primitives, enums, strings, Unity objects, delegates and System or UnityEngine types.
        private static Type DataType(Type type)
        {
            Type holder = type.IsArray ? type.GetElementType()
                : type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type) ? (type.GetGenericArguments().Length == 1 ? type.GetGenericArguments()[0] : null)
                : type;
            return holder != null && !holder.IsPrimitive && !holder.IsEnum && holder != typeof(string)
                && !typeof(UnityEngine.Object).IsAssignableFrom(holder) && !typeof(Delegate).IsAssignableFrom(holder)
                && (holder.IsValueType || holder.IsClass) && holder.Namespace?.StartsWith("System", StringComparison.Ordinal) != true
                && holder.Namespace?.StartsWith("UnityEngine", StringComparison.Ordinal) != true ? holder : null;
        }

        // A single skill, or every skill a collection holds.
        private static IEnumerable<SkillDef> Skills(object value)
            => value is SkillDef skill ? new[] { skill } : value is IEnumerable collection ? collection.OfType<SkillDef>() : Enumerable.Empty<SkillDef>();
    }
}
