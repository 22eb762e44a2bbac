/*
 * Represents decoded IL instructions as immutable objects. An abstract base records the opcode,
 * the byte offset within the method body and the method that contains it. Each concrete subclass
 * adds one operand of a particular kind: type token, metadata token, 32-bit integer, byte variable
 * ordinal, switch target table, single or double float. Every value is fixed in the constructor
 * and read back through get-only properties. LineInfo separately pairs a source file name with a
 * line number.
 */
using System;
using System.Text;
using System.Reflection;

namespace CSharp
{
    public abstract class ILInstruction
    {
        readonly System.Reflection.Emit.OpCode opcode;
        readonly int offset;
        readonly MethodBase enclosingMethod;

        protected ILInstruction(MethodBase enclosingMethod, System.Reflection.Emit.OpCode opcode, int offset)
        {
            this.opcode = opcode;
            this.offset = offset;
            this.enclosingMethod = enclosingMethod;
        }

        /// <summary>
        /// Builds a disassembly-style line: "IL_", the offset in lowercase hex left-padded with
        /// zeros to four digits, the enclosing method in brackets, then the opcode name. For
        /// example, offset 26 becomes "1a" and is padded to "IL_001a".
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder("IL_");

            string offset = Convert.ToString(this.offset, 16);
            // Pads only up to four digits; a longer hex string, such as 5 digits for offset 65536,
            // gets no padding and is never truncated.
            for (int i = 0; i < 4 - offset.Length; i++)
                builder.Append('0');
            builder.Append(offset);
            builder.Append(": [");
            // Append(object) uses the method's ToString, so the bracketed text is whatever
            // signature reflection renders for it.
            builder.Append(enclosingMethod);
            builder.Append("] ");
            builder.Append(opcode);

            return builder.ToString();
        }

        public System.Reflection.Emit.OpCode Opcode
        {
            get { return this.opcode; }
        }

        public int Offset
        {
            get { return this.offset; }
        }

        public MethodBase EnclosingMethodBody
        {
            get { return enclosingMethod; }
        }
    }

    internal class InlineTypeInstruction : ILInstruction
    {
        readonly int typeToken;

        public InlineTypeInstruction(MethodBase enclosingMethod, System.Reflection.Emit.OpCode opcode, int offset, int typeToken)
            : base(enclosingMethod, opcode, offset)
        {
            this.typeToken = typeToken;
        }

        public int TypeToken
        {
            get { return typeToken; }
        }
    }

    internal class InlineTokInstruction : ILInstruction
    {
        readonly int refTok;

        public InlineTokInstruction(MethodBase enclosingMethod, System.Reflection.Emit.OpCode opcode, int offset, int refTok) : base(enclosingMethod, opcode, offset)
        {
            this.refTok = refTok;
        }

        public int RefTok
        {
            get { return refTok; }
        }
    }

    internal class InlineIInstruction : ILInstruction
    {
        readonly int operand;

        public InlineIInstruction(MethodBase enclosingMethod, System.Reflection.Emit.OpCode opcode, int offset, int operand)
            : base(enclosingMethod, opcode, offset)
        {
            this.operand = operand;
        }

        public int Operand
        {
            get { return operand; }
        }
    }

    internal class ShortInlineVarInstruction : ILInstruction
    {
        /// <summary>
        /// A byte holds ordinals 0 to 255, the range of the short-form variable opcodes.
        /// </summary>
        readonly byte varOrdinal;

        public ShortInlineVarInstruction(MethodBase enclosingMethod, System.Reflection.Emit.OpCode opcode, int offset, byte varOrdinal)
            : base(enclosingMethod, opcode, offset)
        {
            this.varOrdinal = varOrdinal;
        }

        public byte VarOrdinal
        {
            get { return varOrdinal; }
        }
    }

    internal class InlineSwitchInstruction : ILInstruction
    {
        /// <summary>
        /// The array is kept by reference and returned as-is, so the constructor's caller and every
        /// reader of Switches share one array whose contents are not frozen.
        /// </summary>
        readonly int[] switches;

        public InlineSwitchInstruction(MethodBase enclosingMethod, System.Reflection.Emit.OpCode opcode, int offset, int[] switches)
            : base(enclosingMethod, opcode, offset)
        {
            this.switches = switches;
        }

        public int[] Switches
        {
            get { return switches; }
        }
    }

    internal class ShortInlineRInstruction : ILInstruction
    {
        readonly float operand;

        public ShortInlineRInstruction(MethodBase enclosingMethod, System.Reflection.Emit.OpCode opcode, int offset, float operand)
            : base(enclosingMethod, opcode, offset)
        {
            this.operand = operand;
        }

        public float Operand
        {
            get { return operand; }
        }
    }

    /// <summary>
    /// Deriving from MarshalByRefObject lets instances cross application domain boundaries by
    /// reference rather than by copy.
    /// </summary>
    public class LineInfo : MarshalByRefObject
    {
        readonly string fileName;
        /// <summary>
        /// An unsigned 64-bit field, so negative line numbers cannot be stored.
        /// </summary>
        readonly ulong lineNumber;

        public LineInfo(string fileName, ulong lineNumber)
        {
            this.fileName = fileName;
            this.lineNumber = lineNumber;
        }

        public ulong LineNumber
        {
            get { return this.lineNumber; }
        }

        public string FileName
        {
            get { return fileName; }
        }
    }

    internal class InlineRInstruction : ILInstruction
    {
        /// <summary>
        /// Holds the full 64-bit floating operand; ShortInlineRInstruction is the 32-bit
        /// counterpart.
        /// </summary>
        readonly double operand;

        public InlineRInstruction(MethodBase enclosingMethod, System.Reflection.Emit.OpCode opcode, int offset, double operand) : base(enclosingMethod, opcode, offset)
        {
            this.operand = operand;
        }

        public double Operand
        {
            get { return operand; }
        }
    }
}
