using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace SubSkillsDisplay;

/// <summary>
///     Finds the places the game's code supplies a skill that overrides a survivor's own, and the slot each
///     overrides, by reading the game's IL rather than asking it.
/// </summary>
/// <remarks>
///     Two kinds of site are followed: the skill argument of every <c>GenericSkill.SetSkillOverride</c> call,
///     and every store into one of the fields listed in <see cref="overrideHolderFields"/>. The value's
///     producers are chased back through the method, and into its callers when it is a parameter.
/// </remarks>
internal static class SkillOverrideSites
{
    /// <summary>How many callers up a parameter is followed.</summary>
    private const int MaximumWrapperDepth = 2;

    /// <summary>
    ///     One place the game supplies an overriding skill, and the slot it overrides there when that was
    ///     determinable.
    /// </summary>
    internal readonly struct Site(MethodDefinition method, Instruction load, string? slot)
    {
        internal readonly MethodDefinition method = method;
        internal readonly Instruction load = load;
        internal readonly string? slot = slot; // null when not determinable locally
    }

    /// <summary>
    ///     Fields that hold an overriding skill, with the slot each one names — exact, where
    ///     <see cref="slotNames"/> is found by substring of whatever the caller's field is called.
    /// </summary>
    private static readonly Dictionary<string, string?> overrideHolderFields = new()
    {
        ["EntityStates.SkillStateOverrideData::primarySkillOverride"]     = "Primary",
        ["EntityStates.SkillStateOverrideData::secondarySkillOverride"]   = "Secondary",
        ["EntityStates.SkillStateOverrideData::utilitySkillOverride"]     = "Utility",
        ["EntityStates.SkillStateOverrideData::specialSkillOverride"]     = "Special",

        // No slot is named by this field.
        ["RoR2.SkillTransformationController/SkillDefRelationship::overrideSkillDef"] = null,
    };

    /// <summary>
    /// The order is the index GetSkill takes: 0 is Primary, 3 is Special. Field names are matched
    /// against it in this order, first match winning.
    /// </summary>
    private static readonly string[] slotNames = ["Primary", "Secondary", "Utility", "Special"];

    /// <summary>Every place in the module that supplies an overriding skill, each listed once.</summary>
    internal static List<Site> Find(ModuleDefinition module)
    {
        var methods = module.GetTypes().SelectMany(type => type.Methods).Where(method => method.HasBody)
           .ToList();

        // Caller index first, so a skill passed in as a parameter can be chased up the call chain.
        var callSites = new Dictionary<MethodDefinition, List<(MethodDefinition caller, Instruction call)>>();

        foreach (var method in methods)
        {
            foreach (var instruction in method.Body.Instructions)
            {
                if (!IsCall(instruction))
                {
                    continue;
                }

                // Only calls to methods defined in this module come through as MethodDefinition,
                // so only those callers are indexed.
                if (instruction.Operand is not MethodDefinition callee)
                {
                    continue; // calls into other modules can't be followed
                }

                if (!callSites.TryGetValue(callee, out var sites))
                {
                    callSites[callee] = sites = [];
                }

                sites.Add((method, instruction));
            }
        }

        var sitesFound = new List<Site>();

        foreach (var method in methods)
        {
            foreach (var instruction in method.Body.Instructions)
            {
                if (IsCall(instruction)
                 && instruction.Operand is MethodReference call
                 && call.Name == "SetSkillOverride"
                 && call.DeclaringType.FullName == "RoR2.GenericSkill")
                {
                    // skill.SetSkillOverride(source, skill, priority): the skill is one below the top,
                    // and the slot being overridden is the receiver, three below.
                    Follow(method, instruction, skillFromTop: 1, slotFromTop: 3, knownSlot: null,
                        callSites, depth: 0, sitesFound);
                }
                else if (instruction.OpCode.Code == Code.Stfld
                      && instruction.Operand is FieldReference written
                      && overrideHolderFields.TryGetValue(
                          written.DeclaringType.FullName + "::" + written.Name, out var named))
                {
                    // A store into a field that holds an overriding skill: the value is on top, and the
                    // field itself names the slot.
                    Follow(method, instruction, skillFromTop: 0, slotFromTop: -1, knownSlot: named,
                        callSites, depth: 0, sitesFound);
                }
            }
        }

        // A load reached along several paths, such as through several callers, is kept once, with
        // the slot of the first path that found it.
        return sitesFound
           .GroupBy(site => (site.method, site.load))
           .Select(group => group.First())
           .ToList();
    }

