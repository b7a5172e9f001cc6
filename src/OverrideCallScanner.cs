using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SubSkillsDisplay;

/// Finds the skills an assembly puts in place of a survivor's skills, by reading the code at each
/// skill override site and fetching the skill that the site loads.
internal static class OverrideCallScanner
{
    /// <summary>
    /// DeclaredOnly means members inherited from a base class are not matched; static and instance,
    /// public and non-public members all are.
    /// </summary>
    private const BindingFlags Declared = BindingFlags.DeclaredOnly
                                          | BindingFlags.Instance | BindingFlags.Static
                                          | BindingFlags.Public | BindingFlags.NonPublic;

    /// <param name="bodies">Body prefabs whose components are read for skills held on instances.</param>
    internal static List<Found> Scan(Assembly assembly, GameObject[] bodies)
    {
        List<Found> found = [];
        // The module is read from the assembly's file and disposed on return; a failure here
        // reaches the caller, unlike failures at single sites.
        using var module = ModuleDefinition.ReadModule(assembly.Location);
        foreach (SkillOverrideSites.Site site in SkillOverrideSites.Find(module))
        {
            // One unreadable site is logged and skipped so the others are still read.
            try
            {
                // A slot name that is not a SkillSlot member is filed under SkillSlot.None rather
                // than dropped.
                SkillSlot slot = Enum.TryParse(site.slot, out SkillSlot parsed) ? parsed : SkillSlot.None;
                Read(assembly, bodies, site.load, slot, found);
            }
            catch (Exception exception)
            {
                Log.Debug($"Could not read a skill override in {site.method.FullName}: {exception.Message}");
            }
        }

        return found;
    }

    /// Reads the skills a single load produces and files them: a static field, an instance field read on
    /// live instances of its class, or a parameterless getter that returns skills.
    private static void Read(Assembly assembly, GameObject[] bodies, Instruction load, SkillSlot slot,
                             List<Found> found)
    {
        switch (load.OpCode.Code)
        {
            case Code.Ldsfld:
                Add(ToReflection(assembly, load.Operand as FieldReference)?.GetValue(null), slot, null, found);
                break;

            case Code.Ldfld:
            {
                FieldInfo field = ToReflection(assembly, load.Operand as FieldReference);
                if (field != null)
                {
                    ReadFromInstances(assembly, bodies, field.DeclaringType,
                        instance => field.GetValue(instance), slot, found);
                }

                break;
            }

            // Any other instruction is treated as a call; an operand that is not a method
            // reference resolves to null and adds nothing.
            default:
            {
                MethodInfo getter = ToReflection(assembly, load.Operand as MethodReference);
                // Only parameterless getters whose return type can hold skills are invoked, so
                // other methods are never run.
                if (getter == null || getter.GetParameters().Length != 0 || !HoldsSkills(getter.ReturnType))
                {
                    break;
                }

                if (getter.IsStatic)
                {
                    Add(getter.Invoke(null, null), slot, null, found);
                }
                else
                {
                    ReadFromInstances(assembly, bodies, getter.DeclaringType,
                        instance => getter.Invoke(instance, null), slot, found);
                }

                break;
            }
        }
    }

    /// Runs the reader on fresh instances of an entity state, or on each matching component of the body prefabs.
    private static void ReadFromInstances(Assembly assembly, GameObject[] bodies, Type type,
                                          Func<object, object> read, SkillSlot slot, List<Found> found)
    {
        if (typeof(EntityStates.EntityState).IsAssignableFrom(type))
        {
            // A concrete state is read from an instance of itself, an abstract one from an instance of
            // each concrete class in the assembly that derives from it.
            IEnumerable<Type> kinds = type.IsAbstract
                ? assembly.GetTypes().Where(candidate => !candidate.IsAbstract && type.IsAssignableFrom(candidate))
                : [type];
            foreach (Type kind in kinds)
            {
                // Each state is newly created, so the read sees its initial values. An abstract
                // state with no concrete subclass in this assembly adds nothing.
                Add(read(EntityStateCatalog.InstantiateState(kind)), slot, null, found);
            }
        }
        else if (typeof(Component).IsAssignableFrom(type))
        {
            foreach (GameObject body in bodies)
            {
                // Inactive children are searched too.
                foreach (Component component in body.GetComponentsInChildren(type, true))
                {
                    Add(read(component), slot, body, found);
                }
            }
        }
    }

    /// A value can be one skill or a collection of them, so both are taken.
    private static void Add(object value, SkillSlot slot, GameObject body, List<Found> found)
    {
        if (value is SkillDef skill)
        {
            found.Add(new Found(skill, slot, body));
        }
        else if (value is IEnumerable items)
        {
            // Entries that are not skills are skipped, and Unity's bool conversion drops null and
            // destroyed skills.
            found.AddRange(items.OfType<SkillDef>().Where(item => item).Select(item => new Found(item, slot, body)));
        }
    }

    private static FieldInfo ToReflection(Assembly assembly, FieldReference field)
    {
        return field == null
            ? null
            : ToReflection(assembly, field.DeclaringType)?.GetField(field.Name, Declared);
    }

    private static MethodInfo ToReflection(Assembly assembly, MethodReference method)
    {
        Type type = method == null ? null : ToReflection(assembly, method.DeclaringType);
        // Overloads are told apart only by parameter count; when several share it, the first one
        // returned wins.
        return type?.GetMethods(Declared).FirstOrDefault(
            candidate => candidate.Name == method.Name && candidate.GetParameters().Length == method.Parameters.Count);
    }

    /// Cecil separates a nested class from its outer class with '/', reflection with '+'.
    private static Type ToReflection(Assembly assembly, TypeReference type)
    {
        // Constructed generic types are not resolved, so their members add nothing.
        if (type == null || type.IsGenericInstance)
        {
            return null;
        }

        string path = type.FullName.Replace('/', '+');
        return assembly.GetType(path)
               // Otherwise the class is looked up in every loaded assembly.
               ?? AppDomain.CurrentDomain.GetAssemblies().Select(candidate => candidate.GetType(path)).FirstOrDefault(match => match != null);
    }

    /// A skill, an array of skills, or a generic collection with a skill among its type arguments.
    internal static bool HoldsSkills(Type type)
    {
        // && binds tighter than ||, so the last clause needs a generic, enumerable type with a
        // skill type argument, e.g. List<SkillDef>.
        return typeof(SkillDef).IsAssignableFrom(type)
               || type.IsArray && typeof(SkillDef).IsAssignableFrom(type.GetElementType())
               || type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type)
                  && type.GetGenericArguments().Any(typeof(SkillDef).IsAssignableFrom);
    }

    /// <summary>
    /// body is set only for skills read off a body prefab's components, and is null otherwise.
    /// </summary>
    internal readonly struct Found(SkillDef skill, SkillSlot slot, GameObject body)
    {
        internal readonly SkillDef skill = skill;
        internal readonly SkillSlot slot = slot;
        internal readonly GameObject body = body;
    }
}
