using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Skills;

namespace SubSkillsDisplay
{
    // Finds the places that put an override in a skill slot: calls to
    // `GenericSkill.SetSkillOverride`, and stores into the override fields of
    // `SkillStateOverrideData` and `SkillTransformationController/SkillDefRelationship`.
    // A site resolves its slot from the field it is stored into, or from the slot argument
    // handed to `SetSkillOverride`, or failing that from the `GetSkill` indexers upstream.
    internal static class SkillOverrideSites
    {
        /// <summary>
        /// Keys are "DeclaringType.FullName::FieldName", matching the string built at the stfld
        /// check; a null value marks a holder whose field names no slot.
        /// </summary>
        private static readonly Dictionary<string, string> overrideHolderFields = new Dictionary<string, string>
        {
            ["EntityStates.SkillStateOverrideData::primarySkillOverride"] = "Primary",
            ["EntityStates.SkillStateOverrideData::secondarySkillOverride"] = "Secondary",
            ["EntityStates.SkillStateOverrideData::utilitySkillOverride"] = "Utility",
            ["EntityStates.SkillStateOverrideData::specialSkillOverride"] = "Special",
            ["RoR2.SkillTransformationController/SkillDefRelationship::overrideSkillDef"] = null,
        };

        // GetSkill's index order: primary, secondary, utility, special.
        private static readonly string[] slotNames = { "Primary", "Secondary", "Utility", "Special" };

        // How many method boundaries a value is followed up into its callers.
        private const int MaximumWrapperDepth = 2;

        /// <summary>
        /// One place where an override skill is loaded: the method, the instruction that pushes it,
        /// and its slot name, or null when none could be resolved.
        /// </summary>
        internal readonly struct Site
        {
            internal readonly MethodDefinition method;
            internal readonly Instruction load;
            internal readonly string slot;

            internal Site(MethodDefinition method, Instruction load, string slot)
            {
                this.method = method;
                this.load = load;
                this.slot = slot;
            }
        }

        internal static List<Site> Find(ModuleDefinition module)
        {
            List<MethodDefinition> methods = module.GetTypes()
                .SelectMany(type => type.Methods)
                .Where(method => method.HasBody)
                .ToList();

            // Only calls to this module's own methods resolve to definitions.
            Dictionary<MethodDefinition, List<(MethodDefinition caller, Instruction call)>> callSites =
                new Dictionary<MethodDefinition, List<(MethodDefinition caller, Instruction call)>>();
            foreach (MethodDefinition method in methods)
            {
                foreach (Instruction instruction in method.Body.Instructions)
                {
                    if (!IsCall(instruction))
                    {
                        continue;
                    }

                    if (instruction.Operand is MethodDefinition callee)
                    {
                        if (!callSites.TryGetValue(callee, out List<(MethodDefinition, Instruction)> callers))
                        {
                            callSites[callee] = callers = new List<(MethodDefinition, Instruction)>();
                        }

                        callers.Add((method, instruction));
                    }
                }
            }

            List<Site> sites = new List<Site>();
            foreach (MethodDefinition method in methods)
            {
                foreach (Instruction instruction in method.Body.Instructions)
                {
                    if (IsCall(instruction) && instruction.Operand is MethodReference call &&
                        call.Name == "SetSkillOverride" &&
                        call.DeclaringType.FullName == "RoR2.GenericSkill")
                    {
                        // SetSkillOverride's skill argument sits one below the stack top at the
                        // call and its slot argument three below; those offsets follow from the
                        // four values the call pops, receiver first.
                        Follow(method, instruction, 1, 3, null, callSites, 0, sites);
                        continue;
                    }

                    if (instruction.OpCode.Code == Code.Stfld &&
                        instruction.Operand is FieldReference field &&
                        overrideHolderFields.TryGetValue(field.DeclaringType.FullName + "::" + field.Name, out string knownSlot))
                    {
                        // A stfld pops the object and then the value, so the stored override is
                        // the top item; the slot comes from the field's name, and for
                        // SkillDefRelationship, which maps to null, no slot is known.
                        Follow(method, instruction, 0, -1, knownSlot, callSites, 0, sites);
                    }
                }
            }

            // The same load can be reached from several consumers; the first one found wins.
            return sites
                .GroupBy(site => (site.method, site.load))
                .Select(group => group.First())
                .ToList();
        }

