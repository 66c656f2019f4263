/*
 * Checks PParamDTOSerializer against protobuf-net on PParamData. The Write and Read helpers run
 * the serializer over a MemoryStream. One test fills every list, compares the written bytes with
 * protobuf-net's own output and reads them back. The others feed hand-built wire bytes to Read to
 * pin down how unknown enum numbers, null strings, packed and unpacked int lists and split list
 * fields are handled. Each tag byte in those arrays is the field number shifted left by three plus
 * the wire type, so 0x12 is field 2, length-delimited, and 0x18 is field 3, varint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PParamDTO;
using ProtoBuf;
using Xunit;

public class SerializerTests
{
    static byte[] Write(PParamData data)
    {
        // ToArray returns every byte written, whatever the stream's position, so no rewind is
        // needed.
        MemoryStream stream = new MemoryStream();
        new PParamDTOSerializer().Serialize(stream, data);
        return stream.ToArray();
    }

    /// <summary>
    /// A new stream starts at position 0, so the whole array is read.
    /// </summary>
    static PParamData Read(params byte[] bytes)
        => (PParamData)new PParamDTOSerializer().Deserialize(new MemoryStream(bytes), null, typeof(PParamData));

    [Fact]
    public void WholeDataSetRoundTripsAndMatchesTheContracts()
    {
        // One ConstDTO per ValueType member, so every enum number the serializer writes is checked
        // against protobuf-net and read back.
        PParamDTO.ValueType[] kinds = Enum.GetValues<PParamDTO.ValueType>();
        PParamData data = new PParamData
        {
            enums = new List<EnumDTO> { new EnumDTO { id = 1, id_string = "Color", enumerators = new List<EnumeratorDTO> {
                new EnumeratorDTO { id = 2, id_string = "Red" }, new EnumeratorDTO { id = 3, id_string = "Blue", value = -7 } } } },
            consts = kinds.Select((k, i) => new ConstDTO { id = 10 + i, value_type = k, int_value = i * 1000, string_value = "s" + i }).ToList(),
            tables = new List<TableDTO> { new TableDTO { id = 4, id_string = "Item", no_rows = 2,
                fields = new List<FieldDTO> { new FieldDTO { id = 5, id_string = "Key", key_value = 9 }, new FieldDTO { id = 6 } },
                content = new[] { 0, 300, -1, int.MaxValue }, custom_attributes = new[] { "x", "" } } },
            resources = new List<ResourceDTO> { new ResourceDTO { id = 7, id_string = "Icon", value_type = PParamDTO.ValueType.VT_Resource9, raw_data = "a.png" } },
        };

        byte[] bytes = Write(data);
        MemoryStream runtime = new MemoryStream();
        Serializer.Serialize(runtime, data);   // protobuf-net's own model of 001's contracts
        // Equal bytes mean the serializer writes the same fields, in the same order and encoding,
        // as protobuf-net's model.
        Assert.Equal(runtime.ToArray(), bytes);

        PParamData back = Read(bytes);
        Assert.Equal(kinds, back.consts.Select(c => c.value_type));
        Assert.Equal(data.consts.Select(c => (c.id, c.int_value, c.string_value)), back.consts.Select(c => (c.id, c.int_value, c.string_value)));
        // Red was given no value and reads back as 0.
        Assert.Equal(new[] { ("Red", 0), ("Blue", -7) }, back.enums.Single().enumerators.Select(e => (e.id_string, e.value)));
        TableDTO table = back.tables.Single();
        Assert.Equal((4, "Item", 2), (table.id, table.id_string, table.no_rows));
        // The second field set only id, so its string comes back null rather than empty, and
        // key_value comes back 0.
        Assert.Equal(new[] { (5, "Key", 9), (6, (string)null, 0) }, table.fields.Select(f => (f.id, f.id_string, f.key_value)));
        Assert.Equal(data.tables[0].content, table.content);
        // The empty string in custom_attributes survives the round trip, unlike null entries (see
        // NullCustomAttributesAreDroppedOnWrite).
        Assert.Equal(data.tables[0].custom_attributes, table.custom_attributes);
        ResourceDTO resource = back.resources.Single();
        Assert.Equal((7, "Icon", PParamDTO.ValueType.VT_Resource9, "a.png"), (resource.id, resource.id_string, resource.value_type, resource.raw_data));
        // Writing what was read gives the same bytes again.
        Assert.Equal(bytes, Write(back));
    }

    [Fact]
    public void UnknownValueTypeNumberIsRefused()
    {
        // PParamData field 2 (consts) holding a ConstDTO with field 3 (value_type) = 7: no ValueType has 7.
        Assert.Throws<ProtoException>(() => Read(0x12, 0x02, 0x18, 0x07));
        // The same bytes with 17 instead of 7 are accepted and give VT_Resource7, so the refusal
        // above comes from the number, not from the shape of the message.
        Assert.Equal(PParamDTO.ValueType.VT_Resource7, Read(0x12, 0x02, 0x18, 17).consts[0].value_type);
    }

    [Fact]
    public void NullCustomAttributesAreDroppedOnWrite()
    {
        PParamData data = new PParamData { tables = new List<TableDTO> { new TableDTO { custom_attributes = new[] { "a", null, "b", null } } } };
        // Nulls are skipped rather than written as empty strings, and the remaining entries keep
        // their order.
        Assert.Equal(new[] { "a", "b" }, Read(Write(data)).tables[0].custom_attributes);
    }

    [Theory]
    [InlineData(new byte[] { 0x1A, 0x07, 0x28, 0x01, 0x28, 0x96, 0x01, 0x28, 0x03 })]   // field 5 unpacked: one header per cell
    [InlineData(new byte[] { 0x1A, 0x06, 0x2A, 0x04, 0x01, 0x96, 0x01, 0x03 })]         // field 5 packed: one length-delimited block
    public void CellsReadInBothWireForms(byte[] bytes)
    {
        // 0x96 0x01 is the two-byte varint for 150 (0x16 plus 1 × 128). In the packed form, 0x04
        // is the byte length of the three varints together.
        Assert.Equal(new[] { 1, 150, 3 }, Read(bytes).tables.Single().content);
    }

    [Fact]
    public void SeparateRunsOfAListFieldAppend()
    {
        // enums {id 1}, consts {id 5}, enums {id 2}: the second run of field 1 joins the first.
        PParamData back = Read(0x0A, 0x02, 0x08, 0x01, 0x12, 0x02, 0x08, 0x05, 0x0A, 0x02, 0x08, 0x02);
        // enums is field 1 (tag 0x0A). The second run adds to the list built from the first
        // instead of replacing it, even with a consts entry in between.
        Assert.Equal(new[] { 1, 2 }, back.enums.Select(e => e.id));
        Assert.Equal(5, back.consts.Single().id);
    }
}
