using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HG.Reflection;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace SubSkillsDisplay;

// ---- constants shared across the mod ----
internal static class ModTokens
{
    internal const string ExtraTab = "SUBSKILLSDISPLAY_TAB_EXTRA";
    internal const string ExtraIntro = "SUBSKILLSDISPLAY_EXTRA_INTRO";
    internal const string ExtraNone = "SUBSKILLSDISPLAY_EXTRA_NONE";
    internal const string PauseAbilities = "SUBSKILLSDISPLAY_PAUSE_ABILITIES";
    internal const string PauseIntro = "SUBSKILLSDISPLAY_PAUSE_INTRO";
    internal const string PassiveLine = "SUBSKILLSDISPLAY_LINE_PASSIVE";
    /// <summary>
    /// This token is only referenced here, never given text, so it relies on a string registered
    /// elsewhere.
    /// </summary>
    internal const string Back = "SUBMENU_BACK";

    internal static void Register()
    {
        var english = Language.english;
        // If the English language is not yet loaded the tokens stay unregistered; this call must
        // then be repeated once it exists.
        if (english == null)
        {
            return;
        }

        english.SetStringByToken(ExtraTab, "Extra Skills");
        english.SetStringByToken(ExtraIntro,
            "<style=cSub>What this survivor's skills turn into during a run, in the line of the skill they replace. Hover one for details. Skills from choices you haven't unlocked are hidden.</style>");
        english.SetStringByToken(ExtraNone,
            "<style=cSub>This survivor has no extra skills: everything it uses is on the Skills tab.</style>");
        english.SetStringByToken(PauseAbilities, "Abilities");
        english.SetStringByToken(PauseIntro, "<style=cSub>Your skills, each followed by what it turns into during the run. Hover one for details.</style>");
        english.SetStringByToken(PassiveLine, "Passive");
    }
}


// ---- the override sites: which fields, properties and call methods a body's skill substitutions are read from ----
internal static class OverrideCallScanner
{
    private const System.Reflection.BindingFlags Declared = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly;

    /// <summary>
    /// A body is set only when the skill came from a component on that body; otherwise it is null.
    /// </summary>
    internal readonly struct Found
    {
        internal readonly SkillDef skill;
        internal readonly SkillSlot slot;
        internal readonly GameObject body;

        internal Found(SkillDef skill, SkillSlot slot, GameObject body)
        {
            this.skill = skill;
            this.slot = slot;
            this.body = body;
        }
    }

    // every skill the assembly's skill-holder types declare, each with the slot it is returned for and,
    // where the holder is a component, the loaded body it sits on
    internal static List<Found> Scan(System.Reflection.Assembly assembly, GameObject[] bodies)
    {
        var found = new List<Found>();
        // The module is read from the assembly's file on disk and disposed once every site is
        // handled, so an assembly without a file location cannot be scanned.
        using (var module = ModuleDefinition.ReadModule(assembly.Location))
        {
            foreach (var site in SkillOverrideSites.Find(module))
            {
                // One bad site is logged and skipped so the rest of the scan still completes.
                try
                {
                    // A slot name that does not parse becomes SkillSlot.None instead of failing
                    // the site.
                    var slot = Enum.TryParse<SkillSlot>(site.slot, out var parsed) ? parsed : SkillSlot.None;
                    Read(assembly, bodies, site.load, slot, found);
                }
                catch (Exception exception)
                {
                    Log.Debug("Could not read a skill override in " + site.method.FullName + ": " + exception.Message);
                }
            }
        }

        return found;
    }