        // Follows a value, skillFromTop items below the stack top at the consumer, back to where
        // it's produced, and through parameters into the method's callers, at most
        // MaximumWrapperDepth method boundaries up.
        private static void Follow(
            MethodDefinition method,
            Instruction consumer,
            int skillFromTop,
            int slotFromTop,
            string knownSlot,
            Dictionary<MethodDefinition, List<(MethodDefinition caller, Instruction call)>> callSites,
            int depth,
            List<Site> sites)
        {
            string slot = knownSlot;
            int parameter = -1;
            if (slot == null && slotFromTop >= 0)
            {
                // parameter comes back only when the slot operand is a method argument, so a
                // caller's slot value can be followed through the same call.
                slot = SlotAt(method, consumer, slotFromTop, out parameter);
            }

            foreach (Instruction producer in Producers(method, consumer, skillFromTop))
            {
                switch (producer.OpCode.Code)
                {
                    case Code.Call:
                    case Code.Callvirt:
                    case Code.Ldfld:
                    case Code.Ldsfld:
                        // A call or field load is the end of the trail: the override skill value
                        // comes from here, so the site is recorded at this instruction.
                        sites.Add(new Site(method, producer, slot));
                        break;
                    case Code.Ldelem_Ref:
                        // ldelem.ref pops the array first and the index second, so the array sits
                        // one below the top; the skill is followed into whatever produced that
                        // array, on the same method and depth.
                        Follow(method, producer, 1, -1, slot, callSites, depth, sites);
                        break;
                    default:
                        // Any other producer is followed up only when it is a parameter load and
                        // the method's callers are known; otherwise it is dropped with no site.
                        int argument = ParameterIndex(method, producer);
                        if (argument >= 0 && depth < MaximumWrapperDepth &&
                            callSites.TryGetValue(method, out List<(MethodDefinition caller, Instruction call)> callers))
                        {
                            int parameters = method.Parameters.Count;
                            foreach ((MethodDefinition caller, Instruction call) in callers)
                            {
                                // At a call the last argument is on top, so parameter k of n is
                                // n-1-k below the top; with 3 parameters, parameter 0 is 2 below.
                                // For instance methods the receiver lies deeper and is not
                                // counted, since ParameterIndex drops it.
                                Follow(caller, call, parameters - 1 - argument,
                                    slot == null && parameter >= 0 ? parameters - 1 - parameter : -1,
                                    slot, callSites, depth + 1, sites);
                            }
                        }
                        break;
                }
            }
        }

