/*
 * Checks the disassembler in two ways. It runs the built program on its own executable and reads
 * the printed listing, and it uses ILReader directly on the nested Box<T>, whose methods give
 * known instructions. The listing is matched by substrings, so spacing, tabs and the "[method]
 * opcode" form of each line are part of what is checked.
 */
using System;
using System.Linq;
using CSharp;
using Xunit;

namespace Tests
{
    public class ILReaderTests
    {
        [Fact]
        public void TheDisassemblerListsEachPublicMethodOfTheAssemblyItIsGiven()
        {
            string output = Programs.Run("CSharp.exe", "CSharp.exe");

            // F's listing runs from its .method header to the first closing brace, so body holds
            // only that method's lines.
            int start = output.IndexOf(".method public hidebysig instance Void F() cil managed");
            Assert.True(start >= 0, output);
            string body = output.Substring(start, output.IndexOf('}', start) - start);
            Assert.Contains(".maxstack 2", body);
            Assert.Contains(".locals System.Int32 (0) System.Int32 (1)", body);
            Assert.Contains("IL_0001: [Void F()] ldc.i4.5", body);
            Assert.Contains("IL_0003: [Void F()] ldc.i4.7", body);
            Assert.Contains("] add", body);
            Assert.Contains("] ldfld\tSystem.String s", body);
        }

        [Fact]
        public void TheListingResolvesFieldsInTheirGenericContextAndListsConstructors()
        {
            // Box<> is the open generic type, so the field must print with its parameter type T
            // and not a closed type.
            Assert.Contains("] ldfld\tT value", new ILReader(typeof(Box<>).GetMethod("Get")).ToString());

            string constructor = new ILReader(typeof(Box<>).GetConstructors()[0]).ToString();
            Assert.StartsWith(".method public hidebysig instance Void .ctor(T value)", constructor);
            Assert.Contains("] stfld\tT value", constructor);
        }

        [Fact]
        public void ShortConstantsAreSignedAndEachEnumerationStartsAtTheFirstInstruction()
        {
            ILReader reader = new ILReader(typeof(Box<>).GetMethod("Minus"));
            // Breaking out after one instruction leaves an enumeration partly used. The later
            // First calls show that each new enumeration starts again at offset 0.
            foreach (ILInstruction instruction in reader)
            {
                break;
            }

            ILInstruction constant = reader.First(instruction => instruction.Opcode.Name == "ldc.i4.s");
            // -3 fits the one-byte signed ldc.i4.s form; if that byte (0xFD) were read as unsigned
            // it would give 253. The operand is fetched by reflection on the instance's runtime
            // type and converted whatever its numeric type.
            Assert.Equal(-3, Convert.ToInt32(constant.GetType().GetProperty("Operand").GetValue(constant)));
            Assert.Equal(0, reader.First().Offset);
        }

        class Box<T>
        {
            private T value;

            public Box(T value)
            {
                this.value = value;
            }

            public T Get()
            {
                return this.value;
            }

            public int Minus()
            {
                return -3 + this.value.GetHashCode();
            }
        }
    }
}