    // ldfld / ldsfld read the skill from a field; anything else is treated as a getter call
    private static void Read(System.Reflection.Assembly assembly, GameObject[] bodies, Instruction load, SkillSlot slot, List<Found> found)
    {
        switch (load.OpCode.Code)
        {
            case Code.Ldfld:
                var field = ToReflection(assembly, load.Operand as FieldReference);
                if (field != null)
                {
                    ReadFromInstances(assembly, bodies, field.DeclaringType, instance => field.GetValue(instance), slot, found);
                }
                break;

            case Code.Ldsfld:
                // Static fields are read without an instance and carry no body.
                Add(ToReflection(assembly, load.Operand as FieldReference)?.GetValue(null), slot, null, found);
                break;

            default:
                // a getter rather than a field: a parameterless method that holds skills, invoked statically
                // or on every instance of the type it is declared on
                var getter = ToReflection(assembly, load.Operand as MethodReference);
                // Only parameterless getters that return a SkillDef, an array of them or a generic
                // collection with a SkillDef argument are invoked; anything else yields nothing.
                if (getter == null || getter.GetParameters().Length != 0 || !HoldsSkills(getter.ReturnType))
                {
                    break;
                }

                if (getter.IsStatic)
                {
                    // Static getters likewise carry no body; only component holders are tied to a
                    // loaded body.
                    Add(getter.Invoke(null, null), slot, null, found);
                }
                else
                {
                    ReadFromInstances(assembly, bodies, getter.DeclaringType, instance => getter.Invoke(instance, null), slot, found);
                }
                break;
        }
    }

    // the targets stores and getters belong to. An abstract state owns no instance, so its implementations fill in
    // for it: report only those that are not themselves abstract.
    private static void ReadFromInstances(System.Reflection.Assembly assembly, GameObject[] bodies, Type type, Func<object, object> read, SkillSlot slot, List<Found> found)
    {
        if (typeof(EntityState).IsAssignableFrom(type))
        {
            // An abstract state stands for each concrete subclass in the scanned assembly, so one
            // site can report a skill several times, once per implementation.
            var states = type.IsAbstract
                ? assembly.GetTypes().Where(candidate => !candidate.IsAbstract && type.IsAssignableFrom(candidate))
                : new[] { type };
            foreach (var candidate in states)
            {
                // Each state is a fresh instance, so the value read is whatever its construction
                // leaves in place, never a running state's value.
                Add(read(EntityStateCatalog.InstantiateState(candidate)), slot, null, found);
            }

            return;
        }

        if (typeof(Component).IsAssignableFrom(type))
        {
            foreach (var body in bodies)
            {
                // Inactive children are included, so a holder on a disabled part of a body still
                // reports its skills.
                foreach (var instance in body.GetComponentsInChildren(type, true))
                {
                    Add(read(instance), slot, body, found);
                }
            }
        }
    }

    private static void Add(object value, SkillSlot slot, GameObject body, List<Found> found)
    {
        if (value is SkillDef skill)
        {
            found.Add(new Found(skill, slot, body));
        }
        else if (value is System.Collections.IEnumerable skills)
        {
            // The truthiness test uses Unity's object check, dropping null entries and destroyed
            // SkillDefs alike.
            found.AddRange(skills.OfType<SkillDef>().Where(item => item).Select(item => new Found(item, slot, body)));
        }
    }

    private static FieldInfo ToReflection(System.Reflection.Assembly assembly, FieldReference field)
    {
        return field == null ? null : ToReflection(assembly, field.DeclaringType)?.GetField(field.Name, Declared);
    }

    private static MethodInfo ToReflection(System.Reflection.Assembly assembly, MethodReference method)
    {
        var declaring = method == null ? null : ToReflection(assembly, method.DeclaringType);
        return declaring == null
            ? null
            : declaring.GetMethods(Declared).FirstOrDefault(candidate => candidate.Name == method.Name && candidate.GetParameters().Length == method.Parameters.Count);
    }

    private static Type ToReflection(System.Reflection.Assembly assembly, TypeReference type)
    {
        // Generic instances have no single reflection type by this name, so they are skipped
        // rather than resolved to the open definition.
        if (type == null || type.IsGenericInstance)
        {
            return null;
        }

        // Cecil writes nested types as Outer/Inner while reflection expects Outer+Inner, so the
        // separator is swapped before lookup.
        var name = type.FullName.Replace('/', '+');
        return assembly.GetType(name)
            ?? AppDomain.CurrentDomain.GetAssemblies().Select(candidate => candidate.GetType(name)).FirstOrDefault(match => match != null);
    }

    internal static bool HoldsSkills(Type type)
    {
        // Arrays are checked by element type and generic collections by any type argument, so a
        // dictionary keyed or valued by SkillDef also qualifies.
        return typeof(SkillDef).IsAssignableFrom(type)
            || (type.IsArray && typeof(SkillDef).IsAssignableFrom(type.GetElementType()))
            || (type.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && type.GetGenericArguments().Any(typeof(SkillDef).IsAssignableFrom));
    }
}
