/*
 * Loads an assembly from a file path and returns an indented XML description of its public types.
 * Each type element records basic flags and, when the type is concrete and has a parameterless
 * constructor, one element per field or non-indexed property of a freshly created instance with
 * that member's value. If the assembly's types cannot all be loaded, a classLoaderException
 * element listing each loader message is written in place of the types. The XML is written into a
 * StringBuilder and returned as text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Xml;

namespace RenriVel
{
    public class AssemblyConverter
    {
        /// <summary>
        /// Does nothing but call process, so both names give the same output.
        /// </summary>
        public static string ConvertAssembly(string assemblyPath)
        {
            return process(assemblyPath);
        }

        public static string process(string assemblyPath)
        {
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.Indent = true;
            xws.IndentChars = "   ";
            // The writer buffers into sb with three-space indentation; it is flushed but never
            // closed.
            StringBuilder sb = new StringBuilder();
            XmlWriter xw = XmlWriter.Create(sb, xws);

            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            if (assembly != null)
            {
                X_writeAssembly(xw, assembly);
            }
            // Without Flush, text still buffered in the writer could be missing from sb.
            xw.Flush();

            return sb.ToString();
        }

        static void X_writeAssembly(XmlWriter writer, Assembly assembly)
        {
            writer.WriteStartElement("assembly");
            writer.WriteAttributeString("name", assembly.FullName);
            try
            {
                // If some types fail to load, GetTypes throws before any type element is written,
                // so the output holds only the classLoaderException element.
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.IsPublic)
                    {
                        X_writeType(writer, type);
                    }
                }
            }
            catch (ReflectionTypeLoadException e)
            {
                writer.WriteStartElement("classLoaderException");
                writer.WriteAttributeString("exceptionMessage", e.Message);
                foreach (Exception loaderException in e.LoaderExceptions)
                {
                    writer.WriteStartElement("exception");
                    writer.WriteAttributeString("exceptionMessage", loaderException.Message);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            finally
            {
                // Closing the assembly element in finally keeps the document balanced on both the
                // success and the load-failure path.
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Member values are read from a new instance, so the values recorded are whatever the
        /// parameterless constructor leaves. Interfaces count as abstract, so they get flags only
        /// and no members.
        /// </summary>
        static void X_writeType(XmlWriter writer, Type type)
        {
            writer.WriteStartElement("type");
            writer.WriteAttributeString("name", type.Name);
            writer.WriteAttributeString("namespace", type.Namespace);
            writer.WriteAttributeString("isInterface", Convert.ToString(type.IsInterface));
            writer.WriteAttributeString("isAbstract", Convert.ToString(type.IsAbstract));
            writer.WriteAttributeString("isSerialisable", Convert.ToString(type.IsSerializable));
            bool hasDefaultConstructor = type.GetConstructor(Type.EmptyTypes) != null;
            writer.WriteAttributeString("hasDefaultConstructor", Convert.ToString(hasDefaultConstructor));
            if (hasDefaultConstructor && !type.IsAbstract)
            {
                try
                {
                    // A failure while constructing or reading any member becomes an exception
                    // element inside the type, and listing stops there; members already written
                    // stay.
                    object instance = type.Assembly.CreateInstance(type.FullName);
                    foreach (var member in type.GetMembers())
                    {
                        X_writeMember(writer, instance, new MemberInfoSupport(member));
                    }
                }
                catch (Exception e)
                {
                    writer.WriteStartElement("exception");
                    writer.WriteAttributeString("exceptionMessage", e.Message);
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// The value is read before the element is opened, so a getter that throws leaves no
        /// half-written element, and X_writeType's handler records the error.
        /// </summary>
        static void X_writeMember(XmlWriter writer, object instance, MemberInfoSupport infoWriter)
        {
            if (infoWriter.SUPPORTED)
            {
                Type memberValueType = infoWriter.TYPE;
                object value = infoWriter.GetValue(instance);

                writer.WriteStartElement(infoWriter.MEMBER_TYPE.ToString());
                try
                {
                    writer.WriteAttributeString("name", infoWriter.NAME);
                    writer.WriteAttributeString("type", memberValueType.FullName);
                    writer.WriteAttributeString("isPublic", Convert.ToString(infoWriter.IS_PUBLIC));
                    writer.WriteAttributeString("canWrite", Convert.ToString(infoWriter.CAN_WRITE));

                    // Arrays are checked before IList because arrays also implement IList.
                    if (memberValueType.IsArray)
                    {
                        writer.WriteAttributeString("isArray", "true");
                        X_writeArray(writer, memberValueType, (Array)value);
                    }
                    else if (memberValueType.GetInterface(typeof(IList).FullName) != null)
                    {
                        writer.WriteAttributeString("isList", "true");
                        X_writeList(writer, memberValueType, (IList)value);
                    }
                    else
                    {
                        // A char is written as its numeric code, e.g. 'A' becomes "65".
                        if (value is char)
                        {
                            value = Convert.ToInt32((char)value);
                        }
                        writer.WriteAttributeString("value", Convert.ToString(value));
                    }
                }
                finally
                {
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Value children appear only when the instance's array is non-null; char items are written
        /// as codes, as in X_writeMember.
        /// </summary>
        static void X_writeArray(XmlWriter writer, Type type, Array value)
        {
            writer.WriteAttributeString("elementType", type.GetElementType().FullName);
            if (value != null)
            {
                foreach (var v in value)
                {
                    writer.WriteStartElement("value");
                    object cooked = v;
                    if (cooked is char)
                    {
                        cooked = Convert.ToInt32((char)cooked);
                    }
                    writer.WriteValue(Convert.ToString(cooked));
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Records only the list kind: ArrayList gets isGeneric false, and a type in
        /// System.Collections.Generic gets true plus its first type argument, e.g.
        /// List&lt;string&gt; gives elementType System.String. Other IList types get neither
        /// attribute, and list items are never written.
        /// </summary>
        static void X_writeList(XmlWriter writer, Type type, IList value)
        {
            if (type.FullName.Equals("System.Collections.ArrayList"))
            {
                writer.WriteAttributeString("isGeneric", "false");
            }
            else if ("System.Collections.Generic".Equals(type.Namespace))
            {
                writer.WriteAttributeString("isGeneric", "true");
                Type elementType = type.GetGenericArguments()[0];
                writer.WriteAttributeString("elementType", elementType.FullName);
            }
        }
    }
}
