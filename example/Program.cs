/*
 * Round-trips one Order through every conversion. It prints the description of Order's assembly
 * and serialises the Order with BinaryFormatter. It then turns the bytes into intermediate text,
 * into XML, back into intermediate text and back into bytes, and deserialises the result to print
 * its fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using RenriVel;

string path = typeof(Order).Assembly.Location;
Console.WriteLine(AssemblyConverter.ConvertAssembly(path));

BinaryFormatter formatter = new BinaryFormatter();
MemoryStream stream = new MemoryStream();
formatter.Serialize(stream, new Order { Customer = "Ada", Quantity = 3, Items = new List<string> { "pen", "ink" } });

string intermediate = SerialisationConverter.BinaryToIntermediate(path, stream.ToArray());
Console.WriteLine(intermediate);
string xml = SerialisationConverter.IntermediateToXml(path, intermediate);
Console.WriteLine(xml);
// The XML does not carry the root type's full name, so it is passed here. The intermediate text
// records that name itself.
intermediate = SerialisationConverter.XmlToIntermediate(path, typeof(Order).FullName, xml);
Console.WriteLine(intermediate);
byte[] bytes = SerialisationConverter.IntermediateToBinary(path, intermediate);

Order back = (Order)formatter.Deserialize(new MemoryStream(bytes));
Console.WriteLine($"Customer={back.Customer} Quantity={back.Quantity} Items={string.Join(",", back.Items)}");

[Serializable]
public class Order
{
    public string Customer = "";
    public int Quantity;
    public List<string> Items = new List<string>();
}
