/*
 * Defines the protobuf-net contracts for a configuration data bundle. PParamData is the root and
 * holds lists of enums, constants, tables and resources. Each of those entries is identified by an
 * int SymbolId and by a string name. Tables also carry their field list, a row count, a flat int
 * array of content and an array of custom attribute strings. The ProtoMember numbers fix the
 * serialized layout.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace PParamDTO
{
	// Data Transfer Objects
	using SymbolId = System.Int32;

	/// <summary>
	/// 字段信息
	/// </summary>
	[ProtoContract]
	public class FieldDTO
	{
		/// <summary>
		/// ProtoMember numbers are the tags written to the stream, so changing or reusing one makes
		/// data written earlier read into the wrong member.
		/// </summary>
		[ProtoMember(1)]
		public SymbolId id;

		[ProtoMember(2)]
		public string id_string;

		[ProtoMember(3)]
		public SymbolId key_value;	// 配置表数据，对应Key的字段值编号，由输出端赋值
	}

	/// <summary>
	/// 配置表(数据库表)信息
	/// </summary>
	[ProtoContract]
	public class TableDTO
	{
		[ProtoMember(1)]
		public SymbolId id;

		[ProtoMember(2)]
		public string id_string;

		[ProtoMember(3)]
		public List<FieldDTO> fields;

		[ProtoMember(4)]
		public int no_rows;		// 配置表数据，实际行数

		[ProtoMember(5)]
		public int[] content;	// 配置表数据

		[ProtoMember(6)]
		public string[] custom_attributes;	// 配置表数据(cell数据中的自定义字段)
	}

	/// <summary>
	/// 资源(引用，复合值类型)信息
	/// </summary>
	[ProtoContract]
	public class ResourceDTO
	{
		[ProtoMember(1)]
		public SymbolId id;

		[ProtoMember(2)]
		public string id_string;

		/// <summary>
		/// ValueType here resolves to the enum declared below, not System.ValueType, because a type
		/// in the enclosing namespace takes precedence over one imported by using System.
		/// </summary>
		[ProtoMember(3)]
		public ValueType value_type;

		[ProtoMember(4)]
		public string raw_data;		// 资源数据
	}

	/// <summary>
	/// 枚举项信息
	/// </summary>
	[ProtoContract]
	public class EnumeratorDTO
	{
		[ProtoMember(1)]
		public SymbolId id;

		[ProtoMember(2)]
		public string id_string;

		[ProtoMember(3)]
		public int value;
	}

	/// <summary>
	/// 枚举信息
	/// </summary>
	[ProtoContract]
	public class EnumDTO
	{
		[ProtoMember(1)]
		public SymbolId id;

		[ProtoMember(2)]
		public string id_string;

		[ProtoMember(3)]
		public List<EnumeratorDTO> enumerators;
	}

	/// <summary>
	/// 常量信息(ProtoContract版本)
	/// </summary>
	[ProtoContract]
	public class ConstDTO
	{
		[ProtoMember(1)]
		public SymbolId id;

		[ProtoMember(2)]
		public string id_string;

		[ProtoMember(3)]
		public ValueType value_type;

		[ProtoMember(4)]
		public int int_value;

		[ProtoMember(5)]
		public string string_value;
	}

	/// <summary>
	/// 配置表数据
	/// </summary>
	[ProtoContract]
	public class PParamData
	{
		[ProtoMember(1)]
		public List<EnumDTO> enums;	// 枚举

		[ProtoMember(2)]
		public List<ConstDTO> consts;	// 常量

		[ProtoMember(3)]
		public List<TableDTO> tables;	// 表格(数据库表)

		[ProtoMember(4)]
		public List<ResourceDTO> resources;	// 资源(资源表)
	}
	//=============================================================================================================================

	// 符号类型
	public enum SymbolType
	{
		ST_None = 0,
		ST_Table = 1,
		ST_Field = 2,
		ST_Enum = 3,
		ST_Enumerator = 4,
		ST_CellRes = 5,
		ST_Const = 6,
	};

	// 值类型
	public enum ValueType
	{
		// 特殊用途
		VT_None = 0,
		VT_Any = 1,
		VT_Id = 2,	// 编号，索引等
		// 简单类型
		VT_Int = 3,	// 整数，负整数，长整是等等
		VT_FixedPont = 4,	// 定点数
		// 复杂类型
		// 引用类型（嵌套对象）
		VT_ResourceBegin = 11,
		VT_Resource2 = 12,
		VT_Resource3 = 13,
		VT_Resource4 = 14,
		VT_Resource5 = 15,
		VT_Resource6 = 16,
		VT_Resource7 = 17,
		VT_Resource8 = 18,
		VT_Resource9 = 19,
		VT_Resource10 = 20,
		// 复合类型
		VT_Enum = 99
	};
	//=============================================================================================================================
}
