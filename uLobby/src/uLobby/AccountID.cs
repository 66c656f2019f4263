using System;
using System.Security;
using uGameDB;
using uLink;
using BitStream_0 = uLink.BitStream;
using uBitStream_0 = uGameDB.BitStream;

namespace uLobby
{

	/// <summary>
	/// Identifiers compare by their string value, case-sensitively and ordinally.
	/// </summary>
	public class AccountID : IAccount
	{

		private string __value;

		public AccountID(string value)
		{
			Check.Argument(value, "value");
			this.SetValue(value);
		}

		internal static void WriteAccountId(BitStream_0 stream, object value, object[] args)
		{
			stream.Write<string>(((AccountID)value).value, new object[0]);
		}
		internal static object ReadAccountId(BitStream_0 stream, object[] args)
		{
			// Reading goes through the public constructor, so a deserialized id gets the same
			// argument check as one built in code.
			return new AccountID(stream.Read<string>(new object[0]));
		}

		internal static void WriteAccountIdForGameDB(uBitStream_0 stream, object value, object[] args)
		{
			stream.Write<string>(((AccountID)value).value, new object[0]);
		}
		internal static object ReadAccountIdForGameDB(uBitStream_0 stream, object[] args)
		{
			return new AccountID(stream.Read<string>(new object[0]));
		}

		public string value
		{
			get
			{
				return __value;
			}
		}

		private void SetValue(string value)
		{

			__value = value;

		}

		AccountID IAccount.id
		{
			get
			{
				// An id is its own id, so it can be passed wherever an IAccount is expected.
				return this;
			}
		}
		#region Operators
		public static bool operator ==(AccountID id1, AccountID id2)
		{
			if (object.ReferenceEquals(id1, null))
			{
				return object.ReferenceEquals(id2, null);
			}
			return id1.Equals(id2);
		}

		public static bool operator !=(AccountID id1, AccountID id2)
		{
			return !(id1 == id2);
		}
		#endregion
		#region System.Object Members

		public override bool Equals(object o)
		{
			if (object.ReferenceEquals(o, null) || ((object)(o)).GetType() != ((object)(this)).GetType())
			{

				return false;
			}
			else
			{
				return this.value == ((AccountID)(o)).value;
			}
		}

		public override int GetHashCode()
		{
			// Uses the same value as Equals, so equal ids hash alike.
			return 391 + this.value.GetHashCode();
		}

		public override string ToString()
		{
			return value;
		}
		#endregion
	}
}
