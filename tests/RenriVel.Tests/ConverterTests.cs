/*
 * Checks AssemblyConverter and SerialisationConverter against the small types declared here, all
 * of which live in this test assembly, whose path is passed as the assembly argument. Description
 * tests parse the ConvertAssembly output into type elements keyed by name and inspect their Field
 * and exception children. Conversion tests build one filled Sample and serialise it with
 * BinaryFormatter or XmlSerializer. They then either read single values from the intermediate
 * text, or convert there and back and compare whole strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;
using System.Xml.Serialization;
using Xunit;

/// <summary>
/// Sits in the global namespace, so its Type.Namespace is null; Shelf.Books uses it to show that
/// such a list type is still described.
/// </summary>
public class LooseList : List<int> { }

namespace RenriVel.Tests
{
    public class Untitled
    {
        public string Title;
        /// <summary>
        /// Title is null on a default instance, so Trim throws NullReferenceException and gives
        /// ConvertAssembly a member value whose ToString fails.
        /// </summary>
        public override string ToString() { return Title.Trim(); }
    }

    public class Shelf
    {
        public LooseList Books = new LooseList();
        public Untitled Label = new Untitled();
    }

    // Declared before Sample, so that ConvertAssembly meets it first.
    public class Throwing
    {
        /// <summary>
        /// No default instance can be built, so the description test expects an exception element
        /// under this type rather than fields.
        /// </summary>
        public Throwing() { throw new InvalidOperationException("no default instance"); }
    }

    [Serializable]
    public class Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Mixes member kinds in one type: a const, a get-only property, an indexer, lists, arrays with
    /// a null entry, infinite floating values and a DateTime.
    /// </summary>
    [Serializable]
    public class Sample
    {
        public const int Version = 2;
        public bool Flag { get; set; }
        public Point Corner { get; } = new Point { X = 8 };
        public List<string> Tags = new List<string>();
        public List<Point> Points = new List<Point>();
        public int[] Counts = new int[0];
        public Point[] PointArr;
        public string Name = "unnamed";
        public int Size = 7;
        /// <summary>
        /// A fraction and infinities are text that must read back as the same values whatever the
        /// current culture, which IntermediateToBinary_KeepsEveryMemberInPlace checks.
        /// </summary>
        public double[] Ratios = { 0.5, double.PositiveInfinity };
        public float[] Floors = { float.NegativeInfinity };
        public DateTime Stamp;
        public string this[int index] { get { return Tags[index]; } }
    }

    public class ConverterTests
    {
        /// <summary>
        /// Path of this test assembly, which holds Sample, Point and the other types the converters
        /// must find.
        /// </summary>
        static readonly string Location = typeof(Sample).Assembly.Location;

        /// <summary>
        /// PointArr has a null middle entry, which XmlSerializer writes as an element marked
        /// xsi:nil. Stamp is in UTC so the XML text does not depend on the machine's time zone.
        /// </summary>
        static Sample Filled()
        {
            return new Sample
            {
                Flag = true,
                Tags = new List<string> { "red", "blue", "green" },
                Points = new List<Point> { new Point { X = 1, Y = 2 }, new Point { X = 5, Y = 6 } },
                PointArr = new[] { new Point { X = 3, Y = 3 }, null, new Point { X = 4, Y = 4 } },
                Name = "pie",
                Size = 3,
                Stamp = new DateTime(2026, 12, 14, 5, 6, 7, DateTimeKind.Utc),
            };
        }

        static string Xml(Sample sample)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(Sample)).Serialize(writer, sample);
            return writer.ToString();
        }

        /// <summary>
        /// Keys type elements by their name attribute; ToDictionary throws if two described types
        /// share a name, which would fail every test that calls this.
        /// </summary>
        static Dictionary<string, XElement> Types(string description)
        {
            return XDocument.Parse(description).Root.Elements("type")
                .ToDictionary(t => t.Attribute("name").Value);
        }

        [Fact]
        public void ConvertAssembly_DescribesDefaultInstanceValues()
        {
            XElement sample = Types(AssemblyConverter.ConvertAssembly(Location))["Sample"];
            XElement size = sample.Elements("Field").Single(f => f.Attribute("name").Value == "Size");
            XElement tags = sample.Elements("Field").Single(f => f.Attribute("name").Value == "Tags");

            // The value 7 comes from the field initialiser, read from a default instance rather
            // than from any serialised data.
            Assert.Equal("7", size.Attribute("value").Value);
            Assert.Equal("System.String", tags.Attribute("elementType").Value);
        }

        [Fact]
        public void ConvertAssembly_WritesExceptionInPlaceAndGoesOn()
        {
            Dictionary<string, XElement> types = Types(AssemblyConverter.ConvertAssembly(Location));
            XElement throwing = types["Throwing"];
            XElement shelf = types["Shelf"];

            Assert.NotNull(throwing.Element("exception"));
            // Throwing is declared before Sample, so a later type with fields shows that
            // conversion went on after the exception.
            Assert.Contains(throwing.ElementsAfterSelf("type"), t => t.Elements("Field").Any());
            // A list type without a namespace is described; Label's ToString throws inside its element.
            Assert.Equal(new[] { "Books", "Label" }, shelf.Elements("Field").Select(f => f.Attribute("name").Value));
            Assert.NotNull(shelf.Element("exception"));
        }

        [Fact]
        public void BinaryToIntermediate_WritesInstanceValues()
        {
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, Filled());

            XElement instance = XElement.Parse(
                SerialisationConverter.BinaryToIntermediate(Location, stream.ToArray()));

            Assert.Equal(typeof(Sample).FullName, instance.Attribute("typeFullName").Value);
            Assert.Equal("pie", instance.Element("Name").Value);
            Assert.Equal("3", instance.Element("Size").Value);
            Assert.Equal(new[] { "red", "blue", "green" },
                instance.Element("Tags").Elements("string").Select(e => e.Value));
            // The converter's own assembly lacks Sample, so the types in the stream cannot be
            // resolved.
            Assert.Throws<SerializationException>(() => SerialisationConverter.BinaryToIntermediate(
                typeof(SerialisationConverter).Assembly.Location, stream.ToArray()));
        }

        [Fact]
        public void XmlToIntermediate_WritesInstanceValues()
        {
            XElement instance = XElement.Parse(
                SerialisationConverter.XmlToIntermediate(Location, typeof(Sample).FullName, Xml(Filled())));

            XElement[] points = instance.Element("PointArr").Elements("Point").ToArray();
            Assert.Equal("3", points[0].Element("X").Value);
            // The null middle entry stays as an element marked xsi:nil="true", so the later
            // entries keep their positions.
            Assert.Equal("true", (string)points[1].Attribute(XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance") + "nil"));
            Assert.Equal("4", points[2].Element("Y").Value);
            Assert.Equal("pie", instance.Element("Name").Value);
        }

        [Fact]
        public void IntermediateToBinary_KeepsEveryMemberInPlace()
        {
            string intermediate = SerialisationConverter.XmlToIntermediate(
                Location, typeof(Sample).FullName, Xml(Filled()));
            // With a comma as decimal separator and a dot as group separator, "0.5" read by the
            // current culture would change value, so the round trip only matches if the converters
            // format numbers independently of culture.
            CultureInfo decimalComma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            decimalComma.NumberFormat.NumberDecimalSeparator = ",";
            decimalComma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo before = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = decimalComma;
            try
            {
                byte[] bytes = SerialisationConverter.IntermediateToBinary(Location, intermediate);

                // Compares whole strings, so any member that is dropped, reordered or altered on
                // the way through binary fails the test.
                Assert.Equal(intermediate, SerialisationConverter.BinaryToIntermediate(Location, bytes));
            }
            finally
            {
                // Restored in finally so that a failing assert does not leave this thread on the
                // altered culture.
                CultureInfo.CurrentCulture = before;
            }
        }

        [Fact]
        public void IntermediateToXml_KeepsEveryMemberInPlace()
        {
            string xml = Xml(Filled());
            string intermediate = SerialisationConverter.XmlToIntermediate(Location, typeof(Sample).FullName, xml);

            // The output must equal XmlSerializer's own text exactly, including the declaration,
            // element order and the nil entry.
            Assert.Equal(xml, SerialisationConverter.IntermediateToXml(Location, intermediate));
        }

        [Fact]
        public void AssemblyPaths_SkipMissingPathUnlessNoneLoads()
        {
            string missing = Path.Combine(Path.GetTempPath(), "no-such-assembly.dll");
            string xml = Xml(Filled());

            // Paths are joined by ';'. The first entry does not exist and is skipped, because the
            // second one loads.
            string intermediate = SerialisationConverter.XmlToIntermediate(
                missing + ";" + Location, typeof(Sample).FullName, xml);
            Assert.Equal("pie", XElement.Parse(intermediate).Element("Name").Value);

            Exception e = Assert.ThrowsAny<Exception>(() =>
                SerialisationConverter.XmlToIntermediate(missing, typeof(Sample).FullName, xml));
            // With no path loading, the thrown message names the path that failed.
            Assert.Contains(missing, e.Message);
        }
    }
}
