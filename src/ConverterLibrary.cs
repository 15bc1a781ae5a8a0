/*
 * Converts objects among three forms: BinaryFormatter bytes, XmlSerializer XML, and an
 * intermediate XML format. Each conversion first loads the assemblies named in a
 * semicolon-separated path list through AssemblyLoader, which also resolves type names against
 * them. Reading either serialised form yields an object whose public instance fields and
 * properties are written recursively as intermediate XML. The reverse path parses that XML,
 * recreates the root and nested objects by reflection, and hands the result to the matching
 * serialiser. DataTypeUtils decides which member types are written as plain text, and
 * MemberInfoSupport lets fields and properties be handled alike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace RenriVel
{

    class XmlProcessingUtils
    {
        /// <summary>
        /// A missing attribute counts as false; otherwise Convert.ToBoolean accepts "true" or
        /// "false" in any letter case and throws FormatException on other text.
        /// </summary>
        public static bool GetBooleanAttributeValue(XmlReader intermediateReader,
            string localName, string ns)
        {
            string value = intermediateReader.GetAttribute(localName, ns);
            return value != null && Convert.ToBoolean(value);
        }
    }

    /// <summary>
    /// TYPE and GetValue cast to PropertyInfo or FieldInfo, so callers check SUPPORTED first, as
    /// both X_writeMember methods do.
    /// </summary>
    class MemberInfoSupport
    {
        private MemberInfo m;
        public MemberInfoSupport(MemberInfo m)
        {
            this.m = m;
        }

        /// <summary>
        /// Only fields and properties without index parameters qualify; an indexer cannot be read
        /// without an index, and methods, events and nested types are skipped.
        /// </summary>
        public bool SUPPORTED
        {
            get
            {
                return (m.MemberType == MemberTypes.Property
                    && ((PropertyInfo)m).GetIndexParameters().Length == 0)
                    || m.MemberType == MemberTypes.Field;
            }
        }

        public MemberTypes MEMBER_TYPE
        {
            get { return m.MemberType; }
        }

        public string NAME
        {
            get { return m.Name; }
        }

        public Type TYPE
        {
            get
            {
                if (m.MemberType == MemberTypes.Property)
                {
                    return ((PropertyInfo)m).PropertyType;
                }
                else
                {
                    return ((FieldInfo)m).FieldType;
                }
            }
        }

        /// <summary>
        /// Properties always report true; only fields are actually tested.
        /// </summary>
        public bool IS_PUBLIC
        {
            get
            {
                return m.MemberType != MemberTypes.Field
                    || ((FieldInfo)m).IsPublic;
            }
        }

        /// <summary>
        /// Fields always report true; properties report whether they have a setter.
        /// </summary>
        public bool CAN_WRITE
        {
            get
            {
                return m.MemberType != MemberTypes.Property
                    || ((PropertyInfo)m).CanWrite;
            }
        }

        public object GetValue(object instance)
        {
            if (m.MemberType == MemberTypes.Property)
            {
                return ((PropertyInfo)m).GetValue(instance, null);
            }
            else
            {
                return ((FieldInfo)m).GetValue(instance);
            }
        }
    }

    /// <summary>
    /// Loads the listed assemblies once in the constructor and answers assembly and type lookups
    /// against them, falling back to the runtime's own lookup when nothing in the list matches.
    /// </summary>
    class AssemblyLoader
    {
        List<Assembly> m_assemblyList;

        public AssemblyLoader(string assemblyPaths)
        {
            m_assemblyList = LoadAssemblys(assemblyPaths);
        }

        /// <summary>
        /// Location is compared with exact string equality, so the path must match what the loaded
        /// assembly reports; no match gives null. The intermediate root's assemblyPath is written
        /// from Location, so a round trip through the same loader list matches.
        /// </summary>
        public Assembly GetAssembly(string assemblyPath)
        {
            foreach (Assembly assembly in m_assemblyList)
            {
                if (assembly.Location.Equals(assemblyPath))
                {
                    return assembly;
                }
            }
            return null;
        }

        /// <summary>
        /// The fallback returns the assembly that defines the type, so core types such as
        /// System.String still give an assembly with a Location.
        /// </summary>
        public Assembly GetAssembly(Type type)
        {
            foreach (Assembly assembly in m_assemblyList)
            {
                foreach (Type t in assembly.GetTypes())
                {
                    if (t.Equals(type))
                    {
                        return assembly;
                    }
                }
            }
            return Assembly.GetAssembly(type);
        }

        /// <summary>
        /// The first full-name match in list order wins; otherwise Type.GetType is tried, which
        /// returns null for a name it cannot find.
        /// </summary>
        public Type LocateType(string typeFullName)
        {
            foreach (Assembly assembly in m_assemblyList)
            {
                foreach (Type t in assembly.GetTypes())
                {
                    if (t.FullName.Equals(typeFullName))
                    {
                        return t;
                    }
                }
            }
            return Type.GetType(typeFullName);
        }

        /// <summary>
        /// Arrays and other element types are judged by their element type, and generic types by
        /// each argument; then the type's own assembly must be the core library or a loaded one.
        /// E.g. List&lt;Foo&gt;[] reduces to List&lt;Foo&gt;; Foo must come from a loaded assembly,
        /// while List itself is in the core library.
        /// </summary>
        public bool HoldsType(Type type)
        {
            if (type.HasElementType)
            {
                return HoldsType(type.GetElementType());
            }
            foreach (Type argument in type.GetGenericArguments())
            {
                if (!HoldsType(argument))
                {
                    return false;
                }
            }
            return type.Assembly == typeof(object).Assembly || m_assemblyList.Contains(type.Assembly);
        }

        /// <summary>
        /// Each path is tried on its own and a failure keeps only its message. The method throws
        /// only when nothing loaded and something failed, so a list with one bad path and one good
        /// path yields one assembly.
        /// </summary>
        List<Assembly> LoadAssemblys(string assemblyPaths)
        {
            List<string> exceptions = new List<string>();
            List<Assembly> list = new List<Assembly>();
            foreach (string assemblyPath in assemblyPaths.Split(';'))
            {
                try
                {
                    list.Add(LoadAssembly(assemblyPath));
                }
                catch (Exception e)
                {
                    exceptions.Add(e.Message);
                }
            }

            if ((list.Count == 0) && (exceptions.Count != 0))
            {
                throw CreateMultiMessageException(exceptions);
            }
            return list;
        }

        /// <summary>
        /// The messages are joined with newlines, e.g. two failures give a two-line message, and
        /// the exception is thrown from here.
        /// </summary>
        Exception CreateMultiMessageException(List<string> msgs)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < msgs.Count; i++)
            {
                if (i != 0)
                {
                    sb.Append('\n');
                }
                sb.Append(msgs[i]);
            }
            throw new Exception(sb.ToString());
        }

        /// <summary>
        /// Loading by path first reveals the full name, and the assembly is then loaded again by
        /// that name. While that Load runs, the resolve handler answers names the default probing
        /// cannot find from assemblies already in the domain, including the one just loaded by
        /// path. The handler is detached in finally; removing a new delegate works because it has
        /// the same target and method as the one added.
        /// </summary>
        Assembly LoadAssembly(string assemblyPath)
        {
            Assembly bootstrap = Assembly.LoadFrom(assemblyPath);
            AppDomain.CurrentDomain.AssemblyResolve +=
                new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            try
            {
                return Assembly.Load(bootstrap.FullName);
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -=
                    new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            }
        }

        /// <summary>
        /// Returns the first loaded assembly whose full name equals the requested name exactly, or
        /// null so that resolution fails.
        /// </summary>
        Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.FullName.Equals(args.Name))
                {
                    return assembly;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// BinaryToIntermediate uses this binder so the formatter can bind only types that HoldsType
    /// accepts.
    /// </summary>
    class LoadedTypesBinder : SerializationBinder
    {
        AssemblyLoader m_loader;

        public LoadedTypesBinder(AssemblyLoader loader)
        {
            m_loader = loader;
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            // Because throwOnError is true, an unresolvable assembly-qualified name throws instead
            // of returning null.
            Type type = Type.GetType(typeName + ", " + assemblyName, true);
            if (!m_loader.HoldsType(type))
            {
                throw new SerializationException(type.FullName + " is not held by the given assemblies");
            }
            return type;
        }
    }

    /// <summary>
    /// Maps each supported primitive type to two names: the element name used for collection items,
    /// and the schema type written as xsi:type on untyped list items. Types in this table are
    /// written as element text rather than as nested members.
    /// </summary>
    class DataTypeUtils
    {
        Dictionary<Type, DataTypeMapping> m_mappings =
            new Dictionary<Type, DataTypeMapping>();

        public DataTypeUtils()
        {
            X_load(new DataTypeMapping(typeof(bool), "boolean", "xsd:boolean"));
            X_load(new DataTypeMapping(typeof(byte), "byte", "xsd:unsignedByte"));
            // Char's schema type uses the q1 prefix, which X_writeUntypedList declares wherever it
            // writes a char.
            X_load(new DataTypeMapping(typeof(char), "char", "q1:char"));
            X_load(new DataTypeMapping(typeof(DateTime), "dateType", "xsd:dateTime"));
            X_load(new DataTypeMapping(typeof(short), "short", "xsd:short"));
            X_load(new DataTypeMapping(typeof(int), "int", "xsd:int"));
            X_load(new DataTypeMapping(typeof(long), "long", "xsd:long"));
            X_load(new DataTypeMapping(typeof(float), "single", "xsd:float"));
            X_load(new DataTypeMapping(typeof(double), "double", "xsd:double"));
            X_load(new DataTypeMapping(typeof(decimal), "decimal", "xsd:decimal"));
            X_load(new DataTypeMapping(typeof(string), "string", "xsd:string"));
        }

        public bool IsDataType(Type t)
        {
            return m_mappings.ContainsKey(t);
        }

        /// <summary>
        /// Parses writer output back into type t. Chars arrive as decimal codes, e.g. "65" gives
        /// 'A'. Double, float and DateTime go through XmlConvert so that the schema forms
        /// XmlWriter.WriteValue produces parse back, and all others use the invariant culture.
        /// Unmapped types and unparseable text both return null, which callers treat as "leave the
        /// default".
        /// </summary>
        public object ConvertString(string value, Type t)
        {
            try
            {
                DataTypeMapping mapping = null;
                if (m_mappings.TryGetValue(t, out mapping))
                {
                    if (t == typeof(char))
                    {
                        return Convert.ChangeType(Convert.ToInt32(value), t);
                    }
                    else if (t == typeof(double))
                    {
                        return XmlConvert.ToDouble(value);
                    }
                    else if (t == typeof(float))
                    {
                        return XmlConvert.ToSingle(value);
                    }
                    else if (t == typeof(DateTime))
                    {
                        return XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.RoundtripKind);
                    }
                    else
                    {
                        return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (InvalidCastException) { }
            catch (FormatException) { }
            catch (OverflowException) { }
            catch (ArgumentNullException) { }
            return null;
        }

        public string GetDisplayString(Type t)
        {
            DataTypeMapping mapping = null;
            if (m_mappings.TryGetValue(t, out mapping))
            {
                return mapping.DISPLAY_STRING;
            }
            return null;
        }

        public string GetXsdType(Type t)
        {
            DataTypeMapping mapping = null;
            if (m_mappings.TryGetValue(t, out mapping))
            {
                return mapping.XSD_TYPE;
            }
            return null;
        }

        /// <summary>
        /// A linear search; each schema string appears once in the table. A null or unknown name,
        /// such as a missing xsi:type, gives null.
        /// </summary>
        public Type GetTypeForXsdType(string xsdType)
        {
            foreach (DataTypeMapping mapping in m_mappings.Values)
            {
                if (mapping.XSD_TYPE.Equals(xsdType))
                {
                    return mapping.TYPE;
                }
            }
            return null;
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated type, so each type can be mapped only once.
        /// </summary>
        private void X_load(DataTypeMapping m)
        {
            m_mappings.Add(m.TYPE, m);
        }
    }

    class DataTypeMapping
    {
        Type m_type;
        string m_displayString;
        string m_xsdType;

        public DataTypeMapping(Type type, string displayString, string xsdType)
        {
            m_type = type;
            m_displayString = displayString;
            m_xsdType = xsdType;
        }

        public Type TYPE
        {
            get { return m_type; }
        }

        public string DISPLAY_STRING
        {
            get { return m_displayString; }
        }

        public string XSD_TYPE
        {
            get { return m_xsdType; }
        }
    }

    /// <summary>
    /// Each public method builds a fresh AssemblyLoader from the path list; the DataTypeUtils table
    /// is shared and is only read after its construction.
    /// </summary>
    public class SerialisationConverter
    {
        static DataTypeUtils m_dataTypeUtils = new DataTypeUtils();

        /// <summary>
        /// The binder limits which types the formatter will bind while it rebuilds the object from
        /// the bytes.
        /// </summary>
        public static string BinaryToIntermediate(string assemblyPaths,
            byte[] binaryObject)
        {
            AssemblyLoader loader = new AssemblyLoader(assemblyPaths);
            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new LoadedTypesBinder(loader);
            Stream memoryStream = new MemoryStream(binaryObject);
            object instance = bf.Deserialize(memoryStream);

            return X_InstanceToIntermediate(loader, instance);
        }

        /// <summary>
        /// The root type is found by full name among the loaded assemblies before XmlSerializer can
        /// be built for it.
        /// </summary>
        public static string XmlToIntermediate(string assemblyPaths,
            string typeFullName, string xmlObject)
        {
            AssemblyLoader loader = new AssemblyLoader(assemblyPaths);
            Type type = loader.LocateType(typeFullName);
            TextReader textReader = new StringReader(xmlObject);
            XmlSerializer serializer = new XmlSerializer(type);
            object instance = serializer.Deserialize(textReader);

            return X_InstanceToIntermediate(loader, instance);
        }

        /// <summary>
        /// Rebuilds the object from intermediate XML and returns its BinaryFormatter bytes; ToArray
        /// copies the stream's whole content.
        /// </summary>
        public static byte[] IntermediateToBinary(string assemblyPaths,
            string intermediate)
        {
            AssemblyLoader loader = new AssemblyLoader(assemblyPaths);
            object instance = X_IntermediateToInstance(loader, intermediate);
            MemoryStream outputStream = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(outputStream, instance);
            return outputStream.ToArray();
        }

        public static string IntermediateToXml(string assemblyPaths,
            string intermediate)
        {
            AssemblyLoader loader = new AssemblyLoader(assemblyPaths);
            object instance = X_IntermediateToInstance(loader, intermediate);

            StringBuilder sb = new StringBuilder();
            TextWriter textWriter = new StringWriter(sb);
            // The serialiser uses the rebuilt object's runtime type, which is the type named on
            // the intermediate root.
            XmlSerializer serializer = new XmlSerializer(instance.GetType());
            serializer.Serialize(textWriter, instance);
            return sb.ToString();
        }

        /// <summary>
        /// The root element carries the type name and the Location of the assembly holding it,
        /// which X_IntermediateToInstance uses to recreate the root. It also declares the xsi and
        /// xsd prefixes once so that nested nil and type attributes can reuse them.
        /// </summary>
        static string X_InstanceToIntermediate(AssemblyLoader loader, object instance)
        {
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.Indent = true;
            xws.IndentChars = "   ";
            StringBuilder sb = new StringBuilder();
            XmlWriter writer = XmlWriter.Create(sb, xws);
            writer.WriteStartElement("instance");
            writer.WriteAttributeString("typeFullName", instance.GetType().FullName);
            writer.WriteAttributeString("assemblyPath", loader.GetAssembly(instance.GetType()).Location);
            writer.WriteAttributeString("xmlns",
                "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteAttributeString("xmlns",
                "xsd", null, "http://www.w3.org/2001/XMLSchema");

            X_writeObjectType(writer, instance, instance.GetType());
            writer.WriteEndElement();
            writer.Flush();
            return sb.ToString();
        }

        /// <summary>
        /// Only public instance fields and properties are captured; non-public state is not
        /// written. E.g. a public int field Count holding 3 becomes an element named Count with
        /// memberType Field, typeFullName System.Int32, canWrite True and text 3.
        /// </summary>
        static void X_writeObjectType(XmlWriter writer, object instance, Type t)
        {
            MemberInfo[] memberInfos = t.GetMembers(BindingFlags.Public | BindingFlags.Instance);

            foreach (MemberInfo info in memberInfos)
            {
                X_writeMember(writer, instance, new MemberInfoSupport(info));
            }
        }

        /// <summary>
        /// A null value produces no element, so on reading the member keeps whatever its
        /// constructor set. The branch is chosen by the declared type, not the runtime type. Arrays
        /// are checked before IList because arrays implement IList, and strings reach the data-type
        /// branch because they are not lists.
        /// </summary>
        static void X_writeMember(XmlWriter writer, object instance, MemberInfoSupport infoWriter)
        {
            if (infoWriter.SUPPORTED)
            {
                object value = infoWriter.GetValue(instance);
                if (value != null)
                {
                    Type memberValueType = infoWriter.TYPE;

                    writer.WriteStartElement(infoWriter.NAME);
                    writer.WriteAttributeString("memberType", infoWriter.MEMBER_TYPE.ToString());
                    writer.WriteAttributeString("typeFullName", memberValueType.FullName);
                    writer.WriteAttributeString("canWrite", Convert.ToString(infoWriter.CAN_WRITE));

                    if (memberValueType.IsArray)
                    {
                        X_writeArray(writer, value, memberValueType);
                    }
                    else if (memberValueType.GetInterface(typeof(IList).FullName) != null)
                    {
                        X_writeList(writer, value, memberValueType);
                    }
                    else if (m_dataTypeUtils.IsDataType(memberValueType))
                    {
                        X_writeDataType(writer, value, memberValueType);
                    }
                    else
                    {
                        X_writeObjectType(writer, value, memberValueType);
                    }
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Chars become numeric codes, e.g. 'A' is written as 65, which ConvertString reads back.
        /// The nil branch only matters for collection items, since X_writeMember never passes null.
        /// </summary>
        static void X_writeDataType(XmlWriter writer, object value, Type fieldType)
        {
            if (value != null)
            {
                if (fieldType == typeof(char))
                {
                    value = Convert.ToUInt32(value);
                }
                writer.WriteValue(value);
            }
            else
            {
                writer.WriteAttributeString("nil",
                    "http://www.w3.org/2001/XMLSchema-instance", "true");
            }
        }

        /// <summary>
        /// Generic lists record their first type argument and write every item under one fixed
        /// element name. Non-generic lists go to X_writeUntypedList, which tags each item with its
        /// own type.
        /// </summary>
        static void X_writeList(XmlWriter writer, object value, Type type)
        {
            writer.WriteAttributeString("isList", "true");
            writer.WriteAttributeString("isGeneric", Convert.ToString(type.IsGenericType));
            if (type.IsGenericType)
            {
                Type elementType = type.GetGenericArguments()[0];
                writer.WriteAttributeString("elementType", elementType.FullName);
                foreach (var element in ((IList)value))
                {
                    X_writeCollectionValue(writer, elementType, element);
                }
            }
            else
            {
                X_writeUntypedList(writer, value);
            }
        }

        /// <summary>
        /// Each item becomes an anyType element. Primitive items get their mapped schema type as
        /// xsi:type, and a char item also declares the q1 prefix its schema type uses. Other items
        /// get their short name as xsi:type, plus typeFullName for the reader to locate the type,
        /// with their members nested inside.
        /// </summary>
        static void X_writeUntypedList(XmlWriter writer, object value)
        {
            foreach (var element in ((IList)value))
            {
                writer.WriteStartElement("anyType");
                if (element != null)
                {
                    Type elementType = element.GetType();
                    if (m_dataTypeUtils.IsDataType(elementType))
                    {
                        writer.WriteAttributeString("type",
                            "http://www.w3.org/2001/XMLSchema-instance",
                            m_dataTypeUtils.GetXsdType(elementType));
                        if (elementType == typeof(char))
                        {
                            writer.WriteAttributeString("xmlns",
                                "q1", null, "http://microsoft.com/wsdl/types/");
                        }
                        X_writeDataType(writer, element, elementType);
                    }
                    else
                    {
                        writer.WriteAttributeString("type",
                            "http://www.w3.org/2001/XMLSchema-instance",
                            elementType.Name);
                        writer.WriteAttributeString("typeFullName", elementType.FullName);
                        X_writeObjectType(writer, element, elementType);
                    }
                }
                else
                {
                    writer.WriteAttributeString("nil",
                        "http://www.w3.org/2001/XMLSchema-instance", "true");
                }
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// arraySize comes from the first dimension and lets X_readArray allocate the array before
        /// reading items. A byte array is written as one base64 text instead of one element per
        /// byte.
        /// </summary>
        static void X_writeArray(XmlWriter writer, object value,
            Type fieldType)
        {
            Type valueType = fieldType.GetElementType();
            writer.WriteAttributeString("arraySize",
                Convert.ToString(((Array)value).GetLength(0)));
            writer.WriteAttributeString("isArray", "true");
            writer.WriteAttributeString("elementType",
                valueType.FullName);
            if (valueType == typeof(byte))
            {
                writer.WriteValue(Convert.ToBase64String((byte[])value));
            }
            else
            {
                foreach (var element in ((Array)value))
                {
                    X_writeCollectionValue(writer, valueType, element);
                }
            }
        }

        /// <summary>
        /// Primitive items are named by their display string, e.g. int gives an int element and
        /// DateTime a dateType element; other items use the type's short name. A null item gets
        /// xsi:nil, so its position is still represented.
        /// </summary>
        static void X_writeCollectionValue(XmlWriter writer, Type valueType,
            object value)
        {
            if (m_dataTypeUtils.IsDataType(valueType))
            {
                writer.WriteStartElement(m_dataTypeUtils.GetDisplayString(valueType));
                X_writeDataType(writer, value, valueType);
                writer.WriteEndElement();
            }
            else
            {
                writer.WriteStartElement(valueType.Name);
                if (value != null)
                {
                    X_writeObjectType(writer, value, valueType);
                }
                else
                {
                    writer.WriteAttributeString("nil",
                        "http://www.w3.org/2001/XMLSchema-instance", "true");
                }
                writer.WriteEndElement();
            }
        }
        #region Reading
        /// <summary>
        /// The root must be an instance element; IsStartElement first moves past an XML declaration
        /// or whitespace. CreateInstance builds the root from the loaded assembly, which needs a
        /// public parameterless constructor. Any other root returns null.
        /// </summary>
        static object X_IntermediateToInstance(AssemblyLoader loader, string intermediate)
        {
            TextReader textReader = new StringReader(intermediate);
            XmlReader intermediateReader = XmlReader.Create(textReader);

            if (intermediateReader.Read())
            {
                if (intermediateReader.IsStartElement())
                {
                    if (intermediateReader.Name.Equals("instance"))
                    {
                        string assemblyPath = intermediateReader.GetAttribute("assemblyPath");
                        string typeFullName = intermediateReader.GetAttribute("typeFullName");

                        Assembly assembly = loader.GetAssembly(assemblyPath);
                        object instance = assembly.CreateInstance(typeFullName);
                        X_readObjectType(loader, intermediateReader, instance, instance.GetType());
                        return instance;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// ReadSubtree limits reading to the current element, and the first Read lands on that
        /// element itself, so the loop sees only its descendants. Each child marked Field or
        /// Property is assigned by its element name. X_readMember consumes the child's content, so
        /// nested members are not taken for members of t. A null value is not assigned, keeping the
        /// default.
        /// </summary>
        static void X_readObjectType(AssemblyLoader loader, XmlReader intermediateReader,
            object instance, Type t)
        {
            XmlReader membersReader = intermediateReader.ReadSubtree();
            membersReader.Read();

            while (membersReader.Read())
            {
                if (membersReader.IsStartElement())
                {
                    string memberName = membersReader.Name;
                    string memberType = membersReader.GetAttribute("memberType");
                    if (MemberTypes.Field.ToString().Equals(memberType))
                    {
                        FieldInfo info = t.GetField(memberName);
                        object value = X_readMember(loader, membersReader, info.FieldType);
                        if (value != null)
                        {
                            info.SetValue(instance, value);
                        }
                    }
                    else if (MemberTypes.Property.ToString().Equals(memberType))
                    {
                        if (Convert.ToBoolean(membersReader.GetAttribute("canWrite")))
                        {
                            PropertyInfo info = t.GetProperty(memberName);
                            object value = X_readMember(loader, membersReader, info.PropertyType);
                            if (value != null)
                            {
                                info.SetValue(instance, value, null);
                            }
                        }
                        else
                        {
                            // A read-only property is skipped whole; closing a subtree reader
                            // moves past the element's content.
                            membersReader.ReadSubtree().Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The declared member type decides the parse: primitive text first, then the array or list
        /// markers, and otherwise a new object built with its parameterless constructor and filled
        /// recursively.
        /// </summary>
        static object X_readMember(AssemblyLoader loader, XmlReader intermediateReader, Type memberType)
        {
            if (m_dataTypeUtils.IsDataType(memberType))
            {
                return m_dataTypeUtils.ConvertString(intermediateReader.ReadString(), memberType);
            }
            else if ("true".Equals(intermediateReader.GetAttribute("isArray")))
            {
                return X_readArray(loader, intermediateReader, memberType);
            }
            else if ("true".Equals(intermediateReader.GetAttribute("isList")))
            {
                return X_readList(loader, intermediateReader, memberType);
            }
            else
            {
                object member = Activator.CreateInstance(memberType);
                X_readObjectType(loader, intermediateReader, member, memberType);
                return member;
            }
        }

        /// <summary>
        /// A byte array is decoded from its base64 text. Other arrays are allocated at arraySize
        /// and filled from children named as X_writeCollectionValue names them. The index advances
        /// for every child, nil or not, so positions are kept: items [a, null, c] leave slot 1 at
        /// its default and put c in slot 2. A value that fails conversion also leaves its slot at
        /// the default.
        /// </summary>
        static object X_readArray(AssemblyLoader loader, XmlReader intermediateReader, Type memberType)
        {
            int arraySize = Convert.ToInt32(intermediateReader.GetAttribute("arraySize"));
            Type elementType = memberType.GetElementType();

            if (elementType == typeof(byte))
            {
                return Convert.FromBase64String(intermediateReader.ReadString());
            }
            else
            {
                Array array = Array.CreateInstance(elementType, arraySize);
                if (intermediateReader.IsEmptyElement)
                {
                    return array;
                }
                int i = 0;
                // Steps into the element's content, so the ReadToNextSibling calls search among
                // its children.
                intermediateReader.Read();
                string childName = m_dataTypeUtils.GetDisplayString(elementType)
                    ?? elementType.Name;

                while (intermediateReader.ReadToNextSibling(childName))
                {
                    if (intermediateReader.IsStartElement())
                    {
                        if (!XmlProcessingUtils.GetBooleanAttributeValue(intermediateReader, "nil",
                            "http://www.w3.org/2001/XMLSchema-instance"))
                        {
                            object value = null;
                            if (m_dataTypeUtils.IsDataType(elementType))
                            {
                                value = m_dataTypeUtils.ConvertString(intermediateReader.ReadString(),
                                    elementType);
                            }
                            else
                            {
                                value = Activator.CreateInstance(elementType);
                                X_readObjectType(loader, intermediateReader, value, elementType);
                            }

                            if (value != null)
                            {
                                array.SetValue(value, i);
                            }
                        }
                        i++;
                    }
                }
                return array;
            }
        }

        /// <summary>
        /// A generic list is always rebuilt as List&lt;T&gt; for the recorded element type,
        /// whatever generic list type the member declared, and its item names follow the writer's
        /// rule. A non-generic list instantiates the declared type itself and reads anyType items,
        /// resolving each item's type separately.
        /// </summary>
        static object X_readList(AssemblyLoader loader, XmlReader intermediateReader, Type memberType)
        {
            if (Convert.ToBoolean(intermediateReader.GetAttribute("isGeneric")))
            {
                Type elementType = loader.LocateType(intermediateReader.GetAttribute("elementType"));
                Type genericDefinition = typeof(System.Collections.Generic.List<>);
                Type[] typeArgs = { elementType };
                Type constructed = genericDefinition.MakeGenericType(typeArgs);
                IList list = (IList)Activator.CreateInstance(constructed);
                string childName = elementType.Name;
                if (m_dataTypeUtils.IsDataType(elementType))
                {
                    childName = m_dataTypeUtils.GetDisplayString(elementType);
                }
                X_readCollectionValue(loader, intermediateReader, new GenericCollectionValueTypeResolver(elementType), list, childName);
                return list;
            }
            else
            {
                IList list = (IList)Activator.CreateInstance(memberType);
                X_readCollectionValue(loader, intermediateReader, new UntypedCollectionValueTypeResolver(loader), list, "anyType");
                return list;
            }
        }

        /// <summary>
        /// Picks the type of each collection item: one fixed type for generic lists, or a type read
        /// from the item's attributes for untyped ones.
        /// </summary>
        private interface CollectionValueTypeResolver
        {
            Type getValueType(XmlReader reader);
        }

        private class GenericCollectionValueTypeResolver : CollectionValueTypeResolver
        {
            Type m_genericType;

            public GenericCollectionValueTypeResolver(Type genericType)
            {
                m_genericType = genericType;
            }

            public Type getValueType(XmlReader reader)
            {
                return m_genericType;
            }
        }

        private class UntypedCollectionValueTypeResolver : CollectionValueTypeResolver
        {
            AssemblyLoader m_loader;

            public UntypedCollectionValueTypeResolver(AssemblyLoader loader)
            {
                m_loader = loader;
            }

            /// <summary>
            /// The xsi:type value is matched against the schema table first; any other value, or
            /// none, falls back to typeFullName. E.g. an item tagged xsd:int yields System.Int32,
            /// while a custom object is located by its full name.
            /// </summary>
            public Type getValueType(XmlReader reader)
            {
                string type = reader.GetAttribute("type",
                    "http://www.w3.org/2001/XMLSchema-instance");

                Type valueType = m_dataTypeUtils.GetTypeForXsdType(type);
                if (valueType != null)
                {
                    return valueType;
                }
                else
                {
                    string typeFullName = reader.GetAttribute("typeFullName");
                    return m_loader.LocateType(typeFullName);
                }
            }
        }

        /// <summary>
        /// Nil items add null. Primitive items that fail conversion are dropped, so unlike an array
        /// the list can come out shorter than written. Object items are created with their
        /// parameterless constructor and filled recursively.
        /// </summary>
        static void X_readCollectionValue(AssemblyLoader loader, XmlReader intermediateReader,
            CollectionValueTypeResolver resolver, IList list, string elementName)
        {
            XmlReader listReader = intermediateReader.ReadSubtree();
            // ReadToDescendant positions on the first item; an empty list finds none and adds
            // nothing.
            if (listReader.ReadToDescendant(elementName))
            {
                do
                {
                    if (XmlProcessingUtils.GetBooleanAttributeValue(listReader, "nil",
                        "http://www.w3.org/2001/XMLSchema-instance"))
                    {
                        list.Add(null);
                    }
                    else
                    {
                        Type valueType = resolver.getValueType(listReader);
                        if (m_dataTypeUtils.IsDataType(valueType))
                        {
                            string valueAsString = listReader.ReadString();
                            object value = m_dataTypeUtils.ConvertString(valueAsString, valueType);
                            if (value != null) { list.Add(value); }
                        }
                        else
                        {
                            object elementValue = Activator.CreateInstance(valueType);
                            X_readObjectType(loader, listReader, elementValue, valueType);
                            list.Add(elementValue);
                        }
                    }
                }
                while (listReader.ReadToNextSibling(elementName));
            }
        }
        #endregion
    }
}
