// Builds one configuration data set of every kind, writes it with the precompiled serializer,
// reads it back and prints what came back.
using System;
using System.Collections.Generic;
using System.IO;
using PParamDTO;

/// <summary>
/// Builds a PParamData graph in memory, passes it through a MemoryStream with one
/// PParamDTOSerializer instance for writing and a second for reading, and prints every collection
/// of the object that came back, so the output shows the values after the round trip rather than
/// the ones set here.
/// </summary>
static class Program
{
    static void Main()
    {
        // The table's content has four ints, which is no_rows 2 times its two fields, and
        // custom_attributes holds a null between two strings; Greeting sets only string_value
        // while the other consts set only int_value.
        PParamData data = new PParamData
        {
            enums = new List<EnumDTO> {
                new EnumDTO { id = 1, id_string = "Color", enumerators = new List<EnumeratorDTO> {
                    new EnumeratorDTO { id = 2, id_string = "Red", value = 0 },
                    new EnumeratorDTO { id = 3, id_string = "Green", value = 1 } } } },
            consts = new List<ConstDTO> {
                new ConstDTO { id = 4, id_string = "MaxLevel", value_type = PParamDTO.ValueType.VT_Int, int_value = 60 },
                new ConstDTO { id = 5, id_string = "Rate", value_type = PParamDTO.ValueType.VT_FixedPont, int_value = -1500 },
                new ConstDTO { id = 6, id_string = "Greeting", value_type = PParamDTO.ValueType.VT_Resource4, string_value = "hello" } },
            tables = new List<TableDTO> {
                new TableDTO { id = 7, id_string = "Item", no_rows = 2,
                    fields = new List<FieldDTO> {
                        new FieldDTO { id = 8, id_string = "ItemId", key_value = 100 },
                        new FieldDTO { id = 9, id_string = "Price" } },
                    content = new[] { 100, 25, 101, 40 },
                    custom_attributes = new[] { "sword", null, "shield" } } },
            resources = new List<ResourceDTO> {
                new ResourceDTO { id = 10, id_string = "Icon", value_type = PParamDTO.ValueType.VT_Enum, raw_data = "icons/sword.png" } },
        };

        MemoryStream stream = new MemoryStream();
        new PParamDTOSerializer().Serialize(stream, data);
        Console.WriteLine("written: " + stream.Length + " bytes");
        // Writing moves the stream's position to the end of what was written, so it is set back to
        // 0 here; otherwise Deserialize would start reading at the end of the stream.
        stream.Position = 0;
        PParamData back = (PParamData)new PParamDTOSerializer().Deserialize(stream, null, typeof(PParamData));

        foreach (EnumDTO e in back.enums)
        {
            List<string> items = new List<string>();
            foreach (EnumeratorDTO x in e.enumerators) items.Add(x.id_string + "=" + x.value);
            Console.WriteLine("enum  " + e.id + " " + e.id_string + ": " + string.Join(", ", items));
        }
        foreach (ConstDTO c in back.consts)
            Console.WriteLine("const " + c.id + " " + c.id_string + " (" + c.value_type + "): int " + c.int_value + ", string " + (c.string_value ?? "null"));
        foreach (TableDTO t in back.tables)
        {
            List<string> fields = new List<string>();
            foreach (FieldDTO f in t.fields) fields.Add(f.id_string + "#" + f.id + " key " + f.key_value);
            Console.WriteLine("table " + t.id + " " + t.id_string + ", " + t.no_rows + " rows, fields: " + string.Join(", ", fields));
            // string.Join prints a null element of custom_attributes as an empty item between two
            // commas.
            Console.WriteLine("      content [" + string.Join(", ", t.content) + "], attributes [" + string.Join(", ", t.custom_attributes) + "]");
        }
        foreach (ResourceDTO r in back.resources)
            Console.WriteLine("res   " + r.id + " " + r.id_string + " (" + r.value_type + "): " + r.raw_data);
    }
}
