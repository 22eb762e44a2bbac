/*
 * Decodes a method's IL byte array into ILInstruction objects, one per opcode, and renders a
 * listing in IL assembler style. A static constructor builds opcode lookup tables once. Each
 * instance holds the method's bytes and a cursor, position, which Next moves past one opcode and
 * its operand. GetEnumerator drives Next from offset zero to the end, and ToString enumerates to
 * print the body after a signature and header. Because the cursor is shared, a direct call to Next
 * or a second enumeration moves any enumeration already in progress.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Text;
using System.Reflection.Emit;
using System.Collections.Generic;

namespace CSharp
{
    public class ILReader : IEnumerable<ILInstruction>
    {
        private byte[] byteArray;
        private int position;
        private MethodBase enclosingMethod;
        private static OpCode[] oneByteOpCodes;
        private static OpCode[] twoByteOpCodes;

        /// <summary>
        /// Fills two 256-slot tables by reflecting over the public static OpCode fields. One-byte
        /// opcodes are indexed by their value, and two-byte opcodes, which all start with 0xFE, by
        /// their second byte. Slots with no opcode keep the default OpCode value.
        /// </summary>
        static ILReader()
        {
            oneByteOpCodes = new OpCode[0x100];
            twoByteOpCodes = new OpCode[0x100];
            foreach (FieldInfo fi in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                OpCode opCode = (OpCode)fi.GetValue(null);
                // OpCode.Value is a short, so two-byte values such as 0xFE01 are negative; the
                // cast to ushort turns 0xFE01 into 65025, which fails the one-byte test and lands
                // in twoByteOpCodes at index 0x01.
                ushort value = (ushort)opCode.Value;
                if (value < 0x100)
                {
                    oneByteOpCodes[value] = opCode;
                }
                else if ((value & 0xff00) == 0xfe00)
                {
                    twoByteOpCodes[value & 0xff] = opCode;
                }
            }
        }

        public ILReader(MethodBase enclosingMethod)
        {
            this.enclosingMethod = enclosingMethod;
            MethodBody mbody = enclosingMethod.GetMethodBody();
            // A method with no body, such as an abstract one, gets an empty array, so enumeration
            // yields nothing.
            this.byteArray = (mbody == null) ? new byte[0] : mbody.GetILAsByteArray();
            this.position = 0;
        }

        /// <summary>
        /// Builds a .method line with access, hidebysig, static or instance, return type name, name
        /// and parameters, then .maxstack, .locals and each instruction between braces; without a
        /// body it stops after .maxstack. Any access other than private prints as public, and
        /// constructors print a void return type.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            //method signature
            sb.Append(".method ");
            sb.Append(enclosingMethod.IsPrivate ? "private " : "public ");
            sb.Append(enclosingMethod.IsHideBySig ? "hidebysig " : "");
            sb.Append(enclosingMethod.IsStatic ? "static " : "instance ");
            sb.Append((enclosingMethod is MethodInfo ? ((MethodInfo)enclosingMethod).ReturnType : typeof(void)).Name);
            sb.Append(' ');
            sb.Append(enclosingMethod.Name);
            sb.Append('(');
            ParameterInfo[] parameters = enclosingMethod.GetParameters();
            for (int i = 0; i < parameters.Length; i++)
            {
                sb.Append(parameters[i]);
                if (i < parameters.Length - 1)
                {
                    sb.Append(',');
                }
            }
            sb.Append(')');
            sb.Append(' ');
            MethodImplAttributes flags = enclosingMethod.GetMethodImplementationFlags();

            //Code Attributes
            sb.Append("cil ");
            sb.Append("managed ");
            if ((flags & MethodImplAttributes.Native) == MethodImplAttributes.Native)
            {
                sb.Append("native ");
            }
            sb.Append(Environment.NewLine);
            sb.Append(".maxstack ");

            //method body
            MethodBody methodBody = enclosingMethod.GetMethodBody();
            if (methodBody != null)
            {
                sb.Append(methodBody.MaxStackSize);
                sb.Append(Environment.NewLine);
                sb.Append(".locals ");
                foreach (LocalVariableInfo local in methodBody.LocalVariables)
                {
                    sb.Append(local);
                    sb.Append(' ');
                }
                sb.Append(Environment.NewLine);
                sb.Append('{');
                sb.Append(Environment.NewLine);
                // Enumerating resets position to zero first, so the listing starts at the first
                // opcode whatever Next calls came before.
                foreach (ILInstruction ins in this)
                {
                    sb.Append('\t');
                    sb.Append(ins);
                    sb.Append(Environment.NewLine);
                }
                sb.Append('}');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Resets the cursor, yields Next until the cursor reaches the byte count, then resets it
        /// again; the final reset runs only when enumeration finishes, not when a caller stops
        /// early.
        /// </summary>
        public IEnumerator<ILInstruction> GetEnumerator()
        {
            this.position = 0;
            while (this.position < this.byteArray.Length)
            {
                yield return this.Next();
            }
            this.position = 0;  //make sure we get back to the same place
            yield break;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Decodes the instruction at position and leaves position on the first byte of the next
        /// one. The stored offset is that of the first opcode byte, including any 0xFE prefix; for
        /// example, a two-byte opcode at offset 10 is stored with offset 10, and its operand starts
        /// at 12.
        /// </summary>
        public ILInstruction Next()
        {
            int initialPos = this.position;
            OpCode code = OpCodes.Nop;
            int metadata = 0;

            byte b = this.ReadByte();
            // 0xFE is the prefix of every two-byte opcode, and the byte after it selects the entry
            // in twoByteOpCodes.
            if (b == 0xFE)
            {
                b = this.ReadByte();
                code = twoByteOpCodes[b];
            }
            else
            {
                code = oneByteOpCodes[b];
            }

            // Each case reads exactly the operand size that the OperandType implies, which keeps
            // position aligned on the next opcode; metadata tokens are read as raw 32-bit values
            // and left for the instruction class to interpret.
            switch (code.OperandType)
            {
                case OperandType.InlineNone:
                    return new InlineNoneInstruction(this.enclosingMethod, code, initialPos);
                case OperandType.ShortInlineBrTarget:
                    sbyte sbrTarget = this.ReadSByte();
                    return new ShortInlineBrTargetInstruction(this.enclosingMethod, code, initialPos, sbrTarget);
                case OperandType.InlineBrTarget:
                    int brTarget = this.ReadInt32();
                    return new InlineBrTargetInstruction(this.enclosingMethod, code, initialPos, brTarget);
                case OperandType.ShortInlineI:
                    sbyte operandByte = this.ReadSByte();
                    return new ShortInlineIInstruction(this.enclosingMethod, code, initialPos, operandByte);
                case OperandType.InlineI:
                    int operandInt = this.ReadInt32();
                    return new InlineIInstruction(this.enclosingMethod, code, initialPos, operandInt);
                case OperandType.InlineI8:
                    long operandLong = this.ReadInt64();
                    return new ShortInlineI8Instruction(this.enclosingMethod, code, initialPos, operandLong);
                case OperandType.ShortInlineR:
                    float sOperandSingle = this.ReadSingle();
                    return new ShortInlineRInstruction(this.enclosingMethod, code, initialPos, sOperandSingle);
                case OperandType.InlineR:
                    double operandDouble = this.ReadDouble();
                    return new InlineRInstruction(this.enclosingMethod, code, initialPos, operandDouble);
                // ShortInlineVar operands are unsigned bytes and InlineVar operands unsigned
                // 16-bit values, which allows local or argument indexes up to 255 and 65535.
                case OperandType.ShortInlineVar:
                    byte varOrdinalUByte = this.ReadByte();
                    return new ShortInlineVarInstruction(this.enclosingMethod, code, initialPos, varOrdinalUByte);
                case OperandType.InlineVar:
                    ushort varOrdinal = this.ReadUInt16();
                    return new InlineVarInstruction(this.enclosingMethod, code, initialPos, varOrdinal);
                case OperandType.InlineString:
                    metadata = this.ReadInt32();
                    return new InlineStringInstruction(this.enclosingMethod, code, initialPos, metadata);
                case OperandType.InlineSig:
                    metadata = this.ReadInt32();
                    return new InlineSigInstruction(this.enclosingMethod, code, initialPos, metadata);
                case OperandType.InlineField:
                    metadata = this.ReadInt32();
                    return new InlineFieldInstruction(this.enclosingMethod, code, initialPos, metadata);
                case OperandType.InlineType:
                    metadata = this.ReadInt32();
                    return new InlineTypeInstruction(this.enclosingMethod, code, initialPos, metadata);
                case OperandType.InlineTok:
                    metadata = this.ReadInt32();
                    return new InlineTokInstruction(this.enclosingMethod, code, initialPos, metadata);
                case OperandType.InlineMethod:
                    metadata = this.ReadInt32();
                    return new InlineMethodInstruction(this.enclosingMethod, code, initialPos, metadata);
                // The operand is a 32-bit count followed by that many 32-bit branch offsets; with
                // a count of 3 it takes 4 + 3 × 4 = 16 bytes.
                case OperandType.InlineSwitch:
                    //get the number of occurrences
                    int numberOfBranches = this.ReadInt32();
                    //get all the target branches
                    int[] branchTargets = new int[numberOfBranches];
                    for (int i = 0; i < numberOfBranches; i++)
                    {
                        branchTargets[i] = this.ReadInt32();
                    }
                    return new InlineSwitchInstruction(this.enclosingMethod, code, initialPos, branchTargets);
                // An operand type with no case here, such as InlinePhi, stops decoding with
                // BadImageFormatException.
                default:
                    throw new BadImageFormatException("Unexpected operand type: " + code.OperandType + ".");
            }
        }

        /// <summary>
        /// A read past the end of the array throws IndexOutOfRangeException, so decoding stops
        /// there on truncated IL.
        /// </summary>
        private byte ReadByte()
        {
            return this.byteArray[this.position++];
        }

        private sbyte ReadSByte()
        {
            return (sbyte)this.ReadByte();
        }

        /// <summary>
        /// Each multi-byte reader advances position first and then converts the bytes just passed,
        /// so position - 2 here is the start of the value; BitConverter uses the host's byte order.
        /// </summary>
        private ushort ReadUInt16()
        {
            this.position += 2;
            return BitConverter.ToUInt16(this.byteArray, this.position - 2);
        }

        private UInt32 ReadUInt32()
        {
            this.position += 4;
            return BitConverter.ToUInt32(this.byteArray, this.position - 4);
        }

        private UInt64 ReadUInt64()
        {
            this.position += 8;
            return BitConverter.ToUInt64(this.byteArray, this.position - 8);
        }

        private int ReadInt32()
        {
            this.position += 4;
            return BitConverter.ToInt32(this.byteArray, this.position - 4);
        }

        private Int64 ReadInt64()
        {
            this.position += 8;
            return BitConverter.ToInt64(this.byteArray, this.position - 8);
        }

        private float ReadSingle()
        {
            this.position += 4;
            return BitConverter.ToSingle(this.byteArray, this.position - 4);
        }

        private double ReadDouble()
        {
            this.position += 8;
            return BitConverter.ToDouble(this.byteArray, this.position - 8);
        }
    }
}
