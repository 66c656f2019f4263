using System;
using System.Security;
using uLink;
using uLobby;
using BitStream_0 = uLink.BitStream;
using uBitStream_0 = uGameDB.BitStream;

namespace uLobby
{

	/// <summary>
	/// Equality and hashing use only the id, so two accounts with different names or data but the
	/// same id compare equal.
	/// </summary>
	public class Account : IAccount
	{

		private byte[] rawData;

		private string __name;

		private AccountID __id;

		public string name
		{
			get
			{
				return __name;
			}
		}

		private void SetName(string value)
		{

			__name = value;

		}

		public AccountID id
		{
			get
			{
				return __id;
			}
		}

		private void SetId(AccountID value)
		{

			__id = value;

		}

		internal Account(string name, AccountID id, byte[] data)
		{
			this.SetName(name);

			this.SetId(id);
			this.rawData = data;
		}

		public BitStream_0 data
		{
			get
			{
				// Each call wraps rawData in a new stream, so separate readers never share stream
				// state.
				return new BitStream_0(this.rawData, true);
			}
		}

		public static implicit operator AccountID(Account account)
		{
			// A null account throws here rather than converting to a null id.
			return account.id;
		}

		internal Account(AccountRecord record) : this(record.name, record.id, record.data)
		{
		}

		internal static object ReadAccount(BitStream_0 stream, object[] args)
		{
			// C# evaluates arguments left to right, so this reads name, id, data in the order the
			// writers emit them. Both read and write pairs must keep this order.
			return new Account(stream.ReadString(), stream.Read<AccountID>(new object[0]), stream.Read<byte[]>(new object[0]));
		}

		internal static void WriteAccount(BitStream_0 stream, object value, object[] args)
		{
			Account o = (Account)value;
			stream.Write<string>(o.name, new object[0]);
			stream.Write<AccountID>(o.id, new object[0]);
			stream.Write<byte[]>(o.rawData, new object[0]);
		}
		internal static object ReadAccountForGameDB(uBitStream_0 stream, object[] args)
		{
			return new Account(stream.ReadString(), stream.Read<AccountID>(new object[0]), stream.Read<byte[]>(new object[0]));
		}

		internal static void WriteAccountForGameDB(uBitStream_0 stream, object value, object[] args)
		{
			Account o = (Account)value;
			stream.Write<string>(o.name, new object[0]);
			stream.Write<AccountID>(o.id, new object[0]);
			stream.Write<byte[]>(o.rawData, new object[0]);
		}
		public static bool operator ==(Account a1, Account a2)
		{
			if (object.ReferenceEquals(a1, null))
			{
				return object.ReferenceEquals(a2, null);
			}
			return a1.Equals(a2);
		}

		public static bool operator !=(Account a1, Account a2)
		{
			return !(a1 == a2);
		}
		#region System.Object Members

		public override bool Equals(object o)
		{
			// The exact type check means a subclass instance never equals an Account.
			if (object.ReferenceEquals(o, null) || ((object)(o)).GetType() != ((object)(this)).GetType())
			{

				return false;
			}
			else
			{
				return this.id == ((Account)(o)).id;
			}
		}

		public override int GetHashCode()
		{
			// Derived from the id alone, so it stays consistent with Equals.
			return 391 + this.id.GetHashCode();
		}

		public override string ToString()
		{
			return "Name: " + this.name + ", ID: " + this.id + ", data: " + BitConverter.ToString(this.rawData);
		}
		#endregion
	}
}
