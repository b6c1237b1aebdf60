// Stand-in for MonoMod's IL cursor, over the real Mono.Cecil: a context holding a method body,
// a cursor that finds instructions by pattern and inserts new ones, and the pattern tests. There
// is no game IL here, so the IL. hooks keep their manipulators and run none of them (see
// IL.RoR2.cs); emitting a delegate call, which needs MonoMod's own runtime, is not rebuilt.
using System;
using System.Linq;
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
        public MethodBody Body => Method.Body;
        public Collection<Instruction> Instrs => Body.Instructions;
    }

    public class ILLabel
    {
        public Instruction Target;
    }

    public class ILCursor
    {
        public ILCursor(ILContext context)
        {
            Context = context;
        }

        public ILContext Context { get; }

        // The cursor stands before the instruction at Index.
        public int Index { get; set; }

        public ILCursor Goto(int index)
        {
            Index = index;
            return this;
        }

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

        // Finds the next run of instructions that pass the tests in order, after the current one.
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            Collection<Instruction> instrs = Context.Instrs;
            for (int start = Index; start + predicates.Length <= instrs.Count; start++)
            {
                if (predicates.Select((predicate, i) => predicate(instrs[start + i])).All(match => match))
                {
                    Index = moveType == MoveType.After ? start + predicates.Length : start;
                    return true;
                }
            }
            return false;
        }

        public ILCursor Emit(OpCode opcode) => Insert(Instruction.Create(opcode));

        // A local's number stands for that local.
        public ILCursor Emit(OpCode opcode, int value) => Insert(opcode.OperandType == OperandType.InlineVar || opcode.OperandType == OperandType.ShortInlineVar ? Instruction.Create(opcode, Context.Body.Variables[value]) : Instruction.Create(opcode, value));

        public ILCursor EmitDelegate<T>(T callback) where T : Delegate => throw new NotSupportedException("Calling a delegate from IL needs MonoMod's runtime, which is not rebuilt here.");

        private ILCursor Insert(Instruction instruction)
        {
            Context.Instrs.Insert(Index++, instruction);
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchCall(this Instruction instr, Type type, string name) => instr.OpCode == OpCodes.Call && IsMethod(instr, type, name);

        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) => (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt) && IsMethod(instr, typeof(T), name);

        public static bool MatchLdsfld(this Instruction instr, Type type, string name) => instr.OpCode == OpCodes.Ldsfld && instr.Operand is FieldReference field && field.Name == name && field.DeclaringType.FullName == type.FullName.Replace('+', '/');

        public static bool MatchLdfld<T>(this Instruction instr, string name) => instr.OpCode == OpCodes.Ldfld && instr.Operand is FieldReference field && field.Name == name && field.DeclaringType.FullName == typeof(T).FullName.Replace('+', '/');

        public static bool MatchBrtrue(this Instruction instr, out ILLabel label) => MatchBranch(instr, OpCodes.Brtrue, OpCodes.Brtrue_S, out label);

        public static bool MatchBrfalse(this Instruction instr, out ILLabel label) => MatchBranch(instr, OpCodes.Brfalse, OpCodes.Brfalse_S, out label);

        public static bool MatchLdloc(this Instruction instr, out int index) => MatchLocal(instr, out index, OpCodes.Ldloc, OpCodes.Ldloc_S, OpCodes.Ldloc_0, OpCodes.Ldloc_1, OpCodes.Ldloc_2, OpCodes.Ldloc_3);

        public static bool MatchStloc(this Instruction instr, out int index) => MatchLocal(instr, out index, OpCodes.Stloc, OpCodes.Stloc_S, OpCodes.Stloc_0, OpCodes.Stloc_1, OpCodes.Stloc_2, OpCodes.Stloc_3);

        private static bool IsMethod(Instruction instr, Type type, string name) => instr.Operand is MethodReference method && method.Name == name && method.DeclaringType.FullName == type.FullName.Replace('+', '/');

        private static bool MatchBranch(Instruction instr, OpCode longForm, OpCode shortForm, out ILLabel label)
        {
            label = instr.OpCode == longForm || instr.OpCode == shortForm ? new ILLabel { Target = (Instruction)instr.Operand } : null;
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
    }
}