        // The slot a consumer's operand fromTop items below the stack top names: a GenericSkill
        // field whose name holds a slot name, or a GetSkill call with a constant index. Otherwise
        // a method parameter is returned in parameter so a caller's value can be followed.
        // Null when a producer names no slot or producers disagree.
        private static string SlotAt(MethodDefinition method, Instruction consumer, int fromTop, out int parameter)
        {
            parameter = -1;
            string slot = null;
            foreach (Instruction operand in Producers(method, consumer, fromTop))
            {
                string name = null;
                if ((operand.OpCode.Code == Code.Ldfld || operand.OpCode.Code == Code.Ldsfld) &&
                    operand.Operand is FieldReference field && field.FieldType.FullName == "RoR2.GenericSkill")
                {
                    name = slotNames.FirstOrDefault(candidate =>
                        field.Name.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                else if (IsCall(operand) && operand.Operand is MethodReference getSkill &&
                    getSkill.Name == "GetSkill" && getSkill.DeclaringType.FullName == "RoR2.SkillLocator")
                {
                    // GetSkill's index is the value popped first, so position 0 below the call;
                    // the first producer that is a constant decides, and -1 or an out-of-range
                    // index gives no slot.
                    int index = Producers(method, operand, 0).Select(ConstantInt).FirstOrDefault(value => value != null) ?? -1;
                    name = index >= 0 && index < slotNames.Length ? slotNames[index] : null;
                }
                else
                {
                    // This leaves name null, so the whole lookup still returns null below; only
                    // the parameter index survives for the caller to use.
                    parameter = ParameterIndex(method, operand);
                }

                // A single producer naming no slot, or two naming different slots, makes the whole
                // answer null rather than a guess.
                if (name == null || (slot != null && slot != name))
                {
                    return null;
                }

                slot = name;
            }

            return slot;
        }

        private static int? ConstantInt(Instruction instruction)
        {
            switch (instruction.OpCode.Code)
            {
                case Code.Ldc_I4_M1: return -1;
                case Code.Ldc_I4_0: return 0;
                case Code.Ldc_I4_1: return 1;
                case Code.Ldc_I4_2: return 2;
                case Code.Ldc_I4_3: return 3;
                // ldc.i4.s carries an sbyte operand; unboxing it straight to int would throw,
                // hence the sbyte cast first.
                case Code.Ldc_I4_S: return (sbyte)instruction.Operand;
                case Code.Ldc_I4: return (int)instruction.Operand;
            }

            return null;
        }

        // The instructions that push the value lying fromTop items below the stack top when
        // control reaches the consumer: 0 is what the consumer pops first.
        internal static List<Instruction> Producers(MethodDefinition method, Instruction consumer, int fromTop)
        {
            // Control can reach one instruction from any instruction whose branch operand is it.
            Dictionary<Instruction, List<Instruction>> predecessors = new Dictionary<Instruction, List<Instruction>>();
            foreach (Instruction instruction in method.Body.Instructions)
            {
                IEnumerable<Instruction> targets = instruction.Operand is Instruction target
                    ? new[] { target }
                    : (instruction.Operand as Instruction[] ?? Enumerable.Empty<Instruction>());
                foreach (Instruction candidate in targets)
                {
                    if (!predecessors.TryGetValue(candidate, out List<Instruction> preceding))
                    {
                        predecessors[candidate] = preceding = new List<Instruction>();
                    }

                    preceding.Add(instruction);
                }
            }

            List<Instruction> producers = new List<Instruction>();
            HashSet<(Instruction, int)> visited = new HashSet<(Instruction, int)>();
            Stack<(Instruction instruction, int above)> work = new Stack<(Instruction, int)>();
            work.Push((consumer, fromTop));

            // Bounds branchy methods.
            while (work.Count > 0 && visited.Count < 256)
            {
                (Instruction instruction, int above) = work.Pop();
                // The same instruction reached at the same depth along two paths is walked once,
                // which also ends loops.
                if (!visited.Add((instruction, above)))
                {
                    continue;
                }

                List<Instruction> preceding = new List<Instruction>();

                // Reached by falling out of the previous instruction.
                Instruction previous = instruction.Previous;
                // Unconditional branches, returns and throws never fall through, so they can't
                // precede the next instruction; conditional branches can and are kept.
                if (previous != null && previous.OpCode.FlowControl != FlowControl.Branch &&
                    previous.OpCode.FlowControl != FlowControl.Return && previous.OpCode.FlowControl != FlowControl.Throw)
                {
                    preceding.Add(previous);
                }

                if (predecessors.TryGetValue(instruction, out List<Instruction> branched))
                {
                    preceding.AddRange(branched);
                }

                foreach (Instruction candidate in preceding)
                {
                    int pushed = Pushes(candidate);
                    int popped = Pops(candidate);
                    // The candidate pushed the wanted value when the wanted depth lies within what
                    // it pushed; for instance a one-push instruction with above 0.
                    if (above < pushed)
                    {
                        producers.Add(candidate);
                        continue;
                    }

                    // An unknown pop count makes the stack depth above it unknowable, so that path
                    // is abandoned.
                    if (popped < 0)
                    {
                        continue;
                    }

                    // Stepping back over the candidate: the wanted value was above-pushed deep
                    // before it pushed, and popped more deep before it popped.
                    work.Push((candidate, above + popped - pushed));
                }
            }

            return producers;
        }

        private static int Pushes(Instruction instruction)
        {
            switch (instruction.OpCode.StackBehaviourPush)
            {
                case StackBehaviour.Push0: return 0;
                case StackBehaviour.Push1_push1: return 2;
                case StackBehaviour.Varpush:
                    // For a call, void returns push nothing; calli has no MethodReference operand
                    // and is taken as pushing nothing.
                    return !(instruction.Operand is MethodReference method) || method.ReturnType.MetadataType == MetadataType.Void ? 0 : 1;
                default: return 1;
            }
        }

        // -1 where the count can't be told from the instruction.
        private static int Pops(Instruction instruction)
        {
            switch (instruction.OpCode.StackBehaviourPop)
            {
                case StackBehaviour.Pop0: return 0;
                case StackBehaviour.Pop1:
                case StackBehaviour.Popi:
                case StackBehaviour.Popref: return 1;
                case StackBehaviour.Pop1_pop1:
                case StackBehaviour.Popi_pop1:
                case StackBehaviour.Popi_popi:
                case StackBehaviour.Popi_popi8:
                case StackBehaviour.Popi_popr4:
                case StackBehaviour.Popi_popr8:
                case StackBehaviour.Popref_pop1:
                case StackBehaviour.Popref_popi:
                    return 2;
                case StackBehaviour.Popi_popi_popi:
                case StackBehaviour.Popref_popi_popi:
                case StackBehaviour.Popref_popi_popi8:
                case StackBehaviour.Popref_popi_popr4:
                case StackBehaviour.Popref_popi_popr8:
                case StackBehaviour.Popref_popi_popref:
                    return 3;
                case StackBehaviour.Varpop:
                    if (instruction.Operand is MethodReference method)
                    {
                        int count = method.Parameters.Count;
                        // newobj creates its receiver instead of popping one, so only its listed
                        // parameters are popped.
                        if (method.HasThis && instruction.OpCode.Code != Code.Newobj)
                        {
                            count++;
                        }

                        return count;
                    }

                    return -1;
                default: return -1;
            }
        }

        private static bool IsCall(Instruction instruction) =>
            instruction.OpCode.Code == Code.Call || instruction.OpCode.Code == Code.Callvirt;

        private static int ParameterIndex(MethodDefinition method, Instruction load)
        {
            int argument;
            switch (load.OpCode.Code)
            {
                case Code.Ldarg_0: argument = 0; break;
                case Code.Ldarg_1: argument = 1; break;
                case Code.Ldarg_2: argument = 2; break;
                case Code.Ldarg_3: argument = 3; break;
                case Code.Ldarg:
                case Code.Ldarg_S:
                    return load.Operand is ParameterDefinition parameter ? parameter.Index : -1;
                default: return -1;
            }

            // In an instance method ldarg.0 is this, so argument 1 is parameter 0 and this itself
            // comes out as -1.
            return method.HasThis ? argument - 1 : argument;
        }
    }
}
