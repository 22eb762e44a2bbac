/*
 * Forwards metadata queries to a driver object that lives in a private AppDomain and returns its
 * answers. The constructor creates the domain, runs the implementation assembly in it, creates
 * that assembly's Driver type there, and indexes the new object's public methods by name. Every
 * public query then passes its own name and arguments to PerformDelegation or
 * PerformVoidDelegation, which look up the MethodInfo and invoke it by reflection. Before each
 * call, ConditionalClearCaches checks the managed heap size and may tell the delegate to clear its
 * caches. GetDriver hands out one shared instance, InvalidateDriver drops it, and the finalizer
 * unloads the old domain on a pool thread.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;

using System.Collections.Generic;

using Common;

namespace CSharp
{
    /// <summary>
    /// All image, class, method, field and attribute handles are plain ints issued by the delegate
    /// object; this class only passes them through.
    /// </summary>
    [Serializable]
    public class Driver : IDriver
    {
        /* Cache management constants */
        private const int CACHE_CLEAR_CYCLE = 50000;

        // 200 megabytes
        private const int SOFT_MAX_MEMORY_BUDGET = 200;
        // 250 megabytes
        private const int HARD_MAX_MEMORY_BUDGET = 250;
        /// <summary>
        /// Counts delegated calls made while memory is between the soft and hard budgets. It starts
        /// at 0, so the first such call clears at once, and it is reset to 1 after each clear.
        /// </summary>
        private int cacheClearCounter;

        public const string INVALID_SOURCE_FILE = null;
        public const ulong INVALID_LINE_NUMBER = ulong.MaxValue;
        /// <summary>
        /// -1 marks a missing handle; the client loops skip class and field handles equal to it.
        /// </summary>
        const int INVALID_HANDLE = -1;

        const bool DO_PROFILING = true;
        const bool ALLOW_CLEAR_CACHES = true;
        const int PROFILES_DUMP_THRESHOLD = 1000;

        /// <summary>
        /// Obtained through ObjectHandle.Unwrap from the private domain; every query is invoked on
        /// it by reflection.
        /// </summary>
        readonly object delegateObject;
        /// <summary>
        /// The private domain holding the implementation assembly. It is unloaded only through the
        /// finalizer.
        /// </summary>
        readonly AppDomain domain;

        /// <summary>
        /// Shared instance handed out by GetDriver. It is null until the first call and again after
        /// InvalidateDriver.
        /// </summary>
        private static Driver driver = null;
        /// <summary>
        /// Default display name for the implementation. Its text before the first comma also serves
        /// as the namespace of the Driver type created in the domain.
        /// </summary>
        private const string CSHARP_IMPL_STRONG_NAME = "CSharpImpl, Version=1.0.0.0, Culture=neutral, PublicKeyToken=4e08b76868af6117";

        public Driver(): this(CSHARP_IMPL_STRONG_NAME)
        {
        }

        /// <summary>
        /// implName must name an assembly with an entry point, because ExecuteAssemblyByName runs
        /// that entry point in the new domain before the type lookup.
        /// </summary>
        public Driver(string implName)
        {
            // A fresh GUID gives every driver its own domain name.
            this.domain = AppDomain.CreateDomain(Guid.NewGuid().ToString());
            domain.ExecuteAssemblyByName(implName);

            int index = implName.IndexOf(' ');
            // Cuts implName just before its first space, which also drops the comma in front of
            // it. For "CSharpImpl, Version=..." the space is at index 11, so Substring(0, 10)
            // gives "CSharpImpl". A name with no space, or one starting with a space, is used
            // whole.
            string shortName = index > 0 ? implName.Substring(0, index - 1) : implName;
            // Takes the first loaded assembly whose full name begins with the short name and
            // creates shortName + ".Driver" in it. If no assembly matches, delegateObject stays
            // null and the GetType call below throws.
            foreach (Assembly asm in domain.GetAssemblies())
                if (asm.FullName.StartsWith(shortName))
                {
                    ObjectHandle handle = domain.CreateInstance(asm.FullName, shortName + ".Driver");
                    this.delegateObject = handle.Unwrap();
                    break;
                }

            this.delegateMethods = new Dictionary<string, MethodInfo>();
            // Every public method of the delegate, inherited ones included, is keyed by name
            // alone. Dictionary.Add throws on a repeated name, so the delegate type may expose
            // only one public method per name.
            foreach (MethodInfo method in this.delegateObject.GetType().GetMethods())
            {
                this.delegateMethods.Add(method.Name, method);
            }
        }

        /// <summary>
        /// Once the driver is collected, its domain is unloaded on a pool thread. Nothing is queued
        /// once process shutdown has begun.
        /// </summary>
        ~Driver()
        {
            // Mono throws or deadlocks when the finalizer thread unloads a domain: a pool thread does it
            if (!Environment.HasShutdownStarted)
                ThreadPool.QueueUserWorkItem(state => this.Unload());
        }

        /// <summary>
        /// Only CannotUnloadAppDomainException is swallowed, and a domain that refuses to unload
        /// stays in place.
        /// </summary>
        void Unload()
        {
            try
            {
                AppDomain.Unload(this.domain);
            }
            catch (CannotUnloadAppDomainException)
            {
            }
        }

        /// <summary>
        /// The next GetDriver call builds a new driver with a new domain. The old instance's domain
        /// is unloaded when its finalizer runs.
        /// </summary>
        public static void InvalidateDriver()
        {
            driver = null;
        }

        /// <summary>
        /// Creates the shared driver on first use and returns the same instance afterwards.
        /// </summary>
        public static Driver GetDriver()
        {
            if (driver == null)
                driver = new Driver();

            return driver;
        }

        void ConditionalClearCaches()
        {
            // Rounds the managed heap size up to whole megabytes without forcing a collection. For
            // example, 220,000,000 bytes shifted right by 20 gives 209, and adding 1 gives 210.
            int memorySize = (int)(1 + (GC.GetTotalMemory(false) >> 20));
            if (memorySize > SOFT_MAX_MEMORY_BUDGET)
            {
                // Above 250, ClearCaches runs on every call. From 201 to 250, it runs when the
                // counter is a multiple of 50,000, so after a clear sets the counter to 1, 49,999
                // calls pass before the next clear. At 200 or below, nothing changes.
                if (memorySize > HARD_MAX_MEMORY_BUDGET || this.cacheClearCounter % CACHE_CLEAR_CYCLE == 0)
                {
                    // The delegate must have a public method named ClearCaches, or this lookup
                    // throws KeyNotFoundException.
                    this.delegateMethods["ClearCaches"].Invoke(this.delegateObject, null);
                    this.cacheClearCounter = 1;
                }
                else
                    this.cacheClearCounter++;
            }
        }

        /// <summary>
        /// Checks the memory budget before every call. An exception thrown inside the delegate
        /// reaches the caller wrapped in TargetInvocationException.
        /// </summary>
        void PerformVoidDelegation(string mname, params object[] args)
        {
            this.ConditionalClearCaches();
            this.delegateMethods[mname].Invoke(this.delegateObject, args);
        }

        /// <summary>
        /// The boxed result is cast to T, so T must match the delegate's return type exactly; for
        /// example, an int result cannot be read as long. An unknown method name throws
        /// KeyNotFoundException.
        /// </summary>
        T PerformDelegation<T>(string mname, params object[] args)
        {
            this.ConditionalClearCaches();
            return (T)this.delegateMethods[mname].Invoke(this.delegateObject, args);
        }

        /// <summary>
        /// Matches classes by dotted name: "Ns/Outer+Inner" becomes "Ns.Outer.Inner" before the
        /// lookup in mappings. Classes with a null name or no entry are skipped, and each match
        /// costs one delegated call.
        /// </summary>
        public void AddSourceMappings(int asmIndex, IDictionary<string, List<string>> mappings)
        {
            int[] classes = ImageAllClasses(asmIndex);
            foreach (int clazz in classes)
            {
                String clsName = this.ClassGetName(clazz);
                if (clsName == null)
                    continue;

                String packagedClassName = clsName.Replace('/', '.').Replace('+', '.');
                if (mappings.ContainsKey(packagedClassName))
                    this.PerformVoidDelegation("RegisterClassSourceFiles", clazz, mappings[packagedClassName].ToArray());
            }
        }

        public string GetPdbPath(int asmIndex)
        {
            return this.PerformDelegation<string>("GetPdbPath", asmIndex);
        }

        public String[] ClassGetSourceFiles(int clsIndex)
        {
            return this.PerformDelegation<String[]>("ClassGetSourceFiles", clsIndex);
        }

        public int ClassGetStaticCtor(int clsIndex)
        {
            return this.PerformDelegation<int>("ClassGetStaticCtor", clsIndex);
        }

        public int AttributeGetType(int attIndex)
        {
            return this.PerformDelegation<int>("AttributeGetType", attIndex);
        }

        public int AttributeArgumentCount(int attIndex)
        {
            return this.PerformDelegation<int>("AttributeArgumentCount", attIndex);
        }

        public int AttributeArgumentType(int attIndex, int argIndex)
        {
            return this.PerformDelegation<int>("AttributeArgumentType", attIndex, argIndex);
        }

        public string AttributeArgumentValue(int attIndex, int argIndex)
        {
            return this.PerformDelegation<string>("AttributeArgumentValue", attIndex, argIndex);
        }

        public int AttributeNamedArgumentCount(int attIndex)
        {
            return this.PerformDelegation<int>("AttributeNamedArgumentCount", attIndex);
        }

        public int AttributeNamedArgumentType(int attIndex, int argIndex)
        {
            return this.PerformDelegation<int>("AttributeNamedArgumentType", attIndex, argIndex);
        }

        public string AttributeNamedArgumentValue(int attIndex, int argIndex)
        {
            return this.PerformDelegation<string>("AttributeNamedArgumentValue", attIndex, argIndex);
        }

        public string AttributeNamedArgumentName(int attIndex, int argIndex)
        {
            return this.PerformDelegation<string>("AttributeNamedArgumentName", attIndex, argIndex);
        }

        public int[] MethodGetCustomAttributes(int methodIndex)
        {
            return this.PerformDelegation<int[]>("MethodGetCustomAttributes", methodIndex);
        }

        public int[] FieldGetCustomAttributes(int fieldIndex)
        {
            return this.PerformDelegation<int[]>("FieldGetCustomAttributes", fieldIndex);
        }

        public int[] MethodGetCustomParameterAttributes(int methodIndex, int parameter)
        {
            return this.PerformDelegation<int[]>("MethodGetCustomParameterAttributes", methodIndex, parameter);
        }

        public int[] ClassGetCustomAttributes(int clsIndex)
        {
            return this.PerformDelegation<int[]>("ClassGetCustomAttributes", clsIndex);
        }

        /// <summary>
        /// Takes a file path, while GetImage below takes a short name; both return an image handle.
        /// </summary>
        public int FindImage(string imagePath)
        {
            return this.PerformDelegation<int>("FindImage", imagePath);
        }

        public int GetImage(string shortName)
        {
            return this.PerformDelegation<int>("GetImage", shortName);
        }

        public int MethodGetMaxStackHeight(int index)
        {
            return this.PerformDelegation<int>("MethodGetMaxStackHeight", index);
        }

        public string ImageGetAssemblyName(int index)
        {
            return this.PerformDelegation<string>("ImageGetAssemblyName", index);
        }

        public String[] ImageGetRefrencedAssamblies(int asmIndex)
        {
            return PerformDelegation<String[]>("ImageGetRefrencedAssamblies", asmIndex);
        }

        /// <summary>
        /// Makes one RegisterLineMappings call per range, in dictionary enumeration order. Start,
        /// length, file name and line number are sent as separate values rather than as the Range
        /// and LineInfo objects.
        /// </summary>
        public void AddLineMappings(int methodIndex, IDictionary<Range, LineInfo> mappings)
        {
            foreach (KeyValuePair<Range, LineInfo> entry in mappings)
            {
                this.PerformVoidDelegation("RegisterLineMappings",
                     methodIndex,
                     entry.Key.Start,
                     entry.Key.Length,
                     entry.Value.FileName,
                     entry.Value.LineNumber);
            }
        }

        public String MethodGetSourceFileName(int methodIndex, ulong offset)
        {
            return this.PerformDelegation<String>("MethodGetSourceFileName", methodIndex, offset);
        }

        public ulong MethodGetLineNumber(int methodIndex, ulong offset)
        {
            return this.PerformDelegation<ulong>("MethodGetLineNumber", methodIndex, offset);
        }

        public bool MethodIsNative(int index)
        {
            return this.PerformDelegation<bool>("MethodIsNative", index);
        }

        public int MethodGetMaxLocals(int index)
        {
            return this.PerformDelegation<int>("MethodGetMaxLocals", index);
        }

        public int NumberOfClasses(int index)
        {
            return this.PerformDelegation<int>("NumberOfClasses", index);
        }

        public int[] ImageAllClasses(int asmIndex)
        {
            return this.PerformDelegation<int[]>("ImageAllClasses", asmIndex);
        }

        public int[] ClassGetDeclaredInterfaces(int clsIndex)
        {
            return this.PerformDelegation<int[]>("ClassGetDeclaredInterfaces", clsIndex);
        }

        public int[] ClassGetDeclaredStaticMethods(int clsIndex)
        {
            return this.PerformDelegation<int[]>("ClassGetDeclaredStaticMethods", clsIndex);
        }

        public int[] ClassGetDeclaredInstanceMethods(int clsIndex)
        {
            return this.PerformDelegation<int[]>("ClassGetDeclaredInstanceMethods", clsIndex);
        }

        public bool FieldIsPublic(int fieldIndex)
        {
            return this.PerformDelegation<bool>("FieldIsPublic", fieldIndex);
        }

        public bool FieldIsProtected(int fieldIndex)
        {
            return this.PerformDelegation<bool>("FieldIsProtected", fieldIndex);
        }

        public bool FieldIsFinal(int fieldIndex)
        {
            return this.PerformDelegation<bool>("FieldIsFinal", fieldIndex);
        }

        public int[] ClassGetDeclaredStaticFields(int clsIndex)
        {
            return this.PerformDelegation<int[]>("ClassGetDeclaredStaticFields", clsIndex);
        }

        public int[] ClassGetDeclaredInstanceFields(int clsIndex)
        {
            return this.PerformDelegation<int[]>("ClassGetDeclaredInstanceFields", clsIndex);
        }

        public int ClassGetParent(int clsIndex)
        {
            return this.PerformDelegation<int>("ClassGetParent", clsIndex);
        }

        public int ClassGetImage(int clsIndex)
        {
            return this.PerformDelegation<int>("ClassGetImage", clsIndex);
        }

        /// <summary>
        /// pkgName is forwarded as given; callers in this program use '/'-separated namespaces or
        /// null.
        /// </summary>
        public int FindClass(int asmIndex, String clsName, String pkgName)
        {
            return this.PerformDelegation<int>("FindClass", asmIndex, clsName, pkgName);
        }

        public int MethodGetReturnType(int methodIndex)
        {
            return this.PerformDelegation<int>("MethodGetReturnType", methodIndex);
        }

        public int MethodGetNumberOfParameters(int methodIndex)
        {
            return this.PerformDelegation<int>("MethodGetNumberOfParameters", methodIndex);
        }

        public String MethodGetName(int methodIndex)
        {
            return this.PerformDelegation<String>("MethodGetName", methodIndex);
        }

        public bool MethodIsClassConstructor(int methodIndex)
        {
            return this.PerformDelegation<bool>("MethodIsClassConstructor", methodIndex);
        }

        public bool MethodIsSynchronized(int methodIndex)
        {
            return this.PerformDelegation<bool>("MethodIsSynchronized", methodIndex);
        }

        public String ClassGetName(int clsIndex)
        {
            return this.PerformDelegation<String>("ClassGetName", clsIndex);
        }

        public bool ClassIsPublic(int clsIndex)
        {
            return this.PerformDelegation<bool>("ClassIsPublic", clsIndex);
        }

        public bool ClassIsPrimitive(int clsIndex)
        {
            return this.PerformDelegation<bool>("ClassIsPrimitive", clsIndex);
        }

        public bool ClassIsReference(int clsIndex)
        {
            return this.PerformDelegation<bool>("ClassIsReference", clsIndex);
        }

        public bool ClassIsWith(int clsIndex)
        {
            return this.PerformDelegation<bool>("ClassIsWith", clsIndex);
        }

        public bool ClassIsTypeVar(int clsIndex)
        {
            return this.PerformDelegation<bool>("ClassIsTypeVar", clsIndex);
        }

        public bool ClassIsAbstract(int clsIndex)
        {
            return this.PerformDelegation<bool>("ClassIsAbstract", clsIndex);
        }

        public bool ClassIsInterface(int clsIndex)
        {
            return this.PerformDelegation<bool>("ClassIsInterface", clsIndex);
        }

        public bool ClassIsArray(int clsIndex)
        {
            return this.PerformDelegation<bool>("ClassIsArray", clsIndex);
        }

        public bool ClassIsPointer(int clsIndex)
        {
            return this.PerformDelegation<bool>("ClassIsPointer", clsIndex);
        }

        public byte[] MethodGetBytecode(int methodIndex)
        {
            return this.PerformDelegation<byte[]>("MethodGetBytecode", methodIndex);
        }

        public bool MethodIsStatic(int methodIndex)
        {
            return this.PerformDelegation<bool>("MethodIsStatic", methodIndex);
        }

        public bool MethodIsPrivate(int methodIndex)
        {
            return this.PerformDelegation<bool>("MethodIsPrivate", methodIndex);
        }

        public bool MethodIsInit(int methodIndex)
        {
            return this.PerformDelegation<bool>("MethodIsInit", methodIndex);
        }

        public bool MethodIsFinal(int methodIndex)
        {
            return this.PerformDelegation<bool>("MethodIsFinal", methodIndex);
        }

        public bool MethodIsAbstract(int methodIndex)
        {
            return this.PerformDelegation<bool>("MethodIsAbstract", methodIndex);
        }

        public bool MethodIsPublic(int methodIndex)
        {
            return this.PerformDelegation<bool>("MethodIsPublic", methodIndex);
        }

        public int ArrayGetElement(int arrayClsIndex)
        {
            return this.PerformDelegation<int>("ArrayGetElement", arrayClsIndex);
        }

        public int MethodGetHeaderSize(int methodIndex)
        {
            return this.PerformDelegation<int>("MethodGetHeaderSize", methodIndex);
        }

        /// <summary>
        /// The delegate returns its handler entries as objects of its own type. Each value is
        /// therefore read by property name through reflection and copied into a local
        /// ExceptionEntry. The constructor arguments must stay in this order, and a missing
        /// property or one of a different type makes this method throw.
        /// </summary>
        public ExceptionEntry[] MethodGetHandlers(int methodIndex)
        {
            object[] entries = this.PerformDelegation<object[]>("MethodGetHandlers", methodIndex);

            ExceptionEntry[] eentries = new ExceptionEntry[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                Type type = entries[i].GetType();
                eentries[i] = new ExceptionEntry(
                    (String)type.GetProperty("HandlerKind").GetValue(entries[i], null),
                    (int)type.GetProperty("CatchTypeToken").GetValue(entries[i], null),
                    (int)type.GetProperty("TryStart").GetValue(entries[i], null),
                    (int)type.GetProperty("TryLength").GetValue(entries[i], null),
                    (int)type.GetProperty("FilterStart").GetValue(entries[i], null),
                    (int)type.GetProperty("HandlerStart").GetValue(entries[i], null),
                    (int)type.GetProperty("HandlerLength").GetValue(entries[i], null));
            }

            return eentries;
        }

        public int MethodGetParameterType(int methodIndex, int paramIndex)
        {
            return this.PerformDelegation<int>("MethodGetParameterType", methodIndex, paramIndex);
        }

        public string PrimitiveGetName(int index)
        {
            return this.PerformDelegation<string>("PrimitiveGetName", index);
        }

        public int WithGetParam(int clsIndex, int paramIndex)
        {
            return this.PerformDelegation<int>("WithGetParam", clsIndex, paramIndex);
        }

        public int RefGetReferrent(int clsIndex)
        {
            return this.PerformDelegation<int>("RefGetReferrent", clsIndex);
        }

        public String ResolveStringToken(int methodIndex, int token)
        {
            return this.PerformDelegation<String>("ResolveStringToken", methodIndex, token);
        }

        public int WithGetNumParams(int clsIndex)
        {
            return this.PerformDelegation<int>("WithGetNumParams", clsIndex);
        }

        public int MethodGetDeclaringClass(int methodIndex)
        {
            return this.PerformDelegation<int>("MethodGetDeclaringClass", methodIndex);
        }

        public int ResolveMethodToken(int methodIndex, int token)
        {
            return this.PerformDelegation<int>("ResolveMethodToken", methodIndex, token);
        }

        public int ResolveFieldToken(int methodIndex, int token)
        {
            return this.PerformDelegation<int>("ResolveFieldToken", methodIndex, token);
        }

        public bool FieldIsStatic(int fieldIndex)
        {
            return this.PerformDelegation<bool>("FieldIsStatic", fieldIndex);
        }

        public int FieldGetType(int fieldIndex)
        {
            return this.PerformDelegation<int>("FieldGetType", fieldIndex);
        }

        public int FieldDeclaringClass(int fieldIndex)
        {
            return this.PerformDelegation<int>("FieldDeclaringClass", fieldIndex);
        }

        public bool ClassIsValueType(int clsIndex)
        {
            return this.PerformDelegation<bool>("ClassIsValueType", clsIndex);
        }

        public int MethodGetLocalVariableType(int methodIndex, int localIndex)
        {
            return this.PerformDelegation<int>("MethodGetLocalVariableType", methodIndex, localIndex);
        }

        public int MethodGetAccessMask(int methodIndex)
        {
            return this.PerformDelegation<int>("MethodGetAccessMask", methodIndex);
        }

        public string FieldGetName(int fieldIndex)
        {
            return this.PerformDelegation<string>("FieldGetName", fieldIndex);
        }

        public int ResolveTypeToken(int methodIndex, int token)
        {
            return this.PerformDelegation<int>("ResolveTypeToken", methodIndex, token);
        }

        public int WithGetBase(int index)
        {
            return this.PerformDelegation<int>("WithGetBase", index);
        }

        public int PointerGetReferrent(int clsIndex)
        {
            return this.PerformDelegation<int>("PointerGetReferrent", clsIndex);
        }

        public int MethodNumberOfOutParameters(int methodIndex)
        {
            return this.PerformDelegation<int>("MethodNumberOfOutParameters", methodIndex);
        }

        /// <summary>
        /// Public methods of delegateObject keyed by name. It is filled once in the constructor and
        /// read by every delegation.
        /// </summary>
        private readonly IDictionary<string, MethodInfo> delegateMethods;
    }
}
