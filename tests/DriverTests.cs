/*
 * Exercises the process-wide driver end to end against a precompiled global.asax assembly,
 * mscorlib and this test assembly itself. Each test gets a fresh instance whose constructor takes
 * handles for the image, its global_asax class and mscorlib from the shared driver. The helpers
 * turn method names and class handles into the values the tests assert. Tests cover lookups, type
 * shapes, method bodies and tokens, custom attributes, source and line mappings, invalidation, and
 * an external client run on a scope file. Handles are plain ints, with -1 as the invalid answer
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using CSharp;
using Xunit;

// The driver is one per process: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Fixture that the custom-attribute test reads back through the driver. It carries two
    /// positional arguments on Obsolete, a positional and a named argument on DebuggerDisplay, and
    /// Description on a field and on a parameter.
    /// </summary>
    [Obsolete("old", false)]
    [DebuggerDisplay("{field}", Name = "sample")]
    public class AttributeSample
    {
        [Description("a field")]
        public int field;

        public void Take([Description("a parameter")] int value)
        {
        }
    }

    public class DriverTests
    {
        /// <summary>
        /// The precompiled App_global.asax.dll is looked up in the directory the tests run from.
        /// </summary>
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string GlobalAsax = Path.Combine(BaseDirectory, "App_global.asax.dll");

        /// <summary>
        /// xUnit builds a new instance for every test, so these run before each one. GetDriver
        /// returns the current shared driver, which is a different object once the invalidation
        /// test has replaced it.
        /// </summary>
        private readonly Driver driver = Driver.GetDriver();
        private readonly int image;
        private readonly int globalAsax;
        private readonly int mscorlib;

        public DriverTests()
        {
            this.image = this.driver.FindImage(GlobalAsax);
            this.globalAsax = this.driver.FindClass(this.image, "global_asax", "ASP");
            this.mscorlib = this.driver.GetImage("mscorlib");
        }

        /// <summary>
        /// Searches declared instance methods, then static ones, and returns the first whose name
        /// matches. For overloads such as Monitor.Enter, this is whichever the driver lists first.
        /// No match throws ArgumentException carrying the name.
        /// </summary>
        private int Method(int cls, string name)
        {
            foreach (int[] methods in new int[][] { this.driver.ClassGetDeclaredInstanceMethods(cls), this.driver.ClassGetDeclaredStaticMethods(cls) })
                foreach (int method in methods)
                    if (this.driver.MethodGetName(method) == name)
                        return method;
            throw new ArgumentException(name);
        }

        /// <summary>
        /// Maps class handles to the driver's slash-separated names, keeping their order.
        /// </summary>
        private List<string> Names(int[] classes)
        {
            List<string> names = new List<string>();
            foreach (int cls in classes)
                names.Add(this.driver.ClassGetName(cls));
            return names;
        }

        [Fact]
        public void TheScopeClientPrintsTheImageOfEachDllOfAShiftJisScopeFile()
        {
            // A GUID keeps the scope file name unique, and the non-ASCII names check that the
            // client copes with such paths.
            string scope = Path.Combine(Path.GetTempPath(), "スコープ" + Guid.NewGuid() + ".scope");
            string missing = Path.Combine(Path.GetTempPath(), "無い.dll");
            // Three lines of label,path, written with code page 932, so the client must decode the
            // file in that same encoding; the last path is never created.
            File.WriteAllText(scope, "全体," + GlobalAsax + "\r\n道具," + Path.Combine(BaseDirectory, "CSharp.exe") + "\r\n無い," + missing + "\r\n", Encoding.GetEncoding(932));
            try
            {
                string output = Programs.Run("CSharpClient.exe", scope);
                // The expected output is each path followed by its image handle. Handles are
                // handed out from 0 in the order found, so the two loadable files get 0 and 1 and
                // the absent file gets -1.
                Assert.Equal(GlobalAsax + "\n0\n" + Path.Combine(BaseDirectory, "CSharp.exe") + "\n1\n" + missing + "\n-1\n", output);
            }
            finally
            {
                File.Delete(scope);
            }
        }

        [Fact]
        public void InvalidateDriverDropsTheDriverAndTheNextOneStartsAfresh()
        {
            // GetDriver returns the single current instance until it is invalidated.
            Assert.Same(this.driver, Driver.GetDriver());
            StartAfreshAndInvalidate(this.driver);
            // The drivers created in the helper are no longer referenced, so this collection and
            // finalization may reclaim them before the next checks.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // After the helper's second invalidation, GetDriver builds yet another driver, whose
            // first image again gets handle 0. The old instance still answers with the handle it
            // gave out earlier.
            Assert.Equal(0, Driver.GetDriver().FindImage(GlobalAsax));
            Assert.Equal(this.image, this.driver.FindImage(GlobalAsax));
        }

        /// <summary>
        /// Kept out of line so the replacement driver lives only in this frame, and no reference to
        /// it stays in the test method when that method calls GC.Collect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartAfreshAndInvalidate(Driver old)
        {
            Driver.InvalidateDriver();
            Driver next = Driver.GetDriver();
            Assert.NotSame(old, next);
            // A new driver starts with no images, so the first image it loads gets 0.
            Assert.Equal(0, next.FindImage(Path.Combine(BaseDirectory, "CSharp.exe")));
            Driver.InvalidateDriver();
        }

        [Fact]
        public void UnderMemoryPressureTheProxyClearsTheCachesAndHandlesStayValid()
        {
            int method = this.Method(this.globalAsax, "Application_Error");
            byte[] bytecode = this.driver.MethodGetBytecode(method);

            // 300 << 20 is 314,572,800 bytes. Writing the last byte touches the allocation, and
            // both answers must come back unchanged after it.
            byte[] pressure = new byte[300 << 20];
            pressure[pressure.Length - 1] = 1;
            Assert.Equal(bytecode, this.driver.MethodGetBytecode(method));
            Assert.Equal("Application_Error", this.driver.MethodGetName(method));
            // Keeps the array reachable until after the assertions.
            GC.KeepAlive(pressure);
        }

        [Fact]
        public void ImagesAreFoundByPathAndByNameAndDescribed()
        {
            Assert.Equal(this.image, this.driver.FindImage(GlobalAsax));
            // The full assembly name resolves back to the same image, and so does the simple name
            // on its own.
            string name = this.driver.ImageGetAssemblyName(this.image);
            Assert.StartsWith("App_global.asax, Version=", name);
            Assert.Equal(this.image, this.driver.GetImage(name));
            Assert.Equal(this.image, this.driver.GetImage("App_global.asax"));
            // A referenced assembly is listed by its full name.
            Assert.Contains(typeof(System.Web.HttpApplication).Assembly.FullName, this.driver.ImageGetRefrencedAssamblies(this.image));

            int[] classes = this.driver.ImageAllClasses(this.image);
            Assert.Equal(classes.Length, this.driver.NumberOfClasses(this.image));
            Assert.Contains("ASP/global_asax", this.Names(classes));
            Assert.Contains("__ASP/FastObjectFactory_app_global_asax", this.Names(classes));
            // The symbol file sits beside the dll with a .pdb extension; for mscorlib the path is
            // null.
            Assert.Equal(Path.ChangeExtension(GlobalAsax, ".pdb"), this.driver.GetPdbPath(this.image));
            Assert.Null(this.driver.GetPdbPath(this.mscorlib));
        }

        [Fact]
        public void WhatCannotBeLoadedOrFoundIsInvalid()
        {
            // Each of these gives -1: a missing file, a file that is not an assembly, an unknown
            // assembly name, an unknown class, a null namespace for Int32, and image handle 31
            // with a namespace that is not loaded.
            Assert.Equal(-1, this.driver.FindImage(Path.Combine(BaseDirectory, "no-such.dll")));
            Assert.Equal(-1, this.driver.FindImage(Path.Combine(BaseDirectory, "CSharp.exe.config")));
            Assert.Equal(-1, this.driver.GetImage("NoSuchAssembly"));
            Assert.Equal(-1, this.driver.FindClass(this.image, "NoSuchClass", "ASP"));
            Assert.Equal(-1, this.driver.FindClass(this.mscorlib, "Int32", null));
            Assert.Equal(-1, this.driver.FindClass(31, "RoleInfo", "DotNetNuke/Security/Roles"));
        }

        [Fact]
        public void AClassIsDescribedWithItsParentImageMembersAndInterfaces()
        {
            // global_asax derives from HttpApplication, declares no static constructor and no
            // instance fields, and has exactly one static field.
            int cls = this.globalAsax;
            Assert.Equal("ASP/global_asax", this.driver.ClassGetName(cls));
            Assert.Equal("System/Web/HttpApplication", this.driver.ClassGetName(this.driver.ClassGetParent(cls)));
            Assert.Equal(this.image, this.driver.ClassGetImage(cls));
            Assert.True(this.driver.ClassIsPublic(cls));
            Assert.False(this.driver.ClassIsAbstract(cls) || this.driver.ClassIsInterface(cls) || this.driver.ClassIsValueType(cls));
            Assert.Contains("System/Web/IHttpHandler", this.Names(this.driver.ClassGetDeclaredInterfaces(cls)));
            Assert.Equal(-1, this.driver.ClassGetStaticCtor(cls));
            Assert.Equal(new int[0], this.driver.ClassGetDeclaredInstanceFields(cls));
            Assert.Single(this.driver.ClassGetDeclaredStaticFields(cls));

            List<string> instance = new List<string>();
            foreach (int method in this.driver.ClassGetDeclaredInstanceMethods(cls))
                instance.Add(this.driver.MethodGetName(method));
            // Declared instance methods come back in declaration order, with the instance
            // constructor last. The one static method is listed separately.
            Assert.Equal(new string[] { "Application_Start", "Application_End", "Session_Start", "Session_End", "Application_BeginRequest", "Application_EndRequest", "Application_Error", "get_Profile", ".ctor" }, instance.ToArray());
            int[] statics = this.driver.ClassGetDeclaredStaticMethods(cls);
            Assert.Equal("CreateVisitorId", this.driver.MethodGetName(Assert.Single(statics)));

            // Object has no parent, so its parent is -1. DBNull has a static constructor, and
            // ClassGetStaticCtor returns the same handle that the name search finds for .cctor.
            int objectClass = this.driver.FindClass(this.mscorlib, "Object", "System");
            Assert.Equal(-1, this.driver.ClassGetParent(objectClass));
            int dbNull = this.driver.FindClass(this.mscorlib, "DBNull", "System");
            Assert.Equal(this.driver.ClassGetStaticCtor(dbNull), this.Method(dbNull, ".cctor"));
            Assert.True(this.driver.MethodIsClassConstructor(this.driver.ClassGetStaticCtor(dbNull)));
        }

        [Fact]
        public void GenericByRefPointerArrayAndPrimitiveTypesAreTakenApart()
        {
            // A namespace written with backslashes or dots resolves to the same class as the slash
            // form.
            Assert.Equal(this.driver.FindClass(this.mscorlib, "Dictionary`2", "System/Collections/Generic"),
                this.driver.FindClass(this.mscorlib, "Dictionary`2", @"System\Collections.Generic"));
            int dictionary = this.driver.FindClass(this.mscorlib, "Dictionary`2", "System/Collections/Generic");
            int tryGetValue = this.Method(dictionary, "TryGetValue");
            // Parameter 1 of TryGetValue is out TValue. It is a by-ref type whose referent is the
            // type variable named TValue, and it is counted as the method's one out parameter.
            int byRef = this.driver.MethodGetParameterType(tryGetValue, 1);
            Assert.True(this.driver.ClassIsReference(byRef));
            int value = this.driver.RefGetReferrent(byRef);
            Assert.True(this.driver.ClassIsTypeVar(value));
            Assert.Equal("TValue", this.driver.ClassGetName(value));
            Assert.Equal(1, this.driver.MethodNumberOfOutParameters(tryGetValue));

            int asReadOnly = this.Method(this.driver.FindClass(this.mscorlib, "Array", "System"), "AsReadOnly");
            // Array.AsReadOnly returns ReadOnlyCollection of its type argument. That is a With
            // type named like its generic base and taking one parameter. The open Dictionary found
            // by name is not a With.
            int with = this.driver.MethodGetReturnType(asReadOnly);
            Assert.True(this.driver.ClassIsWith(with));
            Assert.False(this.driver.ClassIsWith(dictionary));
            Assert.Equal("System/Collections/ObjectModel/ReadOnlyCollection`1", this.driver.ClassGetName(with));
            Assert.Equal("System/Collections/ObjectModel/ReadOnlyCollection`1", this.driver.ClassGetName(this.driver.WithGetBase(with)));
            Assert.Equal(1, this.driver.WithGetNumParams(with));
            int array = this.driver.MethodGetParameterType(asReadOnly, 0);
            Assert.True(this.driver.ClassIsArray(array));
            // The element type of the T[] parameter and the return type's first argument are the
            // same type variable, so they share one handle.
            Assert.Equal(this.driver.WithGetParam(with, 0), this.driver.ArrayGetElement(array));

            int memoryCopy = this.Method(this.driver.FindClass(this.mscorlib, "Buffer", "System"), "MemoryCopy");
            // In the MemoryCopy overload the helper finds first, parameter 0 is a pointer whose
            // referent is the primitive named Void, and parameter 2 is Int64.
            int pointer = this.driver.MethodGetParameterType(memoryCopy, 0);
            Assert.True(this.driver.ClassIsPointer(pointer));
            int voidClass = this.driver.PointerGetReferrent(pointer);
            Assert.True(this.driver.ClassIsPrimitive(voidClass));
            Assert.Equal("Void", this.driver.PrimitiveGetName(voidClass));
            Assert.Equal("Int64", this.driver.PrimitiveGetName(this.driver.MethodGetParameterType(memoryCopy, 2)));
            // Int32 is a value type, and String is a class, not a primitive.
            Assert.True(this.driver.ClassIsValueType(this.driver.FindClass(this.mscorlib, "Int32", "System")));
            Assert.False(this.driver.ClassIsPrimitive(this.driver.FindClass(this.mscorlib, "String", "System")));
        }

        [Fact]
        public void MethodsAndFieldsTellTheirFacts()
        {
            int error = this.Method(this.globalAsax, "Application_Error");
            Assert.Equal(this.globalAsax, this.driver.MethodGetDeclaringClass(error));
            // A void return still comes back as a class handle, named System/Void.
            Assert.Equal("System/Void", this.driver.ClassGetName(this.driver.MethodGetReturnType(error)));
            Assert.Equal(2, this.driver.MethodGetNumberOfParameters(error));
            Assert.Equal("System/EventArgs", this.driver.ClassGetName(this.driver.MethodGetParameterType(error, 1)));
            Assert.True(this.driver.MethodIsPrivate(error));
            Assert.False(this.driver.MethodIsPublic(error) || this.driver.MethodIsStatic(error) || this.driver.MethodIsInit(error));
            // The access mask equals the Private value of the reflection MethodAttributes access
            // bits.
            Assert.Equal((int)MethodAttributes.Private, this.driver.MethodGetAccessMask(error));
            Assert.Equal(0, this.driver.MethodNumberOfOutParameters(error));

            int ctor = this.Method(this.globalAsax, ".ctor");
            Assert.True(this.driver.MethodIsInit(ctor) && this.driver.MethodIsPublic(ctor));
            Assert.False(this.driver.MethodIsClassConstructor(ctor));
            Assert.Equal("System/Void", this.driver.ClassGetName(this.driver.MethodGetReturnType(ctor)));
            Assert.True(this.driver.MethodIsStatic(this.Method(this.globalAsax, "CreateVisitorId")));

            // An interface method is abstract. The first Enter overload found is neither native
            // nor synchronized.
            int dispose = this.Method(this.driver.FindClass(this.mscorlib, "IDisposable", "System"), "Dispose");
            Assert.True(this.driver.MethodIsAbstract(dispose));
            int monitor = this.driver.FindClass(this.mscorlib, "Monitor", "System/Threading");
            Assert.False(this.driver.MethodIsNative(this.Method(monitor, "Enter")) || this.driver.MethodIsSynchronized(this.Method(monitor, "Enter")));

            // The single static field is the Boolean __initialized, which is declared on
            // global_asax, static, and neither public, protected nor final.
            int initialized = Assert.Single(this.driver.ClassGetDeclaredStaticFields(this.globalAsax));
            Assert.Equal("__initialized", this.driver.FieldGetName(initialized));
            Assert.Equal("System/Boolean", this.driver.ClassGetName(this.driver.FieldGetType(initialized)));
            Assert.Equal(this.globalAsax, this.driver.FieldDeclaringClass(initialized));
            Assert.True(this.driver.FieldIsStatic(initialized));
            Assert.False(this.driver.FieldIsPublic(initialized) || this.driver.FieldIsProtected(initialized) || this.driver.FieldIsFinal(initialized));
            // String.Empty, if listed, must be public and final; the loop asserts nothing when no
            // field has that name.
            int empty = this.driver.FindClass(this.mscorlib, "String", "System");
            foreach (int field in this.driver.ClassGetDeclaredStaticFields(empty))
                if (this.driver.FieldGetName(field) == "Empty")
                    Assert.True(this.driver.FieldIsFinal(field) && this.driver.FieldIsPublic(field));
        }

        [Fact]
        public void BodiesHandlersAndTokensAreReadAsTheMethodHasThem()
        {
            // Reflection's view of the same method is the reference for the body the driver reads.
            MethodBody expected = typeof(ASP.global_asax).GetMethod("Application_Error", BindingFlags.NonPublic | BindingFlags.Instance).GetMethodBody();
            int error = this.Method(this.globalAsax, "Application_Error");
            byte[] bytecode = this.driver.MethodGetBytecode(error);
            // The bytes must match exactly, which also lets reflection's instruction offsets index
            // this array further down.
            Assert.Equal(expected.GetILAsByteArray(), bytecode);
            Assert.Equal(expected.MaxStackSize, this.driver.MethodGetMaxStackHeight(error));
            Assert.Equal(expected.LocalVariables.Count, this.driver.MethodGetMaxLocals(error));
            int exceptionLocal = expected.LocalVariables.First(local => local.LocalType == typeof(Exception)).LocalIndex;
            Assert.Equal("System/Exception", this.driver.ClassGetName(this.driver.MethodGetLocalVariableType(error, exceptionLocal)));
            // Under the ECMA-335 method header format, a body with locals and an exception clause
            // needs the 12-byte fat header, while Application_End fits the 1-byte tiny header.
            Assert.Equal(12, this.driver.MethodGetHeaderSize(error));
            Assert.Equal(1, this.driver.MethodGetHeaderSize(this.Method(this.globalAsax, "Application_End")));

            ExceptionHandlingClause clause = expected.ExceptionHandlingClauses[0];
            // The single catch clause lines up with reflection's clause. A catch has no filter, so
            // FilterStart is 0, and its catch type token resolves to System/Exception.
            ExceptionEntry entry = Assert.Single(this.driver.MethodGetHandlers(error));
            Assert.Equal("Clause", entry.HandlerKind);
            Assert.Equal("System/Exception", this.driver.ClassGetName(this.driver.ResolveTypeToken(error, entry.CatchTypeToken)));
            Assert.Equal(new int[] { clause.TryOffset, clause.TryLength, 0, clause.HandlerOffset, clause.HandlerLength },
                new int[] { entry.TryStart, entry.TryLength, entry.FilterStart, entry.HandlerStart, entry.HandlerLength });
            // The using block in CreateVisitorId compiles to a finally clause, which carries catch
            // type token 0.
            ExceptionEntry usingBlock = Assert.Single(this.driver.MethodGetHandlers(this.Method(this.globalAsax, "CreateVisitorId")));
            Assert.Equal("Finally", usingBlock.HandlerKind);
            Assert.Equal(0, usingBlock.CatchTypeToken);

            List<string> operands = new List<string>();
            // For each ldstr and callvirt, the four bytes after the one-byte opcode are the token
            // that the driver resolves in the context of this method.
            foreach (ILInstruction instruction in new ILReader(typeof(ASP.global_asax).GetMethod("Application_Error", BindingFlags.NonPublic | BindingFlags.Instance)))
            {
                if (instruction.Opcode == OpCodes.Ldstr)
                    operands.Add(this.driver.ResolveStringToken(error, BitConverter.ToInt32(bytecode, instruction.Offset + 1)));
                else if (instruction.Opcode == OpCodes.Callvirt)
                    operands.Add(this.driver.MethodGetName(this.driver.ResolveMethodToken(error, BitConverter.ToInt32(bytecode, instruction.Offset + 1))));
            }
            Assert.Contains("GetLastError", operands);
            Assert.Contains("ErrorSummary", operands);
            Assert.Contains("servererror.aspx", operands);

            int ctor = this.Method(this.globalAsax, ".ctor");
            // Takes the first 0x80 byte in the constructor body as the opcode and reads the
            // four-byte field token that follows it.
            int stsfld = Array.IndexOf(this.driver.MethodGetBytecode(ctor), (byte)0x80);
            int field = this.driver.ResolveFieldToken(ctor, BitConverter.ToInt32(this.driver.MethodGetBytecode(ctor), stsfld + 1));
            Assert.Equal("__initialized", this.driver.FieldGetName(field));

            // Tokens that do not resolve in this method's module give -1 for methods and types,
            // and null for strings.
            Assert.Equal(-1, this.driver.ResolveMethodToken(error, 0x0a00ffff));
            Assert.Equal(-1, this.driver.ResolveTypeToken(error, 0x0100ffff));
            Assert.Null(this.driver.ResolveStringToken(error, 0x7000ffff));

            // An abstract method has no body. It gives empty bytecode, zeros for stack, locals and
            // header size, and no handlers.
            int dispose = this.Method(this.driver.FindClass(this.mscorlib, "IDisposable", "System"), "Dispose");
            Assert.Equal(new byte[0], this.driver.MethodGetBytecode(dispose));
            Assert.Equal(new int[] { 0, 0, 0 }, new int[] { this.driver.MethodGetMaxStackHeight(dispose), this.driver.MethodGetMaxLocals(dispose), this.driver.MethodGetHeaderSize(dispose) });
            Assert.Empty(this.driver.MethodGetHandlers(dispose));
        }

        [Fact]
        public void CustomAttributesAreReadWithTheirArguments()
        {
            // global_asax carries one attribute with no positional arguments, and asking again
            // returns the identical handle.
            int globalAttribute = Assert.Single(this.driver.ClassGetCustomAttributes(this.globalAsax));
            Assert.Equal("System/Runtime/CompilerServices/CompilerGlobalScopeAttribute", this.driver.ClassGetName(this.driver.AttributeGetType(globalAttribute)));
            Assert.Equal(0, this.driver.AttributeArgumentCount(globalAttribute));
            Assert.Equal(new int[] { globalAttribute }, this.driver.ClassGetCustomAttributes(this.globalAsax));
            int ctorAttribute = Assert.Single(this.driver.MethodGetCustomAttributes(this.Method(this.globalAsax, ".ctor")));
            Assert.Equal("System/Diagnostics/DebuggerNonUserCodeAttribute", this.driver.ClassGetName(this.driver.AttributeGetType(ctorAttribute)));

            // The tests' own assembly is loaded by its path so AttributeSample can be read.
            // Attributes are keyed by type name because their order is not asserted.
            int tests = this.driver.FindImage(typeof(DriverTests).Assembly.Location);
            int sample = this.driver.FindClass(tests, "AttributeSample", "Tests");
            Dictionary<string, int> byType = new Dictionary<string, int>();
            foreach (int attribute in this.driver.ClassGetCustomAttributes(sample))
                byType[this.driver.ClassGetName(this.driver.AttributeGetType(attribute))] = attribute;
            int obsolete = byType["System/ObsoleteAttribute"];
            // Obsolete takes a message and a bool. Values come back as strings, so false reads as
            // False.
            Assert.Equal(2, this.driver.AttributeArgumentCount(obsolete));
            Assert.Equal("System/String", this.driver.ClassGetName(this.driver.AttributeArgumentType(obsolete, 0)));
            Assert.Equal("old", this.driver.AttributeArgumentValue(obsolete, 0));
            Assert.Equal("False", this.driver.AttributeArgumentValue(obsolete, 1));
            int display = byType["System/Diagnostics/DebuggerDisplayAttribute"];
            // DebuggerDisplay's Name setting is a named argument, counted apart from the
            // positional ones.
            Assert.Equal(1, this.driver.AttributeNamedArgumentCount(display));
            Assert.Equal("Name", this.driver.AttributeNamedArgumentName(display, 0));
            Assert.Equal("System/String", this.driver.ClassGetName(this.driver.AttributeNamedArgumentType(display, 0)));
            Assert.Equal("sample", this.driver.AttributeNamedArgumentValue(display, 0));

            int field = Assert.Single(this.driver.ClassGetDeclaredInstanceFields(sample));
            Assert.Equal("a field", this.driver.AttributeArgumentValue(Assert.Single(this.driver.FieldGetCustomAttributes(field)), 0));
            int take = this.Method(sample, "Take");
            // Parameter attributes are asked for by parameter index, here 0 for value.
            Assert.Equal("a parameter", this.driver.AttributeArgumentValue(Assert.Single(this.driver.MethodGetCustomParameterAttributes(take, 0)), 0));
        }

        [Fact]
        public void SourceFilesAndLinesAreFoundByClassAndOffset()
        {
            Dictionary<string, List<string>> files = new Dictionary<string, List<string>>();
            // Source mappings are keyed by the dotted type name; a class with no entry gets an
            // empty list.
            files.Add("ASP.global_asax", new List<string> { "global.asax.cs" });
            this.driver.AddSourceMappings(this.image, files);
            Assert.Equal(new string[] { "global.asax.cs" }, this.driver.ClassGetSourceFiles(this.globalAsax));
            Assert.Empty(this.driver.ClassGetSourceFiles(this.driver.FindClass(this.image, "FastObjectFactory_app_global_asax", "__ASP")));

            int error = this.Method(this.globalAsax, "Application_Error");
            Dictionary<Range, LineInfo> lines = new Dictionary<Range, LineInfo>();
            lines.Add(new Range(0, 10), new LineInfo("global.asax.cs", 57));
            lines.Add(new Range(10, 5), new LineInfo("global.asax.cs", 58));
            this.driver.AddLineMappings(error, lines);
            Assert.Equal(57UL, this.driver.MethodGetLineNumber(error, 9));
            Assert.Equal(58UL, this.driver.MethodGetLineNumber(error, 10));
            Assert.Equal("global.asax.cs", this.driver.MethodGetSourceFileName(error, 14));
            Assert.Equal(Driver.INVALID_LINE_NUMBER, this.driver.MethodGetLineNumber(error, 15));
            Assert.Equal(Driver.INVALID_SOURCE_FILE, this.driver.MethodGetSourceFileName(error, 15));
        }
    }
}
