/*
 * Converts a tree of PParamDTO objects to and from the protobuf wire format, with one explicit
 * Write and Read method per type, inside a TypeModel that protobuf-net calls through integer keys.
 * GetKeyImpl turns a type into its index in knownTypes, and Serialize and Deserialize switch on
 * that index to reach the matching overload. The root PParamData holds lists of enums, consts,
 * tables and resources. Each list item is written and read as a length-delimited sub-message by
 * its own overload, so a whole tree flows down through nested calls. Writers skip zero, null and
 * VT_None scalar members, while readers create the target lazily, skip unknown fields and append
 * repeated fields to collections already present.
 */
using ProtoBuf;
using ProtoBuf.Meta;
using System;
using System.Collections.Generic;

/// <summary>
/// Every method here is static except the three overrides, and knownTypes is the only field, so a
/// model instance carries no state of its own beyond that read-only table.
/// </summary>
public sealed class PParamDTOSerializer : global::ProtoBuf.Meta.TypeModel
{
    /// <summary>
    /// The position of each type in this array is the key used by Serialize and Deserialize.
    /// Reordering it, or inserting into it, changes which Write or Read method a key reaches, so
    /// the switches must be kept in step with it.
    /// </summary>
    private static readonly global::System.Type[] knownTypes = new global::System.Type[] {
        typeof (global::PParamDTO.ConstDTO),
        typeof (global::PParamDTO.EnumDTO),
        typeof (global::PParamDTO.EnumeratorDTO),
        typeof (global::PParamDTO.FieldDTO),
        typeof (global::PParamDTO.PParamData),
        typeof (global::PParamDTO.ResourceDTO),
        typeof (global::PParamDTO.TableDTO),
        typeof (global::PParamDTO.ValueType)
    };

    
    /// <summary>
    /// Emits up to five fields in ascending number order: 1 id, 2 id_string, 3 value_type, 4
    /// int_value and 5 string_value. A ConstDTO whose members are all zero, null or VT_None
    /// produces an empty message. obj must not be null, because GetType is called on it first.
    /// </summary>
    private static void Write(global::PParamDTO.ConstDTO obj, ProtoWriter dest)
    {
        // Only the exact type may be written. A subclass would lose its extra state, since this
        // serializer has no inheritance mapping, so it fails loudly instead.
        if (obj.GetType() != typeof(global::PParamDTO.ConstDTO)) global::ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(global::PParamDTO.ConstDTO), obj.GetType());
        int tmp;
        // Zero and null are treated as absent and are not written. This keeps messages compact and
        // matches a reader that leaves unset members at their defaults.
        if((tmp = obj.id) != 0)
        {
            // Field 1 is a varint. A negative id is sign-extended, as protobuf int32 requires, so
            // -1 takes ten bytes on the wire while 1 takes one.
            ProtoWriter.WriteFieldHeader(1, WireType.Variant, dest);
            ProtoWriter.WriteInt32(tmp, dest);
        }
        string tmp1;
        // An empty string passes this null test, so it is written with length 0 and is not dropped
        // like null.
        if((tmp1 = obj.id_string) != null)
        {
            ProtoWriter.WriteFieldHeader(2, WireType.String, dest);
            ProtoWriter.WriteString(tmp1, dest);
        }
        PParamDTO.ValueType tmp2;
        // VT_None is skipped because it is the enum value 0, the protobuf default. A reader that
        // finds no field 3 leaves the value at its default of 0, which is VT_None, so the round
        // trip still holds. The same applies to ResourceDTO.
        if((tmp2 = obj.value_type) != PParamDTO.ValueType.VT_None)
        {
            // The header goes out before the switch, so the switch must write exactly one varint
            // for field 3 to keep the message well formed.
            ProtoWriter.WriteFieldHeader(3, WireType.Variant, dest);
            // Each case writes the member's own integer value, which must match the raw numbers
            // the reader switches on. The reader maps 0-4, 11-20 and 99. A value outside the
            // enum's declared members throws here instead of being written.
            switch (tmp2)
            {
                case PParamDTO.ValueType.VT_None:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_None, dest);
                    break;
                case PParamDTO.ValueType.VT_Any:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Any, dest);
                    break;
                case PParamDTO.ValueType.VT_Id:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Id, dest);
                    break;
                case PParamDTO.ValueType.VT_Int:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Int, dest);
                    break;
                case PParamDTO.ValueType.VT_FixedPont:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_FixedPont, dest);
                    break;
                case PParamDTO.ValueType.VT_ResourceBegin:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_ResourceBegin, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource2:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource2, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource3:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource3, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource4:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource4, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource5:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource5, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource6:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource6, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource7:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource7, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource8:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource8, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource9:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource9, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource10:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource10, dest);
                    break;
                case PParamDTO.ValueType.VT_Enum:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Enum, dest);
                    break;
                default:
                    ProtoWriter.ThrowEnumException(dest, tmp2);
                    break;
            }
        }
        // int_value and string_value are independent members. Both may be written for one const,
        // and the reader sets each one from its own field number.
        int tmp3;
        if((tmp3 = obj.int_value) != 0)
        {
            // Field 4 uses the same signed varint encoding as id, so the sign of int_value
            // survives the round trip.
            ProtoWriter.WriteFieldHeader(4, WireType.Variant, dest);
            ProtoWriter.WriteInt32(tmp3, dest);
        }
        string tmp4;
        if((tmp4 = obj.string_value) != null)
        {
            ProtoWriter.WriteFieldHeader(5, WireType.String, dest);
            ProtoWriter.WriteString(tmp4, dest);
        }
    }

    protected override int GetKeyImpl(System.Type type)
    {
        // Returns -1 for a type this model does not know, and the base TypeModel treats that as
        // unsupported.
        return global::System.Array.IndexOf(knownTypes, type);
    }

    /// <summary>
    /// Dispatches on the key taken from knownTypes. An unknown key writes nothing at all, without
    /// raising an error.
    /// </summary>
    protected override void Serialize(int key, object value, global::ProtoBuf.ProtoWriter dest)
    {
        // Each case casts value to the type at the same index of knownTypes. For key 7 the cast
        // unboxes value, so it must be a boxed ValueType there.
        switch(key)
        {
            // A value whose runtime type does not match the key fails the cast with an
            // InvalidCastException before any bytes are written.
            case 0:
                Write((global::PParamDTO.ConstDTO)value, dest);
                break;
            case 1:
                Write((global::PParamDTO.EnumDTO)value, dest);
                break;
            case 2:
                Write((global::PParamDTO.EnumeratorDTO)value, dest);
                break;
            case 3:
                Write((global::PParamDTO.FieldDTO)value, dest);
                break;
            case 4:
                Write((global::PParamDTO.PParamData)value, dest);
                break;
            case 5:
                Write((global::PParamDTO.ResourceDTO)value, dest);
                break;
            case 6:
                Write((global::PParamDTO.TableDTO)value, dest);
                break;
            case 7:
                Write((global::PParamDTO.ValueType)value, dest);
                break;
            default:
                break;
        }
    }
    /// <summary>
    /// Fills obj if one is given, otherwise a new ConstDTO, from the fields of the current message.
    /// A field that is absent leaves its member as it was, so reading into an existing object
    /// merges into it rather than resetting it. A scalar field that repeats keeps its last value:
    /// field 1 sent as 5 and then as 7 ends as id 7.
    /// </summary>
    private static global::PParamDTO.ConstDTO Read(global::PParamDTO.ConstDTO obj, ProtoReader source)
    {
        int fieldNumber;
        // ReadFieldHeader returns 0 at the end of the current message or sub-item, which ends the
        // loop.
        while((fieldNumber = source.ReadFieldHeader()) > 0)
        {
            switch (fieldNumber)
            {
                case 1:
                {
                    // The object is created lazily on the first field and registered with
                    // NoteObject, so reference tracking sees the same instance that is returned.
                    if (obj == null) { global::PParamDTO.ConstDTO newobj = new global::PParamDTO.ConstDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    // ReadInt32 turns the sign-extended varint back into a negative id when one
                    // was written.
                    obj.id = source.ReadInt32();
                    break;
                }
                case 2:
                {
                    if (obj == null) { global::PParamDTO.ConstDTO newobj = new global::PParamDTO.ConstDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    // The string is read in full before the null test, so the stream position
                    // moves past field 2 either way.
                    string tmp = source.ReadString();
                    // Assigning only non-null strings leaves any existing value in place when the
                    // reader yields null.
                    if(tmp != null) obj.id_string = tmp;
                    break;
                }
                case 3:
                {
                    if (obj == null) { global::PParamDTO.ConstDTO newobj = new global::PParamDTO.ConstDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    PParamDTO.ValueType tmp = default;
                    // The raw number is read as a plain varint and mapped member by member rather
                    // than cast, so only the numbers listed below become ValueType values.
                    int raw = source.ReadInt32();
                    switch(raw)
                    {
                        // Raw 0 is still mapped, because a stream from another writer may carry
                        // VT_None explicitly even though the writers here omit it.
                        case 0:
                            tmp = PParamDTO.ValueType.VT_None;
                            break;
                        case 1:
                            tmp = PParamDTO.ValueType.VT_Any;
                            break;
                        case 2:
                            tmp = PParamDTO.ValueType.VT_Id;
                            break;
                        case 3:
                            tmp = PParamDTO.ValueType.VT_Int;
                            break;
                        case 4:
                            tmp = PParamDTO.ValueType.VT_FixedPont;
                            break;
                        // Wire values 5 through 10 and anything above 20 other than 99 are
                        // rejected. Adding a member to ValueType therefore needs a new case in
                        // this reader, in the ResourceDTO reader and in the standalone ValueType
                        // reader, or the new value will throw on read.
                        case 11:
                            tmp = PParamDTO.ValueType.VT_ResourceBegin;
                            break;
                        case 12:
                            tmp = PParamDTO.ValueType.VT_Resource2;
                            break;
                        case 13:
                            tmp = PParamDTO.ValueType.VT_Resource3;
                            break;
                        case 14:
                            tmp = PParamDTO.ValueType.VT_Resource4;
                            break;
                        case 15:
                            tmp = PParamDTO.ValueType.VT_Resource5;
                            break;
                        case 16:
                            tmp = PParamDTO.ValueType.VT_Resource6;
                            break;
                        case 17:
                            tmp = PParamDTO.ValueType.VT_Resource7;
                            break;
                        case 18:
                            tmp = PParamDTO.ValueType.VT_Resource8;
                            break;
                        case 19:
                            tmp = PParamDTO.ValueType.VT_Resource9;
                            break;
                        case 20:
                            tmp = PParamDTO.ValueType.VT_Resource10;
                            break;
                        // Raw 99 is the only mapped number above 20 and becomes VT_Enum.
                        case 99:
                            tmp = PParamDTO.ValueType.VT_Enum;
                            break;
                        default:
                            source.ThrowEnumException(typeof(PParamDTO.ValueType), raw);
                            break;
                    }
                    // The mapped member replaces any earlier value_type, so when field 3 repeats
                    // the last value read wins.
                    obj.value_type = tmp;
                    break;
                }
                case 4:
                {
                    if (obj == null) { global::PParamDTO.ConstDTO newobj = new global::PParamDTO.ConstDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    obj.int_value = source.ReadInt32();
                    break;
                }
                case 5:
                {
                    if (obj == null) { global::PParamDTO.ConstDTO newobj = new global::PParamDTO.ConstDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    string tmp = source.ReadString();
                    if(tmp != null) obj.string_value = tmp;
                    break;
                }
                // Unknown field numbers are skipped, so data written with extra fields can still
                // be read.
                default:
                {
                    // The object is created even when the field is only skipped, so a message that
                    // holds nothing but unknown fields still yields a noted instance.
                    if (obj == null) { global::PParamDTO.ConstDTO newobj = new global::PParamDTO.ConstDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    source.SkipField();
                    break;
                }
            }
        }
        // An empty message still produces a new object instead of null.
        if (obj == null) { global::PParamDTO.ConstDTO newobj = new global::PParamDTO.ConstDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
        // When the caller passed an object, that same reference is mutated and returned, so
        // Deserialize with an existing instance updates it in place.
        return obj;
    }

    /// <summary>
    /// An unknown key returns null instead of throwing. Key 7, the enum, is routed through the
    /// boxed helper because value may be null or a boxed enum.
    /// </summary>
    protected override object Deserialize(int key, object value, global::ProtoBuf.ProtoReader source)
    {
        // value is the instance to read into, or null. Each Read overload accepts null and then
        // builds the object itself, while a non-null value of the wrong type fails the cast.
        switch(key)
        {
            case 0:
                return Read((global::PParamDTO.ConstDTO)value, source);
            case 1:
                return Read((global::PParamDTO.EnumDTO)value, source);
            case 2:
                return Read((global::PParamDTO.EnumeratorDTO)value, source);
            case 3:
                return Read((global::PParamDTO.FieldDTO)value, source);
            case 4:
                return Read((global::PParamDTO.PParamData)value, source);
            case 5:
                return Read((global::PParamDTO.ResourceDTO)value, source);
            case 6:
                return Read((global::PParamDTO.TableDTO)value, source);
            case 7:
                return ReadBoxedValueType(value, source);
            default:
                return null;
        }
    }

    
    /// <summary>
    /// Writes id, id_string and then every enumerator as a nested message under field 3, in list
    /// order, so the reader rebuilds the list in the same order. An empty enumerators list writes
    /// no field 3, so a fresh EnumDTO read back from it keeps whatever enumerators its constructor
    /// set.
    /// </summary>
    private static void Write(global::PParamDTO.EnumDTO obj, ProtoWriter dest)
    {
        if (obj.GetType() != typeof(global::PParamDTO.EnumDTO)) global::ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(global::PParamDTO.EnumDTO), obj.GetType());
        int tmp;
        if((tmp = obj.id) != 0)
        {
            ProtoWriter.WriteFieldHeader(1, WireType.Variant, dest);
            ProtoWriter.WriteInt32(tmp, dest);
        }
        string tmp1;
        if((tmp1 = obj.id_string) != null)
        {
            ProtoWriter.WriteFieldHeader(2, WireType.String, dest);
            ProtoWriter.WriteString(tmp1, dest);
        }
        System.Collections.Generic.List<PParamDTO.EnumeratorDTO> tmp2;
        if((tmp2 = obj.enumerators) != null)
        {
            // The List enumerator is used directly, so changing enumerators while it is being
            // written makes MoveNext throw InvalidOperationException.
            System.Collections.Generic.List<PParamDTO.EnumeratorDTO> .Enumerator enumerator;
            for (enumerator = tmp2.GetEnumerator(); enumerator.MoveNext();)
            {
                ProtoWriter.WriteFieldHeader(3, WireType.String, dest);
                // Each element is written as its own length-delimited sub-message under field 3,
                // with one header per item. A null element would fail inside Write when GetType is
                // called.
                SubItemToken token = ProtoWriter.StartSubItem(enumerator.Current, dest);
                // Overload resolution sends each element to the EnumeratorDTO writer, which runs
                // its own exact-type check on it.
                Write(enumerator.Current, dest);
                // EndSubItem closes the length prefix that StartSubItem opened. The two calls must
                // pair up for every element, or the fields that follow would be framed wrongly.
                ProtoWriter.EndSubItem(token, dest);
            }
        }
    }

    /// <summary>
    /// Reads fields 1 to 3 into obj or a new EnumDTO, and each run of field 3 adds one
    /// EnumeratorDTO per occurrence. For example, two enumerator sub-messages, then an id, then one
    /// more enumerator give a list of three, with the id set between them.
    /// </summary>
    private static global::PParamDTO.EnumDTO Read(global::PParamDTO.EnumDTO obj, ProtoReader source)
    {
        int fieldNumber;
        while((fieldNumber = source.ReadFieldHeader()) > 0)
        {
            switch (fieldNumber)
            {
                case 1:
                {
                    if (obj == null) { global::PParamDTO.EnumDTO newobj = new global::PParamDTO.EnumDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    obj.id = source.ReadInt32();
                    break;
                }
                case 2:
                {
                    if (obj == null) { global::PParamDTO.EnumDTO newobj = new global::PParamDTO.EnumDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    string tmp = source.ReadString();
                    if(tmp != null) obj.id_string = tmp;
                    break;
                }
                case 3:
                {
                    if (obj == null) { global::PParamDTO.EnumDTO newobj = new global::PParamDTO.EnumDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    System.Collections.Generic.List<PParamDTO.EnumeratorDTO> items;
                    System.Collections.Generic.List<PParamDTO.EnumeratorDTO> existing;
                    // existing keeps the reference found on the object, so the identity test after
                    // the loop can tell whether a list had to be created.
                    existing = items = obj.enumerators;
                    // A new list is made only when enumerators was null. Otherwise items and
                    // existing point to the same list.
                    if(items == null) items = new System.Collections.Generic.List<PParamDTO.EnumeratorDTO>();
                    // num holds 3, the field just read, so the loop below keeps taking consecutive
                    // enumerators without going back to the outer switch.
                    int num = source.FieldNumber;
                    // A do-while is used because the outer ReadFieldHeader has already consumed
                    // the header of the first element.
                    do
                    {
                        // StartSubItem and EndSubItem bound the nested read to the element's
                        // length prefix. Without them, the inner Read would consume the parent's
                        // fields.
                        global::ProtoBuf.SubItemToken token = global::ProtoBuf.ProtoReader.StartSubItem(source);
                        // Passing null makes the inner Read build a fresh element each time, so
                        // elements never share an instance.
                        global::PParamDTO.EnumeratorDTO item = Read((PParamDTO.EnumeratorDTO)null, source);
                        global::ProtoBuf.ProtoReader.EndSubItem(token, source);
                        // The element is added only after its sub-message has been closed, so an
                        // exception inside the nested read leaves no partial element in the list.
                        items.Add(item);
                    }
                    while (source.TryReadFieldHeader(num));
                    // A new list is assigned only when the field was null at the start. An
                    // existing list is extended in place, so items from later occurrences of field
                    // 3 accumulate instead of replacing earlier ones.
                    if(!object.ReferenceEquals(existing, items)) obj.enumerators = items;
                    break;
                }
                default:
                {
                    if (obj == null) { global::PParamDTO.EnumDTO newobj = new global::PParamDTO.EnumDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    source.SkipField();
                    break;
                }
            }
        }
        if (obj == null) { global::PParamDTO.EnumDTO newobj = new global::PParamDTO.EnumDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
        return obj;
    }

    
    /// <summary>
    /// Writes id, id_string and value as fields 1 to 3 in number order. An enumerator with id 0,
    /// value 0 and no name produces an empty sub-message, which reads back as an EnumeratorDTO with
    /// its defaults.
    /// </summary>
    private static void Write(global::PParamDTO.EnumeratorDTO obj, ProtoWriter dest)
    {
        if (obj.GetType() != typeof(global::PParamDTO.EnumeratorDTO)) global::ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(global::PParamDTO.EnumeratorDTO), obj.GetType());
        int tmp;
        if((tmp = obj.id) != 0)
        {
            ProtoWriter.WriteFieldHeader(1, WireType.Variant, dest);
            ProtoWriter.WriteInt32(tmp, dest);
        }
        string tmp1;
        if((tmp1 = obj.id_string) != null)
        {
            ProtoWriter.WriteFieldHeader(2, WireType.String, dest);
            ProtoWriter.WriteString(tmp1, dest);
        }
        int tmp2;
        // value is a signed varint like id, so a negative enumerator value is written
        // sign-extended.
        if((tmp2 = obj.value) != 0)
        {
            ProtoWriter.WriteFieldHeader(3, WireType.Variant, dest);
            ProtoWriter.WriteInt32(tmp2, dest);
        }
    }

    /// <summary>
    /// Mirrors the writer: fields 1 to 3 set id, id_string and value, unknown fields are skipped,
    /// and an empty sub-message still yields a fresh EnumeratorDTO.
    /// </summary>
    private static global::PParamDTO.EnumeratorDTO Read(global::PParamDTO.EnumeratorDTO obj, ProtoReader source)
    {
        int fieldNumber;
        while((fieldNumber = source.ReadFieldHeader()) > 0)
        {
            switch (fieldNumber)
            {
                case 1:
                {
                    if (obj == null) { global::PParamDTO.EnumeratorDTO newobj = new global::PParamDTO.EnumeratorDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    obj.id = source.ReadInt32();
                    break;
                }
                case 2:
                {
                    if (obj == null) { global::PParamDTO.EnumeratorDTO newobj = new global::PParamDTO.EnumeratorDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    string tmp = source.ReadString();
                    if(tmp != null) obj.id_string = tmp;
                    break;
                }
                case 3:
                {
                    if (obj == null) { global::PParamDTO.EnumeratorDTO newobj = new global::PParamDTO.EnumeratorDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    obj.value = source.ReadInt32();
                    break;
                }
                default:
                {
                    if (obj == null) { global::PParamDTO.EnumeratorDTO newobj = new global::PParamDTO.EnumeratorDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    source.SkipField();
                    break;
                }
            }
        }
        if (obj == null) { global::PParamDTO.EnumeratorDTO newobj = new global::PParamDTO.EnumeratorDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
        return obj;
    }

    
    /// <summary>
    /// Writes id, id_string and key_value as fields 1 to 3. FieldDTO has no nested members, so it
    /// is a leaf of the tree, written inside a TableDTO.
    /// </summary>
    private static void Write(global::PParamDTO.FieldDTO obj, ProtoWriter dest)
    {
        if (obj.GetType() != typeof(global::PParamDTO.FieldDTO)) global::ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(global::PParamDTO.FieldDTO), obj.GetType());
        int tmp;
        if((tmp = obj.id) != 0)
        {
            ProtoWriter.WriteFieldHeader(1, WireType.Variant, dest);
            ProtoWriter.WriteInt32(tmp, dest);
        }
        string tmp1;
        if((tmp1 = obj.id_string) != null)
        {
            ProtoWriter.WriteFieldHeader(2, WireType.String, dest);
            ProtoWriter.WriteString(tmp1, dest);
        }
        int tmp2;
        // key_value follows the same rule as the other integers: 0 is omitted and reads back as 0.
        if((tmp2 = obj.key_value) != 0)
        {
            ProtoWriter.WriteFieldHeader(3, WireType.Variant, dest);
            ProtoWriter.WriteInt32(tmp2, dest);
        }
    }

    /// <summary>
    /// Reads fields 1 to 3 into a given or new FieldDTO. A field that is absent leaves its member
    /// unchanged, which for a fresh object means the value its constructor set.
    /// </summary>
    private static global::PParamDTO.FieldDTO Read(global::PParamDTO.FieldDTO obj, ProtoReader source)
    {
        int fieldNumber;
        while((fieldNumber = source.ReadFieldHeader()) > 0)
        {
            switch (fieldNumber)
            {
                case 1:
                {
                    if (obj == null) { global::PParamDTO.FieldDTO newobj = new global::PParamDTO.FieldDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    obj.id = source.ReadInt32();
                    break;
                }
                case 2:
                {
                    if (obj == null) { global::PParamDTO.FieldDTO newobj = new global::PParamDTO.FieldDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    string tmp = source.ReadString();
                    if(tmp != null) obj.id_string = tmp;
                    break;
                }
                case 3:
                {
                    if (obj == null) { global::PParamDTO.FieldDTO newobj = new global::PParamDTO.FieldDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    obj.key_value = source.ReadInt32();
                    break;
                }
                default:
                {
                    if (obj == null) { global::PParamDTO.FieldDTO newobj = new global::PParamDTO.FieldDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    source.SkipField();
                    break;
                }
            }
        }
        if (obj == null) { global::PParamDTO.FieldDTO newobj = new global::PParamDTO.FieldDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
        return obj;
    }

    
    /// <summary>
    /// Writes the four collections in field order 1 to 4: enums, consts, tables, then resources. A
    /// null collection writes nothing, and on read it stays null. An empty list behaves the same
    /// way, because nothing is emitted for it either.
    /// </summary>
    private static void Write(global::PParamDTO.PParamData obj, ProtoWriter dest)
    {
        // Like the other writers, the root writer accepts only the exact type and needs a non-null
        // obj, since GetType is called on it.
        if (obj.GetType() != typeof(global::PParamDTO.PParamData)) global::ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(global::PParamDTO.PParamData), obj.GetType());
        System.Collections.Generic.List<PParamDTO.EnumDTO> tmp;
        // The lists are written in turn under fields 1 to 4. Within each list, items keep their
        // list order on the wire.
        if((tmp = obj.enums) != null)
        {
            System.Collections.Generic.List<PParamDTO.EnumDTO> .Enumerator enumerator;
            // Every item gets its own field-1 header followed by a length-prefixed body, so an
            // enums list of three entries produces three field-1 records.
            for (enumerator = tmp.GetEnumerator(); enumerator.MoveNext();)
            {
                ProtoWriter.WriteFieldHeader(1, WireType.String, dest);
                SubItemToken token = ProtoWriter.StartSubItem(enumerator.Current, dest);
                Write(enumerator.Current, dest);
                ProtoWriter.EndSubItem(token, dest);
            }
        }
        System.Collections.Generic.List<PParamDTO.ConstDTO> tmp1;
        // Consts go under field 2, each through the ConstDTO writer, which also handles the
        // value_type mapping for each const.
        if((tmp1 = obj.consts) != null)
        {
            System.Collections.Generic.List<PParamDTO.ConstDTO> .Enumerator enumerator;
            for (enumerator = tmp1.GetEnumerator(); enumerator.MoveNext();)
            {
                ProtoWriter.WriteFieldHeader(2, WireType.String, dest);
                SubItemToken token = ProtoWriter.StartSubItem(enumerator.Current, dest);
                Write(enumerator.Current, dest);
                ProtoWriter.EndSubItem(token, dest);
            }
        }
        System.Collections.Generic.List<PParamDTO.TableDTO> tmp2;
        // Each TableDTO body carries its column descriptions, cells and attributes, all framed
        // inside this one field-3 sub-message.
        if((tmp2 = obj.tables) != null)
        {
            System.Collections.Generic.List<PParamDTO.TableDTO> .Enumerator enumerator;
            for (enumerator = tmp2.GetEnumerator(); enumerator.MoveNext();)
            {
                ProtoWriter.WriteFieldHeader(3, WireType.String, dest);
                SubItemToken token = ProtoWriter.StartSubItem(enumerator.Current, dest);
                Write(enumerator.Current, dest);
                ProtoWriter.EndSubItem(token, dest);
            }
        }
        System.Collections.Generic.List<PParamDTO.ResourceDTO> tmp3;
        // Resources go under field 4, each through the ResourceDTO writer with the same value_type
        // numbering as the consts.
        if((tmp3 = obj.resources) != null)
        {
            System.Collections.Generic.List<PParamDTO.ResourceDTO> .Enumerator enumerator;
            for (enumerator = tmp3.GetEnumerator(); enumerator.MoveNext();)
            {
                ProtoWriter.WriteFieldHeader(4, WireType.String, dest);
                SubItemToken token = ProtoWriter.StartSubItem(enumerator.Current, dest);
                Write(enumerator.Current, dest);
                ProtoWriter.EndSubItem(token, dest);
            }
        }
    }

    /// <summary>
    /// The reader does not depend on field order. The collections may arrive interleaved, and each
    /// one is appended to its existing list.
    /// </summary>
    private static global::PParamDTO.PParamData Read(global::PParamDTO.PParamData obj, ProtoReader source)
    {
        int fieldNumber;
        while((fieldNumber = source.ReadFieldHeader()) > 0)
        {
            switch (fieldNumber)
            {
                // These case numbers must match the writer's headers: 1 enums, 2 consts, 3 tables,
                // 4 resources. If two were swapped, items would be read by the wrong reader into
                // the wrong list.
                case 1:
                {
                    if (obj == null) { global::PParamDTO.PParamData newobj = new global::PParamDTO.PParamData(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    System.Collections.Generic.List<PParamDTO.EnumDTO> tmp;
                    System.Collections.Generic.List<PParamDTO.EnumDTO> consume;
                    consume = tmp = obj.enums;
                    if(tmp == null) { tmp = new System.Collections.Generic.List<PParamDTO.EnumDTO>(); }
                    // num is 1 here. TryReadFieldHeader consumes the next header only if it is
                    // also field 1, and otherwise leaves it for the outer loop.
                    int num = source.FieldNumber;
                    do
                    {
                        global::ProtoBuf.SubItemToken tmp2 = global::ProtoBuf.ProtoReader.StartSubItem(source);
                        // Passing null gives each enum a fresh object, and the EnumDTO reader in
                        // turn reads its enumerators one level deeper.
                        global::PParamDTO.EnumDTO tmp3 = Read((PParamDTO.EnumDTO)null, source);
                        global::ProtoBuf.ProtoReader.EndSubItem(tmp2, source);
                        tmp.Add(tmp3);
                    }
                    while (source.TryReadFieldHeader(num));
                    System.Collections.Generic.List<PParamDTO.EnumDTO> tmp4;
                    // When the list already existed on the object, the items were appended to it
                    // in place, so nothing needs to be assigned back. The property is set only
                    // when a fresh list had to be created because it was null.
                    if(object.ReferenceEquals(consume, tmp)) tmp4 = null; else tmp4 = tmp;
                    if(tmp4 != null) obj.enums = tmp4;
                    break;
                }
                case 2:
                {
                    if (obj == null) { global::PParamDTO.PParamData newobj = new global::PParamDTO.PParamData(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    System.Collections.Generic.List<PParamDTO.ConstDTO> tmp5;
                    System.Collections.Generic.List<PParamDTO.ConstDTO> consume;
                    // consume keeps the original reference so the identity test below can tell
                    // whether a new list was made.
                    consume = tmp5 = obj.consts;
                    if(tmp5 == null) { tmp5 = new System.Collections.Generic.List<PParamDTO.ConstDTO>(); }
                    int num = source.FieldNumber;
                    do
                    {
                        global::ProtoBuf.SubItemToken tmp2 = global::ProtoBuf.ProtoReader.StartSubItem(source);
                        // The ConstDTO reader throws on a value_type number it does not map, and
                        // that exception ends the whole PParamData read.
                        global::PParamDTO.ConstDTO tmp3 = Read((PParamDTO.ConstDTO)null, source);
                        global::ProtoBuf.ProtoReader.EndSubItem(tmp2, source);
                        tmp5.Add(tmp3);
                    }
                    while (source.TryReadFieldHeader(num));
                    System.Collections.Generic.List<PParamDTO.ConstDTO> tmp4;
                    if(object.ReferenceEquals(consume, tmp5)) tmp4 = null; else tmp4 = tmp5;
                    if(tmp4 != null) obj.consts = tmp4;
                    break;
                }
                case 3:
                {
                    if (obj == null) { global::PParamDTO.PParamData newobj = new global::PParamDTO.PParamData(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    System.Collections.Generic.List<PParamDTO.TableDTO> tmp6;
                    System.Collections.Generic.List<PParamDTO.TableDTO> consume;
                    consume = tmp6 = obj.tables;
                    if(tmp6 == null) { tmp6 = new System.Collections.Generic.List<PParamDTO.TableDTO>(); }
                    // num is 3, so consecutive table records are gathered in one pass before the
                    // outer loop resumes.
                    int num = source.FieldNumber;
                    do
                    {
                        global::ProtoBuf.SubItemToken tmp2 = global::ProtoBuf.ProtoReader.StartSubItem(source);
                        // The TableDTO reader accepts both packed and unpacked cells inside each
                        // table's sub-message.
                        global::PParamDTO.TableDTO tmp3 = Read((PParamDTO.TableDTO)null, source);
                        global::ProtoBuf.ProtoReader.EndSubItem(tmp2, source);
                        tmp6.Add(tmp3);
                    }
                    while (source.TryReadFieldHeader(num));
                    System.Collections.Generic.List<PParamDTO.TableDTO> tmp4;
                    if(object.ReferenceEquals(consume, tmp6)) tmp4 = null; else tmp4 = tmp6;
                    if(tmp4 != null) obj.tables = tmp4;
                    break;
                }
                case 4:
                {
                    if (obj == null) { global::PParamDTO.PParamData newobj = new global::PParamDTO.PParamData(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    System.Collections.Generic.List<PParamDTO.ResourceDTO> tmp7;
                    System.Collections.Generic.List<PParamDTO.ResourceDTO> consume;
                    consume = tmp7 = obj.resources;
                    if(tmp7 == null) { tmp7 = new System.Collections.Generic.List<PParamDTO.ResourceDTO>(); }
                    int num = source.FieldNumber;
                    do
                    {
                        global::ProtoBuf.SubItemToken tmp2 = global::ProtoBuf.ProtoReader.StartSubItem(source);
                        // Resources use the same raw-number table for value_type as consts, so an
                        // unmapped number aborts the read here as well.
                        global::PParamDTO.ResourceDTO tmp3 = Read((PParamDTO.ResourceDTO)null, source);
                        global::ProtoBuf.ProtoReader.EndSubItem(tmp2, source);
                        tmp7.Add(tmp3);
                    }
                    while (source.TryReadFieldHeader(num));
                    System.Collections.Generic.List<PParamDTO.ResourceDTO> tmp4;
                    if(object.ReferenceEquals(consume, tmp7)) tmp4 = null; else tmp4 = tmp7;
                    if(tmp4 != null) obj.resources = tmp4;
                    break;
                }
                default:
                {
                    if (obj == null) { global::PParamDTO.PParamData newobj = new global::PParamDTO.PParamData(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    source.SkipField();
                    break;
                }
            }
        }
        // For an empty root message the reader assigns none of the four collections, so they keep
        // whatever the PParamData constructor set.
        if (obj == null) { global::PParamDTO.PParamData newobj = new global::PParamDTO.PParamData(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
        return obj;
    }

    
    /// <summary>
    /// Writes id, id_string, value_type and raw_data as fields 1 to 4. The value_type switch lists
    /// the same members as the ConstDTO writer, so both types share one wire numbering for
    /// ValueType.
    /// </summary>
    private static void Write(global::PParamDTO.ResourceDTO obj, ProtoWriter dest)
    {
        if (obj.GetType() != typeof(global::PParamDTO.ResourceDTO)) global::ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(global::PParamDTO.ResourceDTO), obj.GetType());
        int tmp;
        if((tmp = obj.id) != 0)
        {
            ProtoWriter.WriteFieldHeader(1, WireType.Variant, dest);
            ProtoWriter.WriteInt32(tmp, dest);
        }
        string tmp1;
        if((tmp1 = obj.id_string) != null)
        {
            ProtoWriter.WriteFieldHeader(2, WireType.String, dest);
            ProtoWriter.WriteString(tmp1, dest);
        }
        PParamDTO.ValueType tmp2;
        if((tmp2 = obj.value_type) != PParamDTO.ValueType.VT_None)
        {
            ProtoWriter.WriteFieldHeader(3, WireType.Variant, dest);
            // This switch must list the same members as the ConstDTO writer and the standalone
            // enum writer. A member missing from one of them throws only for the type that lacks
            // it.
            switch (tmp2)
            {
                case PParamDTO.ValueType.VT_None:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_None, dest);
                    break;
                case PParamDTO.ValueType.VT_Any:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Any, dest);
                    break;
                case PParamDTO.ValueType.VT_Id:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Id, dest);
                    break;
                case PParamDTO.ValueType.VT_Int:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Int, dest);
                    break;
                case PParamDTO.ValueType.VT_FixedPont:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_FixedPont, dest);
                    break;
                case PParamDTO.ValueType.VT_ResourceBegin:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_ResourceBegin, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource2:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource2, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource3:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource3, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource4:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource4, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource5:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource5, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource6:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource6, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource7:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource7, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource8:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource8, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource9:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource9, dest);
                    break;
                case PParamDTO.ValueType.VT_Resource10:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource10, dest);
                    break;
                case PParamDTO.ValueType.VT_Enum:
                    ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Enum, dest);
                    break;
                default:
                    ProtoWriter.ThrowEnumException(dest, tmp2);
                    break;
            }
        }
        string tmp3;
        // raw_data is carried as a protobuf string field and is written only when it is not null.
        if((tmp3 = obj.raw_data) != null)
        {
            ProtoWriter.WriteFieldHeader(4, WireType.String, dest);
            ProtoWriter.WriteString(tmp3, dest);
        }
    }

    /// <summary>
    /// Reads fields 1 to 4. raw_data comes back as the string that was written, and field 3 is
    /// mapped by the same raw-number table as in the ConstDTO reader.
    /// </summary>
    private static global::PParamDTO.ResourceDTO Read(global::PParamDTO.ResourceDTO obj, ProtoReader source)
    {
        int fieldNumber;
        while((fieldNumber = source.ReadFieldHeader()) > 0)
        {
            switch (fieldNumber)
            {
                case 1:
                {
                    if (obj == null) { global::PParamDTO.ResourceDTO newobj = new global::PParamDTO.ResourceDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    obj.id = source.ReadInt32();
                    break;
                }
                case 2:
                {
                    if (obj == null) { global::PParamDTO.ResourceDTO newobj = new global::PParamDTO.ResourceDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    string tmp = source.ReadString();
                    if(tmp != null) obj.id_string = tmp;
                    break;
                }
                case 3:
                {
                    if (obj == null) { global::PParamDTO.ResourceDTO newobj = new global::PParamDTO.ResourceDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    PParamDTO.ValueType tmp = default;
                    int raw = source.ReadInt32();
                    // A raw number that the table does not list throws from the default branch, so
                    // the resource is never returned with an unmapped value_type.
                    switch(raw)
                    {
                        case 0:
                            tmp = PParamDTO.ValueType.VT_None;
                            break;
                        case 1:
                            tmp = PParamDTO.ValueType.VT_Any;
                            break;
                        case 2:
                            tmp = PParamDTO.ValueType.VT_Id;
                            break;
                        case 3:
                            tmp = PParamDTO.ValueType.VT_Int;
                            break;
                        case 4:
                            tmp = PParamDTO.ValueType.VT_FixedPont;
                            break;
                        case 11:
                            tmp = PParamDTO.ValueType.VT_ResourceBegin;
                            break;
                        case 12:
                            tmp = PParamDTO.ValueType.VT_Resource2;
                            break;
                        case 13:
                            tmp = PParamDTO.ValueType.VT_Resource3;
                            break;
                        case 14:
                            tmp = PParamDTO.ValueType.VT_Resource4;
                            break;
                        case 15:
                            tmp = PParamDTO.ValueType.VT_Resource5;
                            break;
                        case 16:
                            tmp = PParamDTO.ValueType.VT_Resource6;
                            break;
                        case 17:
                            tmp = PParamDTO.ValueType.VT_Resource7;
                            break;
                        case 18:
                            tmp = PParamDTO.ValueType.VT_Resource8;
                            break;
                        case 19:
                            tmp = PParamDTO.ValueType.VT_Resource9;
                            break;
                        case 20:
                            tmp = PParamDTO.ValueType.VT_Resource10;
                            break;
                        case 99:
                            tmp = PParamDTO.ValueType.VT_Enum;
                            break;
                        default:
                            source.ThrowEnumException(typeof(PParamDTO.ValueType), raw);
                            break;
                    }
                    // As with consts, when field 3 repeats the last mapped value wins.
                    obj.value_type = tmp;
                    break;
                }
                case 4:
                {
                    if (obj == null) { global::PParamDTO.ResourceDTO newobj = new global::PParamDTO.ResourceDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    string tmp = source.ReadString();
                    // A null from ReadString leaves raw_data unchanged, which matches the handling
                    // of id_string.
                    if(tmp != null) obj.raw_data = tmp;
                    break;
                }
                default:
                {
                    if (obj == null) { global::PParamDTO.ResourceDTO newobj = new global::PParamDTO.ResourceDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    source.SkipField();
                    break;
                }
            }
        }
        if (obj == null) { global::PParamDTO.ResourceDTO newobj = new global::PParamDTO.ResourceDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
        return obj;
    }

    
    /// <summary>
    /// Writes id and id_string, then each column description as a nested FieldDTO under field 3,
    /// then no_rows, the content cells and the non-null custom attributes as fields 4 to 6. Fields
    /// go out in number order, though the reader accepts them in any order.
    /// </summary>
    private static void Write(global::PParamDTO.TableDTO obj, ProtoWriter dest)
    {
        if (obj.GetType() != typeof(global::PParamDTO.TableDTO)) global::ProtoBuf.Meta.TypeModel.ThrowUnexpectedSubtype(typeof(global::PParamDTO.TableDTO), obj.GetType());
        int tmp;
        if((tmp = obj.id) != 0)
        {
            ProtoWriter.WriteFieldHeader(1, WireType.Variant, dest);
            ProtoWriter.WriteInt32(tmp, dest);
        }
        string tmp1;
        if((tmp1 = obj.id_string) != null)
        {
            ProtoWriter.WriteFieldHeader(2, WireType.String, dest);
            ProtoWriter.WriteString(tmp1, dest);
        }
        System.Collections.Generic.List<PParamDTO.FieldDTO> tmp2;
        if((tmp2 = obj.fields) != null)
        {
            System.Collections.Generic.List<PParamDTO.FieldDTO> .Enumerator enumerator;
            // Column descriptions are framed one per sub-message, like the enumerators in EnumDTO,
            // and keep their list order.
            for (enumerator = tmp2.GetEnumerator(); enumerator.MoveNext();)
            {
                ProtoWriter.WriteFieldHeader(3, WireType.String, dest);
                SubItemToken token = ProtoWriter.StartSubItem(enumerator.Current, dest);
                Write(enumerator.Current, dest);
                ProtoWriter.EndSubItem(token, dest);
            }
        }
        // no_rows and content are written independently; no check is made that the cell count
        // relates to the row count.
        int tmp3;
        // no_rows follows the scalar rule: 0 is omitted and reads back as whatever value the
        // object already holds.
        if((tmp3 = obj.no_rows) != 0)
        {
            ProtoWriter.WriteFieldHeader(4, WireType.Variant, dest);
            ProtoWriter.WriteInt32(tmp3, dest);
        }
        // Cells are written one header per value, which is the unpacked form. A null array and an
        // empty array both write nothing.
        int[] tmp4;
        if((tmp4 = obj.content) != null)
        {
            // A cell of 0 is still written, unlike the scalar members, because dropping it would
            // shift every later cell. For example, content {5, 0, 7} writes three field-5 records
            // and reads back as {5, 0, 7}.
            foreach (int cell in tmp4)
            {
                ProtoWriter.WriteFieldHeader(5, WireType.Variant, dest);
                ProtoWriter.WriteInt32(cell, dest);
            }
        }
        string[] tmp5;
        // A null array writes nothing for field 6, and so does an array whose entries are all
        // null.
        if((tmp5 = obj.custom_attributes) != null)
        {
            foreach (string attribute in tmp5)
            {
                // Null entries are dropped when writing, so reading back gives a shorter array.
                // For example, three attributes with one null come back as two.
                if(attribute != null)
                {
                    ProtoWriter.WriteFieldHeader(6, WireType.String, dest);
                    ProtoWriter.WriteString(attribute, dest);
                }
            }
        }
    }

    /// <summary>
    /// Reads a table's six fields into obj or a new TableDTO. fields is a list that is extended in
    /// place, while content and custom_attributes are arrays replaced by a new, longer copy each
    /// time a run of their field is read.
    /// </summary>
    private static global::PParamDTO.TableDTO Read(global::PParamDTO.TableDTO obj, ProtoReader source)
    {
        int fieldNumber;
        while((fieldNumber = source.ReadFieldHeader()) > 0)
        {
            switch (fieldNumber)
            {
                case 1:
                {
                    if (obj == null) { global::PParamDTO.TableDTO newobj = new global::PParamDTO.TableDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    obj.id = source.ReadInt32();
                    break;
                }
                case 2:
                {
                    if (obj == null) { global::PParamDTO.TableDTO newobj = new global::PParamDTO.TableDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    string tmp = source.ReadString();
                    if(tmp != null) obj.id_string = tmp;
                    break;
                }
                case 3:
                {
                    if (obj == null) { global::PParamDTO.TableDTO newobj = new global::PParamDTO.TableDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    System.Collections.Generic.List<PParamDTO.FieldDTO> tmp1;
                    System.Collections.Generic.List<PParamDTO.FieldDTO> consume;
                    consume = tmp1 = obj.fields;
                    if(tmp1 == null) { tmp1 = new System.Collections.Generic.List<PParamDTO.FieldDTO>(); }
                    // num is 3, so consecutive column descriptions are read in one pass, each into
                    // a fresh FieldDTO.
                    int num = source.FieldNumber;
                    do
                    {
                        global::ProtoBuf.SubItemToken tmp3 = global::ProtoBuf.ProtoReader.StartSubItem(source);
                        global::PParamDTO.FieldDTO tmp4 = Read((PParamDTO.FieldDTO)null, source);
                        global::ProtoBuf.ProtoReader.EndSubItem(tmp3, source);
                        tmp1.Add(tmp4);
                    }
                    while (source.TryReadFieldHeader(num));
                    System.Collections.Generic.List<PParamDTO.FieldDTO> tmp5;
                    if(object.ReferenceEquals(consume, tmp1)) tmp5 = null; else tmp5 = tmp1;
                    if(tmp5 != null) obj.fields = tmp5;
                    break;
                }
                case 4:
                {
                    if (obj == null) { global::PParamDTO.TableDTO newobj = new global::PParamDTO.TableDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    obj.no_rows = source.ReadInt32();
                    break;
                }
                case 5:
                {
                    if (obj == null) { global::PParamDTO.TableDTO newobj = new global::PParamDTO.TableDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    int[] newarr;
                    // The list holds only the cells of this run. It is merged with any earlier
                    // cells once the run ends.
                    System.Collections.Generic.List<int> list = new System.Collections.Generic.List<int>();
                    // Field 5 is accepted in both repeated encodings: one varint per header, or a
                    // single length-delimited block of varints. The writer always emits the first
                    // form, but a reader must take either, because other protobuf writers may pack
                    // repeated integers.
                    if(source.WireType != WireType.String)
                    {
                        // In the unpacked form each cell has its own header, and
                        // TryReadFieldHeader keeps taking cells while the next header is still
                        // field 5.
                        int num = source.FieldNumber;
                        do
                        {
                            list.Add(source.ReadInt32());
                        }
                        while (source.TryReadFieldHeader(num));
                    }
                    else
                    {
                        // A packed block has one length prefix for all of its cells, so it is
                        // opened as a sub-item and the cells inside carry no headers of their own.
                        global::ProtoBuf.SubItemToken token = global::ProtoBuf.ProtoReader.StartSubItem(source);
                        // HasSubValue keeps returning true until the packed block's declared
                        // length is used up, so every varint inside the block becomes one cell. An
                        // empty block adds no cells.
                        while (global::ProtoBuf.ProtoReader.HasSubValue(WireType.Variant, source))
                        {
                            list.Add(source.ReadInt32());
                        }
                        // Closing the sub-item returns the reader to the enclosing table message,
                        // just past the packed block.
                        global::ProtoBuf.ProtoReader.EndSubItem(token, source);
                    }
                    // Repeated field 5 appends to any content already on the object, so a table
                    // whose cells arrive in two runs, say 3 cells and then 2, ends up with one
                    // array of 5 cells in stream order rather than only the last run.
                    int oldLen = obj.content == null ? 0 : obj.content.Length;
                    // With no earlier content, oldLen is 0 and newarr holds just this run. With 3
                    // earlier cells and a run of 2, newarr has length 5.
                    newarr = new int[oldLen + list.Count];
                    // The guard covers both a null array and an empty one. Either gives oldLen 0,
                    // and there is nothing to copy.
                    if(oldLen != 0) obj.content.CopyTo(newarr, 0);
                    // The new run is placed after the old cells, starting at index oldLen, so
                    // stream order is kept.
                    list.CopyTo(newarr, oldLen);
                    // newarr is never null here, so content is always replaced by the combined
                    // array.
                    if(newarr != null) obj.content = newarr;
                    break;
                }
                case 6:
                {
                    if (obj == null) { global::PParamDTO.TableDTO newobj = new global::PParamDTO.TableDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    string[] newarr;
                    System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
                    // Field 6 is read only in the unpacked form. Strings cannot be packed in
                    // protobuf, so no wire-type check is needed.
                    int num = source.FieldNumber;
                    do
                    {
                        // The result of ReadString is added as is, without the null test that the
                        // scalar string members use.
                        list.Add(source.ReadString());
                    }
                    while (source.TryReadFieldHeader(num));
                    // Like content, attributes from several runs of field 6 are concatenated onto
                    // the existing array.
                    int oldLen = obj.custom_attributes == null ? 0 : obj.custom_attributes.Length;
                    // For example, two existing attributes plus a run of three give an array of
                    // five, with the new ones at indices 2 to 4.
                    newarr = new string[oldLen + list.Count];
                    if(oldLen != 0) obj.custom_attributes.CopyTo(newarr, 0);
                    list.CopyTo(newarr, oldLen);
                    if(newarr != null) obj.custom_attributes = newarr;
                    break;
                }
                default:
                {
                    if (obj == null) { global::PParamDTO.TableDTO newobj = new global::PParamDTO.TableDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
                    source.SkipField();
                    break;
                }
            }
        }
        if (obj == null) { global::PParamDTO.TableDTO newobj = new global::PParamDTO.TableDTO(); global::ProtoBuf.ProtoReader.NoteObject(newobj, source); obj = newobj; }
        return obj;
    }

    /// <summary>
    /// Writes a bare enum value as field 1. This is the form used when ValueType is serialized as a
    /// top-level value, not as a member.
    /// </summary>
    private static void Write(global::PParamDTO.ValueType r, ProtoWriter dest)
    {
        // Unlike the member writers, there is no skip for VT_None here, so every declared member,
        // VT_None included, produces field 1.
        ProtoWriter.WriteFieldHeader(1, WireType.Variant, dest);
        switch (r)
        {
            case PParamDTO.ValueType.VT_None:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_None, dest);
                break;
            case PParamDTO.ValueType.VT_Any:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Any, dest);
                break;
            case PParamDTO.ValueType.VT_Id:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Id, dest);
                break;
            case PParamDTO.ValueType.VT_Int:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Int, dest);
                break;
            case PParamDTO.ValueType.VT_FixedPont:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_FixedPont, dest);
                break;
            case PParamDTO.ValueType.VT_ResourceBegin:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_ResourceBegin, dest);
                break;
            case PParamDTO.ValueType.VT_Resource2:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource2, dest);
                break;
            case PParamDTO.ValueType.VT_Resource3:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource3, dest);
                break;
            case PParamDTO.ValueType.VT_Resource4:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource4, dest);
                break;
            case PParamDTO.ValueType.VT_Resource5:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource5, dest);
                break;
            case PParamDTO.ValueType.VT_Resource6:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource6, dest);
                break;
            case PParamDTO.ValueType.VT_Resource7:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource7, dest);
                break;
            case PParamDTO.ValueType.VT_Resource8:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource8, dest);
                break;
            case PParamDTO.ValueType.VT_Resource9:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource9, dest);
                break;
            case PParamDTO.ValueType.VT_Resource10:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Resource10, dest);
                break;
            case PParamDTO.ValueType.VT_Enum:
                ProtoWriter.WriteInt32((int)PParamDTO.ValueType.VT_Enum, dest);
                break;
            default:
                ProtoWriter.ThrowEnumException(dest, r);
                break;
        }
    }

    /// <summary>
    /// The value parameter is not used. The result comes entirely from the stream, and unknown
    /// numbers throw, the same as in the member readers.
    /// </summary>
    private static global::PParamDTO.ValueType Read(global::PParamDTO.ValueType value, ProtoReader source)
    {
        // The default of VT_None, which is 0, is returned only if a throw does not actually happen
        // for an unmapped raw value.
        global::PParamDTO.ValueType r = default(global::PParamDTO.ValueType);
        // The varint is read from the current position without reading a field header first, so
        // the caller must already have consumed the header.
        int raw = source.ReadInt32();
        // This is the same raw-number table as in the member readers. Changing one without the
        // others would make this path accept a different set of values.
        switch(raw)
        {
            case 0:
                r = global::PParamDTO.ValueType.VT_None;
                break;
            case 1:
                r = global::PParamDTO.ValueType.VT_Any;
                break;
            case 2:
                r = global::PParamDTO.ValueType.VT_Id;
                break;
            case 3:
                r = global::PParamDTO.ValueType.VT_Int;
                break;
            case 4:
                r = global::PParamDTO.ValueType.VT_FixedPont;
                break;
            case 11:
                r = global::PParamDTO.ValueType.VT_ResourceBegin;
                break;
            case 12:
                r = global::PParamDTO.ValueType.VT_Resource2;
                break;
            case 13:
                r = global::PParamDTO.ValueType.VT_Resource3;
                break;
            case 14:
                r = global::PParamDTO.ValueType.VT_Resource4;
                break;
            case 15:
                r = global::PParamDTO.ValueType.VT_Resource5;
                break;
            case 16:
                r = global::PParamDTO.ValueType.VT_Resource6;
                break;
            case 17:
                r = global::PParamDTO.ValueType.VT_Resource7;
                break;
            case 18:
                r = global::PParamDTO.ValueType.VT_Resource8;
                break;
            case 19:
                r = global::PParamDTO.ValueType.VT_Resource9;
                break;
            case 20:
                r = global::PParamDTO.ValueType.VT_Resource10;
                break;
            case 99:
                r = global::PParamDTO.ValueType.VT_Enum;
                break;
            default:
                source.ThrowEnumException(typeof(PParamDTO.ValueType), raw);
                break;
        }
        return r;
    }

    /// <summary>
    /// A null value is replaced with the enum default, so an unboxing cast is never attempted on
    /// null.
    /// </summary>
    internal static object ReadBoxedValueType(object value, ProtoReader source)
        => value == null ? Read(default(PParamDTO.ValueType), source) : Read((PParamDTO.ValueType)value, source);


}
