/*
 * Answers reflection questions about assemblies, mapping each Assembly, Type, MethodBase,
 * FieldInfo and CustomAttributeData to an integer handle through a HandleList, so callers pass
 * only ints, strings and arrays across the AppDomain boundary. Each lookup returns handles from
 * the matching list, and later calls index back into the lists with those handles. Method bodies
 * are cached per method handle until ClearCaches. Attribute handles are cached per owner and are
 * never cleared. Source-file and line mappings exist only after a caller registers them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

using CSharp;

namespace CSharpImpl
{
    /// <summary>
    /// The driver that CSharp.Driver runs in its own AppDomain and calls by method name:
    /// one public method a name, no overloads. Images, classes, methods, fields and
    /// attributes are handed out as handles into the lists below.
    /// </summary>
    public class Driver : MarshalByRefObject
    {
        /// <summary>
        /// Every member query uses declared members only, public and non-public, and adds Instance
        /// or Static.
        /// </summary>
        private const BindingFlags DECLARED = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// ECMA-335 table numbers in the top byte of a token, for TypeRef and TypeSpec; OR-ing in a
        /// row gives a token, for example 0x01000000 | 3 = 0x01000003.
        /// </summary>
        private const int TYPE_REF_TABLE = 0x01000000;
        private const int TYPE_SPEC_TABLE = 0x1b000000;

        private readonly HandleList<Assembly> images = new HandleList<Assembly>();
        private readonly HandleList<Type> classes = new HandleList<Type>();
        private readonly HandleList<MethodBase> methods = new HandleList<MethodBase>();
        private readonly HandleList<FieldInfo> fields = new HandleList<FieldInfo>();
        private readonly HandleList<CustomAttributeData> attributes = new HandleList<CustomAttributeData>();
        /// <summary>
        /// Attribute handles per owner, where the owner is a Type, MethodBase, FieldInfo or a
        /// (method handle, parameter index) tuple; ClearCaches leaves this intact.
        /// </summary>
        private readonly Dictionary<object, int[]> attributesOf = new Dictionary<object, int[]>();
        /// <summary>
        /// Source files per class handle and line ranges per method handle, filled only by
        /// RegisterClassSourceFiles and RegisterLineMappings.
        /// </summary>
        private readonly Dictionary<int, string[]> sourceFiles = new Dictionary<int, string[]>();
        private readonly Dictionary<int, Dictionary<Range, LineInfo>> lineMappings = new Dictionary<int, Dictionary<Range, LineInfo>>();

        /* Cache: dropped by ClearCaches */
        private readonly Dictionary<int, MethodBody> bodies = new Dictionary<int, MethodBody>();

        static void Main(string[] args)
        {
        }

        public void ClearCaches()
        {
            // Empties only the method body cache; handles, attribute handles and source mappings
            // stay.
            this.bodies.Clear();
        }

        /* Images */

        public int FindImage(string imagePath)
        {
            try
            {
                // LoadFrom loads by path. IO, bad-image and argument failures, such as a missing
                // file or a file that is not an assembly, give INVALID_HANDLE, and any other
                // exception propagates.
                return this.images.Handle(Assembly.LoadFrom(imagePath));
            }
            catch (Exception e) when (e is IOException || e is BadImageFormatException || e is ArgumentException)
            {
                return HandleList<Assembly>.INVALID_HANDLE;
            }
        }

        public int GetImage(string shortName)
        {
            // Assemblies already loaded in this AppDomain are matched first, by full display name
            // or by simple name, so a loaded assembly is found without calling Assembly.Load.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (assembly.FullName == shortName || assembly.GetName().Name == shortName)
                    return this.images.Handle(assembly);

            try
            {
                // For an assembly not loaded yet, Assembly.Load takes the name, and the same three
                // exception kinds give INVALID_HANDLE.
                return this.images.Handle(Assembly.Load(shortName));
            }
            catch (Exception e) when (e is IOException || e is BadImageFormatException || e is ArgumentException)
            {
                return HandleList<Assembly>.INVALID_HANDLE;
            }
        }

        public string ImageGetAssemblyName(int asmIndex)
        {
            return this.images[asmIndex].FullName;
        }

        public string[] ImageGetRefrencedAssamblies(int asmIndex)
        {
            AssemblyName[] references = this.images[asmIndex].GetReferencedAssemblies();
            string[] names = new string[references.Length];
            for (int i = 0; i < references.Length; i++)
                names[i] = references[i].FullName;
            return names;
        }

        public int[] ImageAllClasses(int asmIndex)
        {
            // GetTypes includes nested and non-public types as well as public top-level ones.
            return this.classes.Handles(this.images[asmIndex].GetTypes());
        }

        public int NumberOfClasses(int asmIndex)
        {
            return this.images[asmIndex].GetTypes().Length;
        }

        public string GetPdbPath(int asmIndex)
        {
            // Looks for a .pdb beside the loaded file, so lib/a.dll gives lib/a.pdb, and returns
            // null when no such file exists.
            string pdb = Path.ChangeExtension(this.images[asmIndex].Location, ".pdb");
            return File.Exists(pdb) ? pdb : null;
        }

        /* Classes */

        public int FindClass(int asmIndex, string clsName, string pkgName)
        {
            // Returns INVALID_HANDLE when IsHandle rejects asmIndex.
            if (!this.images.IsHandle(asmIndex))
                return HandleList<Type>.INVALID_HANDLE;

            // Treats '/', '\' and '.' alike as separators and drops empty parts, so "a/b/" and
            // "a.b" both become "a.b", giving "a.b.X" for class X; a null or empty package leaves
            // just the class name.
            string package = string.Join(".", (pkgName ?? "").Split(new char[] { '/', '\\', '.' }, StringSplitOptions.RemoveEmptyEntries));
            string name = package.Length == 0 ? clsName : package + "." + clsName;
            // GetType with throwOnError false returns null for a name that is not in the image.
            return this.classes.Handle(this.images[asmIndex].GetType(name, false));
        }

        public string ClassGetName(int clsIndex)
        {
            // Type parameters return their bare name, constructed generics take their definition's
            // name, and ToString stands in when FullName is null. Dots then become slashes, so
            // System.Collections.Generic.List`1 becomes System/Collections/Generic/List`1.
            Type type = this.classes[clsIndex];
            if (type.IsGenericParameter)
                return type.Name;
            if (type.IsGenericType)
                type = type.GetGenericTypeDefinition();
            return (type.FullName ?? type.ToString()).Replace('.', '/');
        }

        public int ClassGetParent(int clsIndex)
        {
            // BaseType is null for Object and for interfaces.
            return this.classes.Handle(this.classes[clsIndex].BaseType);
        }

        public int ClassGetImage(int clsIndex)
        {
            return this.images.Handle(this.classes[clsIndex].Assembly);
        }

        public bool ClassIsPublic(int clsIndex)
        {
            // Counts both public top-level types and public nested types.
            return this.classes[clsIndex].IsPublic || this.classes[clsIndex].IsNestedPublic;
        }

        public bool ClassIsAbstract(int clsIndex)
        {
            return this.classes[clsIndex].IsAbstract;
        }

        public bool ClassIsInterface(int clsIndex)
        {
            return this.classes[clsIndex].IsInterface;
        }

        public bool ClassIsValueType(int clsIndex)
        {
            return this.classes[clsIndex].IsValueType;
        }

        public bool ClassIsArray(int clsIndex)
        {
            return this.classes[clsIndex].IsArray;
        }

        public bool ClassIsPointer(int clsIndex)
        {
            return this.classes[clsIndex].IsPointer;
        }

        public bool ClassIsReference(int clsIndex)
        {
            return this.classes[clsIndex].IsByRef;
        }

        public bool ClassIsTypeVar(int clsIndex)
        {
            return this.classes[clsIndex].IsGenericParameter;
        }

        public bool ClassIsWith(int clsIndex)
        {
            // True for a constructed generic type such as List<int>, and false for the open
            // definition List<T>.
            return this.classes[clsIndex].IsGenericType && !this.classes[clsIndex].IsGenericTypeDefinition;
        }

        public bool ClassIsPrimitive(int clsIndex)
        {
            // void is reported as primitive along with the runtime's primitive types.
            return this.classes[clsIndex].IsPrimitive || this.classes[clsIndex] == typeof(void);
        }

        public int ArrayGetElement(int arrayClsIndex)
        {
            // Array, by-ref and pointer types all name their target through GetElementType, so
            // these three lookups make the same call.
            return this.classes.Handle(this.classes[arrayClsIndex].GetElementType());
        }

        public int RefGetReferrent(int clsIndex)
        {
            return this.classes.Handle(this.classes[clsIndex].GetElementType());
        }

        public int PointerGetReferrent(int clsIndex)
        {
            return this.classes.Handle(this.classes[clsIndex].GetElementType());
        }

        public int WithGetBase(int clsIndex)
        {
            return this.classes.Handle(this.classes[clsIndex].GetGenericTypeDefinition());
        }

        public int WithGetNumParams(int clsIndex)
        {
            // Counts the type arguments of the constructed type; WithGetParam indexes the same
            // array.
            return this.classes[clsIndex].GetGenericArguments().Length;
        }

        public int WithGetParam(int clsIndex, int paramIndex)
        {
            return this.classes.Handle(this.classes[clsIndex].GetGenericArguments()[paramIndex]);
        }

        public string PrimitiveGetName(int clsIndex)
        {
            return this.classes[clsIndex].Name;
        }

        public int[] ClassGetDeclaredInterfaces(int clsIndex)
        {
            // GetInterfaces also returns interfaces inherited from base types and from other
            // interfaces, not only those named on this type.
            return this.classes.Handles(this.classes[clsIndex].GetInterfaces());
        }

        public int[] ClassGetDeclaredInstanceMethods(int clsIndex)
        {
            return this.DeclaredMethods(this.classes[clsIndex], BindingFlags.Instance);
        }

        public int[] ClassGetDeclaredStaticMethods(int clsIndex)
        {
            return this.DeclaredMethods(this.classes[clsIndex], BindingFlags.Static);
        }

        /// <summary>
        /// Combines the ordinary methods and the constructors declared on the type itself, public
        /// and non-public; kind chooses Instance or Static.
        /// </summary>
        private int[] DeclaredMethods(Type type, BindingFlags kind)
        {
            List<MethodBase> declared = new List<MethodBase>(type.GetMethods(DECLARED | kind));
            declared.AddRange(type.GetConstructors(DECLARED | kind));
            return this.methods.Handles(declared);
        }

        public int ClassGetStaticCtor(int clsIndex)
        {
            // TypeInitializer is the static constructor, or null for a type without one.
            return this.methods.Handle(this.classes[clsIndex].TypeInitializer);
        }

        public int[] ClassGetDeclaredInstanceFields(int clsIndex)
        {
            return this.fields.Handles(this.classes[clsIndex].GetFields(DECLARED | BindingFlags.Instance));
        }

        public int[] ClassGetDeclaredStaticFields(int clsIndex)
        {
            return this.fields.Handles(this.classes[clsIndex].GetFields(DECLARED | BindingFlags.Static));
        }

        /* Methods */

        public string MethodGetName(int methodIndex)
        {
            return this.methods[methodIndex].Name;
        }

        public int MethodGetDeclaringClass(int methodIndex)
        {
            return this.classes.Handle(this.methods[methodIndex].DeclaringType);
        }

        public int MethodGetReturnType(int methodIndex)
        {
            MethodInfo method = this.methods[methodIndex] as MethodInfo;
            // Constructors have no return type, so they report void.
            return this.classes.Handle(method == null ? typeof(void) : method.ReturnType);
        }

        public int MethodGetNumberOfParameters(int methodIndex)
        {
            return this.methods[methodIndex].GetParameters().Length;
        }

        public int MethodGetParameterType(int methodIndex, int paramIndex)
        {
            return this.classes.Handle(this.methods[methodIndex].GetParameters()[paramIndex].ParameterType);
        }

        public int MethodNumberOfOutParameters(int methodIndex)
        {
            int count = 0;
            // Counts only parameters flagged as out; ref parameters without that flag are not
            // counted.
            foreach (ParameterInfo parameter in this.methods[methodIndex].GetParameters())
                if (parameter.IsOut)
                    count++;
            return count;
        }

        public bool MethodIsStatic(int methodIndex)
        {
            return this.methods[methodIndex].IsStatic;
        }

        public bool MethodIsPrivate(int methodIndex)
        {
            return this.methods[methodIndex].IsPrivate;
        }

        public bool MethodIsPublic(int methodIndex)
        {
            return this.methods[methodIndex].IsPublic;
        }

        public bool MethodIsFinal(int methodIndex)
        {
            return this.methods[methodIndex].IsFinal;
        }

        public bool MethodIsAbstract(int methodIndex)
        {
            return this.methods[methodIndex].IsAbstract;
        }

        public bool MethodIsInit(int methodIndex)
        {
            // An instance constructor counts as init, and a static constructor counts as a class
            // constructor in the next method.
            return this.methods[methodIndex] is ConstructorInfo && !this.methods[methodIndex].IsStatic;
        }

        public bool MethodIsClassConstructor(int methodIndex)
        {
            return this.methods[methodIndex] is ConstructorInfo && this.methods[methodIndex].IsStatic;
        }

        public bool MethodIsSynchronized(int methodIndex)
        {
            return (this.methods[methodIndex].GetMethodImplementationFlags() & MethodImplAttributes.Synchronized) != 0;
        }

        public bool MethodIsNative(int methodIndex)
        {
            return (this.methods[methodIndex].GetMethodImplementationFlags() & MethodImplAttributes.Native) != 0;
        }

        public int MethodGetAccessMask(int methodIndex)
        {
            // Masks to the member access bits of MethodAttributes, so a public method gives 6 and
            // a private one gives 1.
            return (int)(this.methods[methodIndex].Attributes & MethodAttributes.MemberAccessMask);
        }

        /* Fields */

        public string FieldGetName(int fieldIndex)
        {
            return this.fields[fieldIndex].Name;
        }

        public int FieldGetType(int fieldIndex)
        {
            return this.classes.Handle(this.fields[fieldIndex].FieldType);
        }

        public int FieldDeclaringClass(int fieldIndex)
        {
            return this.classes.Handle(this.fields[fieldIndex].DeclaringType);
        }

        public bool FieldIsStatic(int fieldIndex)
        {
            return this.fields[fieldIndex].IsStatic;
        }

        public bool FieldIsPublic(int fieldIndex)
        {
            return this.fields[fieldIndex].IsPublic;
        }

        public bool FieldIsProtected(int fieldIndex)
        {
            return this.fields[fieldIndex].IsFamily;
        }

        public bool FieldIsFinal(int fieldIndex)
        {
            // Both readonly and const fields count as final.
            return this.fields[fieldIndex].IsInitOnly || this.fields[fieldIndex].IsLiteral;
        }

        /* Method bodies */

        private MethodBody Body(int methodIndex)
        {
            MethodBody body;
            // Null is stored too for methods without a body, so GetMethodBody runs once per method
            // handle until ClearCaches empties the cache.
            if (!this.bodies.TryGetValue(methodIndex, out body))
            {
                body = this.methods[methodIndex].GetMethodBody();
                this.bodies.Add(methodIndex, body);
            }
            return body;
        }

        public byte[] MethodGetBytecode(int methodIndex)
        {
            MethodBody body = this.Body(methodIndex);
            // A method without a body gives an empty byte array, and the next two readers give
            // zero, instead of failing.
            return body == null ? new byte[0] : body.GetILAsByteArray();
        }

        public int MethodGetMaxStackHeight(int methodIndex)
        {
            MethodBody body = this.Body(methodIndex);
            return body == null ? 0 : body.MaxStackSize;
        }

        public int MethodGetMaxLocals(int methodIndex)
        {
            MethodBody body = this.Body(methodIndex);
            return body == null ? 0 : body.LocalVariables.Count;
        }

        public int MethodGetLocalVariableType(int methodIndex, int localIndex)
        {
            return this.classes.Handle(this.Body(methodIndex).LocalVariables[localIndex].LocalType);
        }

        public int MethodGetHeaderSize(int methodIndex)
        {
            MethodBody body = this.Body(methodIndex);
            if (body == null)
                return 0;

            // Applies the ECMA-335 tiny-header rule. Under 64 bytes of IL, a max stack of at most
            // 8, no locals and no exception clauses give a 1-byte header; anything else gives a
            // 12-byte fat header. For example, 20 bytes of IL with a max stack of 2 and no locals
            // gives 1.
            bool tiny = body.GetILAsByteArray().Length < 64 && body.MaxStackSize <= 8
                && body.LocalVariables.Count == 0 && body.ExceptionHandlingClauses.Count == 0;
            return tiny ? 1 : 12;
        }

        public ExceptionEntry[] MethodGetHandlers(int methodIndex)
        {
            MethodBody body = this.Body(methodIndex);
            if (body == null)
                return new ExceptionEntry[0];

            List<ExceptionEntry> entries = new List<ExceptionEntry>();
            // Each clause becomes one entry, and Flags.ToString supplies the kind, so a typed
            // catch reads Clause.
            foreach (ExceptionHandlingClause clause in body.ExceptionHandlingClauses)
            {
                // Only a typed catch gets a catch type token and only a filter gets a filter
                // offset; finally and fault clauses store 0 for both.
                bool catches = clause.Flags == ExceptionHandlingClauseOptions.Clause;
                bool filters = clause.Flags == ExceptionHandlingClauseOptions.Filter;
                entries.Add(new ExceptionEntry(
                    clause.Flags.ToString(),
                    catches ? this.TypeToken(this.methods[methodIndex], clause.CatchType) : 0,
                    clause.TryOffset,
                    clause.TryLength,
                    filters ? clause.FilterOffset : 0,
                    clause.HandlerOffset,
                    clause.HandlerLength));
            }
            return entries.ToArray();
        }

        /// <summary>
        /// The token that the method's own module has for the type: its TypeDef, or the
        /// TypeRef or TypeSpec that Module.ResolveType maps back to it.
        /// </summary>
        private int TypeToken(MethodBase method, Type type)
        {
            // A non-generic type defined in the method's own module already carries that module's
            // TypeDef token.
            if (type.Module == method.Module && !type.IsGenericType)
                return type.MetadataToken;

            // Otherwise scans TypeRef rows and then TypeSpec rows, starting at row 1 and comparing
            // each resolved type with the target; it returns 0 when no row matches.
            foreach (int table in new int[] { TYPE_REF_TABLE, TYPE_SPEC_TABLE })
                for (int row = 1; ; row++)
                {
                    try
                    {
                        if (this.ResolveType(method, table | row) == type)
                            return table | row;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        break;
                    }
                    catch (Exception)
                    {
                        // a row that does not load is not the type
                    }
                }
            return 0;
        }

        private Type ResolveType(MethodBase method, int token)
        {
            // Passes the declaring type's and the method's type arguments as generic context, or
            // null when they are not generic, so tokens that use type parameters resolve against
            // the right arguments.
            return method.Module.ResolveType(token, GenericArguments(method.DeclaringType), GenericArguments(method));
        }

        private static Type[] GenericArguments(Type type)
        {
            return type != null && type.IsGenericType ? type.GetGenericArguments() : null;
        }

        private static Type[] GenericArguments(MethodBase method)
        {
            return method.IsGenericMethod ? method.GetGenericArguments() : null;
        }

        /* Tokens, resolved in the method's module with its generic context */

        public string ResolveStringToken(int methodIndex, int token)
        {
            try
            {
                // A token that the module rejects with an ArgumentException, including
                // ArgumentOutOfRangeException, gives null.
                return this.methods[methodIndex].Module.ResolveString(token);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public int ResolveMethodToken(int methodIndex, int token)
        {
            MethodBase method = this.methods[methodIndex];
            try
            {
                // Resolved in the calling method's generic context; a rejected token gives
                // INVALID_HANDLE, as in the field and type resolvers below.
                return this.methods.Handle(method.Module.ResolveMethod(token, GenericArguments(method.DeclaringType), GenericArguments(method)));
            }
            catch (ArgumentException)
            {
                return HandleList<MethodBase>.INVALID_HANDLE;
            }
        }

        public int ResolveFieldToken(int methodIndex, int token)
        {
            MethodBase method = this.methods[methodIndex];
            try
            {
                return this.fields.Handle(method.Module.ResolveField(token, GenericArguments(method.DeclaringType), GenericArguments(method)));
            }
            catch (ArgumentException)
            {
                return HandleList<FieldInfo>.INVALID_HANDLE;
            }
        }

        public int ResolveTypeToken(int methodIndex, int token)
        {
            try
            {
                return this.classes.Handle(this.ResolveType(this.methods[methodIndex], token));
            }
            catch (ArgumentException)
            {
                return HandleList<Type>.INVALID_HANDLE;
            }
        }

        /* Custom attributes, read as CustomAttributeData so that nothing of the analysed code runs */

        private int[] AttributesOf(object owner, Func<IList<CustomAttributeData>> read)
        {
            // Runs the read delegate only the first time an owner is asked for, then caches the
            // resulting handles keyed by owner, so repeated queries return the same array.
            int[] handles;
            if (!this.attributesOf.TryGetValue(owner, out handles))
            {
                handles = this.attributes.Handles(read());
                this.attributesOf.Add(owner, handles);
            }
            return handles;
        }

        public int[] ClassGetCustomAttributes(int clsIndex)
        {
            Type type = this.classes[clsIndex];
            return this.AttributesOf(type, () => CustomAttributeData.GetCustomAttributes(type));
        }

        public int[] MethodGetCustomAttributes(int methodIndex)
        {
            MethodBase method = this.methods[methodIndex];
            return this.AttributesOf(method, () => CustomAttributeData.GetCustomAttributes(method));
        }

        public int[] FieldGetCustomAttributes(int fieldIndex)
        {
            FieldInfo field = this.fields[fieldIndex];
            return this.AttributesOf(field, () => CustomAttributeData.GetCustomAttributes(field));
        }

        public int[] MethodGetCustomParameterAttributes(int methodIndex, int parameter)
        {
            // The key is a tuple, which compares by value, so a later call with the same method
            // handle and parameter index hits the cache.
            return this.AttributesOf(Tuple.Create(methodIndex, parameter),
                () => CustomAttributeData.GetCustomAttributes(this.methods[methodIndex].GetParameters()[parameter]));
        }

        public int AttributeGetType(int attIndex)
        {
            // The attribute type is the declaring type of the constructor that the attribute uses.
            return this.classes.Handle(this.attributes[attIndex].Constructor.DeclaringType);
        }

        public int AttributeArgumentCount(int attIndex)
        {
            return this.attributes[attIndex].ConstructorArguments.Count;
        }

        public int AttributeArgumentType(int attIndex, int argIndex)
        {
            return this.classes.Handle(this.attributes[attIndex].ConstructorArguments[argIndex].ArgumentType);
        }

        public string AttributeArgumentValue(int attIndex, int argIndex)
        {
            // Argument values come back as their ToString text, or as null for a null value.
            return Text(this.attributes[attIndex].ConstructorArguments[argIndex].Value);
        }

        public int AttributeNamedArgumentCount(int attIndex)
        {
            return this.attributes[attIndex].NamedArguments.Count;
        }

        public int AttributeNamedArgumentType(int attIndex, int argIndex)
        {
            return this.classes.Handle(this.attributes[attIndex].NamedArguments[argIndex].TypedValue.ArgumentType);
        }

        public string AttributeNamedArgumentValue(int attIndex, int argIndex)
        {
            return Text(this.attributes[attIndex].NamedArguments[argIndex].TypedValue.Value);
        }

        public string AttributeNamedArgumentName(int attIndex, int argIndex)
        {
            // The name of the field or property that the named argument sets.
            return this.attributes[attIndex].NamedArguments[argIndex].MemberInfo.Name;
        }

        private static string Text(object value)
        {
            return value == null ? null : value.ToString();
        }

        /* Source mappings, filled through the proxy's AddSourceMappings and AddLineMappings */

        public void RegisterClassSourceFiles(int clsIndex, string[] files)
        {
            // A later registration for the same class replaces the earlier file list.
            this.sourceFiles[clsIndex] = files;
        }

        public string[] ClassGetSourceFiles(int clsIndex)
        {
            string[] files;
            // A class with no registration gets an empty array, not null.
            return this.sourceFiles.TryGetValue(clsIndex, out files) ? files : new string[0];
        }

        public void RegisterLineMappings(int methodIndex, ulong start, ulong length, string fileName, ulong lineNumber)
        {
            Dictionary<Range, LineInfo> mappings;
            // Creates the method's range map on first use; assigning through the indexer replaces
            // the entry for an equal Range key instead of throwing.
            if (!this.lineMappings.TryGetValue(methodIndex, out mappings))
            {
                mappings = new Dictionary<Range, LineInfo>();
                this.lineMappings.Add(methodIndex, mappings);
            }
            mappings[new Range(start, length)] = new LineInfo(fileName, lineNumber);
        }

        private LineInfo LineAt(int methodIndex, ulong offset)
        {
            Dictionary<Range, LineInfo> mappings;
            // Returns the first mapping, in dictionary enumeration order, whose range contains the
            // offset, or null when the method has no map or no range matches.
            if (this.lineMappings.TryGetValue(methodIndex, out mappings))
                foreach (KeyValuePair<Range, LineInfo> mapping in mappings)
                    if (mapping.Key.Contains(offset))
                        return mapping.Value;
            return null;
        }

        public string MethodGetSourceFileName(int methodIndex, ulong offset)
        {
            LineInfo line = this.LineAt(methodIndex, offset);
            // Offsets with no mapping return CSharp.Driver.INVALID_SOURCE_FILE here and
            // CSharp.Driver.INVALID_LINE_NUMBER in MethodGetLineNumber.
            return line == null ? CSharp.Driver.INVALID_SOURCE_FILE : line.FileName;
        }

        public ulong MethodGetLineNumber(int methodIndex, ulong offset)
        {
            LineInfo line = this.LineAt(methodIndex, offset);
            return line == null ? CSharp.Driver.INVALID_LINE_NUMBER : line.LineNumber;
        }
    }
}
