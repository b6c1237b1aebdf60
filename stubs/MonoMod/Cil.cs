// Stand-in for MonoMod.Cil: a cursor that finds, removes and emits instructions in a method body
// read by Mono.Cecil, and the instruction matchers the plug-in uses. The stand-in game has no IL
// for the IL. hooks to rewrite, so the hooks keep their manipulators and run none of them.
using System;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace MonoMod.Cil
{
    public enum MoveType
    {
        Before,
        After
    }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public ILContext(MethodDefinition method)
        {
            Method = method;
        }

        public MethodDefinition Method { get; }

        public Mono.Cecil.Cil.MethodBody Body => Method.Body;

        public Collection<Instruction> Instrs => Method.Body.Instructions;
    }

    // A place to branch to: the instruction it was marked before.
    public class ILLabel
    {
        public Instruction Target;
    }

    // Stands before an instruction, its Next; emitted instructions go in before Next.
    public class ILCursor
    {
        private readonly ILContext context;
        private int index;

        public ILCursor(ILContext context)
        {
            this.context = context;
        }

        public Instruction Next => index < context.Instrs.Count ? context.Instrs[index] : null;

        public int Index
        {
            get => index;
            set => index = value;
        }

        public ILCursor Goto(int newIndex)
        {
            index = newIndex;
            return this;
        }

        public ILCursor Clone() => new ILCursor(context) { index = index };

        // Moves before the first run of instructions, from Next on, that the matchers accept in turn.
        public bool TryGotoNext(params Func<Instruction, bool>[] matchers)
        {
            for (int start = index; start + matchers.Length <= context.Instrs.Count; start++)
            {
                if (matchers.Select((match, offset) => match(context.Instrs[start + offset])).All(matched => matched))
                {
                    index = start;
                    return true;
                }
            }
            return false;
        }

        // The same, then moves after the run when asked to.
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] matchers)
        {
            bool found = TryGotoNext(matchers);
            if (found && moveType == MoveType.After)
            {
                index += matchers.Length;
            }
            return found;
        }

        public ILLabel DefineLabel() => new ILLabel();

        public void MarkLabel(ILLabel label) => label.Target = Next;

        /// <summary>
        /// Only the instruction is removed, and a label marked on it still targets it, unlike
        /// MonoMod, which moves such labels on to the instruction after it. MonoMod's Remove also
        /// returns the cursor, and this one returns nothing.
        /// </summary>
        public void Remove() => context.Instrs.RemoveAt(index);

        public void Emit(OpCode opCode) => Insert(Instruction.Create(opCode));

        // A local's number stands for that local.
        public void Emit(OpCode opCode, int value) => Insert(opCode.OperandType == OperandType.InlineVar || opCode.OperandType == OperandType.ShortInlineVar ? Instruction.Create(opCode, context.Method.Body.Variables[value]) : Instruction.Create(opCode, value));

        // The label must be marked first.
        public void Emit(OpCode opCode, ILLabel label) => Insert(Instruction.Create(opCode, label.Target ?? throw new InvalidOperationException("The label is not marked yet.")));

        // A call of the delegate's method, which must be static: the stand-in keeps no delegate
        // instances for the rewritten method to load.
        public void EmitDelegate<T>(T callback) where T : Delegate
        {
            if (callback.Target != null)
            {
                throw new NotSupportedException("Only delegates of static methods can be emitted.");
            }
            Insert(Instruction.Create(OpCodes.Call, context.Method.Module.ImportReference(callback.Method)));
        }

        private void Insert(Instruction instruction)
        {
            context.Instrs.Insert(index, instruction);
            index++;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdstr(this Instruction instr, string value) => instr.OpCode == OpCodes.Ldstr && (string)instr.Operand == value;

        public static bool MatchLdcR4(this Instruction instr, float value) => instr.OpCode == OpCodes.Ldc_R4 && (float)instr.Operand == value;

        public static bool MatchLdarg(this Instruction instr, int value)
        {
            OpCode[] shortForms = { OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Ldarg_2, OpCodes.Ldarg_3 };
            return value < shortForms.Length && instr.OpCode == shortForms[value]
                || (instr.OpCode == OpCodes.Ldarg_S || instr.OpCode == OpCodes.Ldarg) && instr.Operand is ParameterDefinition parameter && parameter.Sequence == value;
        }

        public static bool MatchCall(this Instruction instr, Type type, string name) => instr.OpCode == OpCodes.Call && instr.Operand is MethodReference method && method.DeclaringType.FullName == type.FullName && method.Name == name;

        public static bool MatchCall<T>(this Instruction instr, string name) => instr.MatchCall(typeof(T), name);

        public static bool MatchCallvirt<T>(this Instruction instr, string name) => instr.OpCode == OpCodes.Callvirt && instr.Operand is MethodReference method && method.DeclaringType.FullName == typeof(T).FullName && method.Name == name;

        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) => (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt) && instr.Operand is MethodReference method && method.DeclaringType.FullName == typeof(T).FullName && method.Name == name;

        public static bool MatchLdsfld(this Instruction instr, Type type, string name) => instr.OpCode == OpCodes.Ldsfld && instr.Operand is FieldReference field && field.DeclaringType.FullName == type.FullName.Replace('+', '/') && field.Name == name;

        public static bool MatchLdfld<T>(this Instruction instr, string name) => instr.OpCode == OpCodes.Ldfld && instr.Operand is FieldReference field && field.DeclaringType.FullName == typeof(T).FullName.Replace('+', '/') && field.Name == name;

        public static bool MatchBrtrue(this Instruction instr, out ILLabel label) => MatchBranch(instr, out label, OpCodes.Brtrue, OpCodes.Brtrue_S);

        public static bool MatchBrfalse(this Instruction instr, out ILLabel label) => MatchBranch(instr, out label, OpCodes.Brfalse, OpCodes.Brfalse_S);

        public static bool MatchLdloc(this Instruction instr, out int index) => MatchLocal(instr, out index, OpCodes.Ldloc, OpCodes.Ldloc_S, OpCodes.Ldloc_0, OpCodes.Ldloc_1, OpCodes.Ldloc_2, OpCodes.Ldloc_3);

        public static bool MatchStloc(this Instruction instr, out int index) => MatchLocal(instr, out index, OpCodes.Stloc, OpCodes.Stloc_S, OpCodes.Stloc_0, OpCodes.Stloc_1, OpCodes.Stloc_2, OpCodes.Stloc_3);

        private static bool MatchBranch(Instruction instr, out ILLabel label, params OpCode[] opCodes)
        {
            // Each match wraps the branch's target in a new label, so matching one branch twice
            // gives two different label objects. In MonoMod the branch already holds its label,
            // and the match hands back that same one.
            label = opCodes.Contains(instr.OpCode) ? new ILLabel { Target = (Instruction)instr.Operand } : null;
            return label != null;
        }

        // The short forms name locals 0 to 3 by their opcode; the others carry the local.
        private static bool MatchLocal(Instruction instr, out int index, OpCode longForm, OpCode shortForm, params OpCode[] numbered)
        {
            index = Array.IndexOf(numbered, instr.OpCode);
            if (index < 0 && (instr.OpCode == longForm || instr.OpCode == shortForm))
            {
                index = ((VariableDefinition)instr.Operand).Index;
            }
            return index >= 0;
        }

        public static bool MatchCallOrCallvirt(this Instruction instr, MethodBase called)
        {
            return (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt) && instr.Operand is MethodReference method
                && method.DeclaringType.FullName == called.DeclaringType.FullName && method.Name == called.Name
                && method.Parameters.Select(parameter => parameter.ParameterType.FullName).SequenceEqual(called.GetParameters().Select(parameter => parameter.ParameterType.FullName));
        }
    }
}