    private static void Follow(
        MethodDefinition method, Instruction consumer, int skillFromTop, int slotFromTop, string? knownSlot,
        Dictionary<MethodDefinition, List<(MethodDefinition caller, Instruction call)>> callSites,
        int depth, List<Site> sites)
    {
        var slot = knownSlot;
        int parameter = -1;

        if (slot is null && slotFromTop >= 0)
        {
            slot = SlotAt(method, consumer, slotFromTop, out parameter);
        }

        foreach (var producer in Producers(method, consumer, skillFromTop))
        {
            switch (producer.OpCode.Code)
            {
                // The value is read from a field or returned by a call, so this load is the site.
                case Code.Call or Code.Callvirt or Code.Ldfld or Code.Ldsfld:
                    // the skill is loaded from a field or returned by a call: this is the site
                    sites.Add(new(method, producer, slot));
                    break;

                case Code.Ldelem_Ref:
                    // taken from an array: follow the array
                    Follow(method, producer, 1, -1, slot, callSites, depth, sites);
                    break;

                // Loads other than of a parameter, such as locals or constants, give -1 and are
                // dropped without a site.
                default:
                    // a parameter of this method: follow the matching argument in each caller, and the
                    // slot's argument too when the slot was a parameter as well
                    int index = ParameterIndex(method, producer);

                    // Only parameters of methods this module calls are followed, and no more than
                    // MaximumWrapperDepth callers up.
                    if (index >= 0 && depth < MaximumWrapperDepth
                     && callSites.TryGetValue(method, out var callers))
                    {
                        int arity = method.Parameters.Count;

                        foreach (var (caller, call) in callers)
                        {
                            // Arguments are pushed in order, so the last parameter is on top at
                            // the call: with three parameters, parameter 0 sits two below the top.
                            // The receiver of an instance call lies below all of them and does not
                            // shift this.
                            Follow(caller, call, arity - 1 - index,
                                slot is null && parameter >= 0 ? arity - 1 - parameter : -1, slot,
                                callSites, depth + 1, sites);
                        }
                    }

                    break;
            }
        }
    }

