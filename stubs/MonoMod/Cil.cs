// Stand-in for MonoMod.Cil: the IL context and cursor that IL. hook manipulators take. There is no
// game IL here (see IL.RoR2.cs), so no manipulator is ever run; the cursor works on the Mono.Cecil
// body it is given, which lets a manipulator be followed through the code.
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public ILContext(MethodDefinition method)
        {
            Method = method;
        }

        public MethodDefinition Method { get; }

        public IList<Instruction> Instrs => Method.Body.Instructions;
    }

    public enum MoveType
    {
        Before,
        After
    }

    public class ILCursor
    {
        private readonly ILContext context;

        public ILCursor(ILContext context)
        {
            this.context = context;
        }

        public int Index { get; set; }

        // Moves to the next instruction that matches all the predicates in a row, before or after it.
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            IList<Instruction> instrs = context.Instrs;
            for (int start = Index; start + predicates.Length <= instrs.Count; start++)
            {
                int matched = 0;
                while (matched < predicates.Length && predicates[matched](instrs[start + matched]))
                {
                    matched++;
                }
                if (matched == predicates.Length)
                {
                    Index = moveType == MoveType.After ? start + predicates.Length : start;
                    return true;
                }
            }
            return false;
        }

        public ILCursor Emit(OpCode opcode)
        {
            context.Instrs.Insert(Index++, Instruction.Create(opcode));
            return this;
        }

        // The delegate is kept in the emitted call's operand by its description only; nothing runs
        // the rewritten body here.
        public ILCursor EmitDelegate<T>(T del) where T : Delegate
        {
            context.Instrs.Insert(Index++, Instruction.Create(OpCodes.Ldstr, del.Method.ToString()));
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdcR4(this Instruction instr, float value) => instr.OpCode == OpCodes.Ldc_R4 && (float)instr.Operand == value;
    }
}