    /// <summary>
    ///     The slot a value comes from, named by the load that pushes it: a <c>GenericSkill</c> field load
    ///     by the slot name in the field's name, and a <c>SkillLocator.GetSkill</c> call by the constant
    ///     it is passed. <see langword="null"/> unless every producer agrees. When a producer is a
    ///     parameter, <paramref name="parameter"/> is its index.
    /// </summary>
    private static string? SlotAt(MethodDefinition method, Instruction consumer, int fromTop, out int parameter)
    {
        parameter = -1;
        string? slot = null;

        foreach (var producer in Producers(method, consumer, fromTop))
        {
            string? named = null;

            if (producer.OpCode.Code is Code.Ldfld or Code.Ldsfld
             && producer.Operand is FieldReference field
             && field.FieldType.FullName == "RoR2.GenericSkill")
            {
                named = slotNames.FirstOrDefault(
                    name => field.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            else if (IsCall(producer)
                  && producer.Operand is MethodReference get
                  && get.Name == "GetSkill"
                  && get.DeclaringType.FullName == "RoR2.SkillLocator")
            {
                // GetSkill's argument is on top at the call, and the first constant producer found
                // decides it: ldc.i4.2 gives "Utility".
                int constant = Producers(method, producer, 0).Select(ConstantInt)
                    .FirstOrDefault(value => value is not null) ?? -1;

                // A missing or out-of-range constant names no slot.
                named = constant >= 0 && constant < slotNames.Length ? slotNames[constant] : null;
            }
            else
            {
                // This producer names no slot, so SlotAt returns null below. Parameter holds its
                // index, or -1 when it is not a parameter.
                parameter = ParameterIndex(method, producer);
            }

            if (named is null)
            {
                return null;
            }

            // Producers that disagree on the slot name none.
            if (slot is not null && slot != named)
            {
                return null;
            }

            slot = named;
        }

        return slot;
    }

    private static int? ConstantInt(Instruction instruction) => instruction.OpCode.Code switch
    {
        Code.Ldc_I4_M1 => -1,
        Code.Ldc_I4_0 => 0,
        Code.Ldc_I4_1 => 1,
        Code.Ldc_I4_2 => 2,
        Code.Ldc_I4_3 => 3,
        Code.Ldc_I4_S => (sbyte)instruction.Operand,
        Code.Ldc_I4 => (int)instruction.Operand,
        _ => null,
    };

    /// <summary>
    ///     Every instruction that may push the value a stack position consumes, following both fall-through
    ///     and branches into each instruction.
    /// </summary>
    internal static List<Instruction> Producers(MethodDefinition method, Instruction consumer, int fromTop)
    {
        var predecessors = new Dictionary<Instruction, List<Instruction>>();

        foreach (var instruction in method.Body.Instructions)
        {
            // Branches carry one target and switches an array; each target records the branch as a
            // way in.
            foreach (var successor in instruction.Operand is Instruction target ? new[] { target }
                     : instruction.Operand is Instruction[] targets ? targets
                     : [])
            {
                if (!predecessors.TryGetValue(successor, out var list))
                {
                    predecessors[successor] = list = [];
                }

                list.Add(instruction);
            }
        }

        var found = new List<Instruction>();
        var seen = new HashSet<(Instruction, int)>();
        var work = new Stack<(Instruction at, int need)>();
        work.Push((consumer, fromTop));

        // bounded against pathological control flow; linear code terminates on its own
        while (work.Count > 0 && seen.Count < 256)
        {
            var (at, need) = work.Pop();

            if (!seen.Add((at, need)))
            {
                continue;
            }

            // the instructions that can run just before this one: the previous one unless it never falls
            // through, and every branch into this one
            var priors = new List<Instruction>();
            var fallsThroughInto = at.Previous;

            // Unconditional branches, returns and throws never fall through, so the instruction
            // after them is reached only by a branch.
            if (fallsThroughInto is not null
                && fallsThroughInto.OpCode.FlowControl is not (FlowControl.Branch or FlowControl.Return
                    or FlowControl.Throw))
            {
                priors.Add(fallsThroughInto);
            }

            if (predecessors.TryGetValue(at, out var jumps))
            {
                priors.AddRange(jumps);
            }

            foreach (var prior in priors)
            {
                int pushed = Pushes(prior), popped = Pops(prior);

                // The value sits within what this instruction pushes, so it is a producer.
                // Otherwise the walk goes back past it: needing position 1 past a call that pops
                // two and pushes one means needing position 2 before it.
                if (need < pushed)
                {
                    found.Add(prior);
                }
                else if (popped >= 0)
                {
                    // A negative pop count means an unknown stack effect, and the walk stops on
                    // this path.
                    work.Push((prior, need + popped - pushed));
                }
            }
        }

        return found;
    }

    private static int Pushes(Instruction instruction) => instruction.OpCode.StackBehaviourPush switch
    {
        StackBehaviour.Push0 => 0,
        StackBehaviour.Push1_push1 => 2,
        StackBehaviour.Varpush
            => instruction.Operand is not MethodReference method
               || method.ReturnType.MetadataType == MetadataType.Void
                ? 0 : 1,
        _ => 1, // every other push behaviour pushes one value
    };

    private static int Pops(Instruction instruction) => instruction.OpCode.StackBehaviourPop switch
    {
        StackBehaviour.Pop0 => 0,
        StackBehaviour.Pop1 or StackBehaviour.Popi or StackBehaviour.Popref => 1,
        StackBehaviour.Pop1_pop1 or StackBehaviour.Popi_pop1 or StackBehaviour.Popi_popi
            or StackBehaviour.Popi_popi8 or StackBehaviour.Popi_popr4 or StackBehaviour.Popi_popr8
            or StackBehaviour.Popref_pop1 or StackBehaviour.Popref_popi => 2,
        StackBehaviour.Popi_popi_popi or StackBehaviour.Popref_popi_popi
            or StackBehaviour.Popref_popi_popi8 or StackBehaviour.Popref_popi_popr4
            or StackBehaviour.Popref_popi_popr8 or StackBehaviour.Popref_popi_popref => 3,
        StackBehaviour.Varpop
            => instruction.Operand is MethodReference method
                ? method.Parameters.Count + (method.HasThis && instruction.OpCode.Code != Code.Newobj ? 1 : 0)
                : -1,
        _ => -1, // unknown stack effect: the search stops here
    };

    private static bool IsCall(Instruction instruction) =>
        instruction.OpCode.Code is Code.Call or Code.Callvirt;

    /// <summary>The index of the parameter a load reads, not counting <c>this</c>; -1 for anything else.</summary>
    private static int ParameterIndex(MethodDefinition method, Instruction load)
    {
        int index;

        switch (load.OpCode.Code)
        {
            case Code.Ldarg_0:
                index = 0;
                break;
            case Code.Ldarg_1:
                index = 1;
                break;
            case Code.Ldarg_2:
                index = 2;
                break;
            case Code.Ldarg_3:
                index = 3;
                break;
            case Code.Ldarg_S or Code.Ldarg:
                // Cecil's parameter index already excludes this, so it is returned as is.
                return load.Operand is ParameterDefinition parameter ? parameter.Index : -1;
            default:
                return -1;
        }

        // In an instance method ldarg.0 is this, and it comes out as -1.
        return method.HasThis ? index - 1 : index;
    }
}
