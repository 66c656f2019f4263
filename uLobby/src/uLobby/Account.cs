/*
 * Represents a lobby account as a name, an AccountID and an opaque byte payload. Identity rests on
 * the id alone, so equality, == and the hash ignore name and data. Paired reader and writer
 * methods serialize name, id and bytes in that order for uLink and uGameDB streams, and each
 * reader must consume them in the same order.
 */
using System;
using System.Security;
using uLink;
using uLobby;

namespace uLobby
{

	public class Account : IAccount
	{

		private byte[] rawData;

		private string _name;

		private AccountID _id;

		public string name
		{
			get
			{
				return _name;
			}
		}

		private void SetName(string value)
		{

			_name = value;

		}

		public AccountID id
		{
			get
			{
				return _id;
			}
		}

		private void SetId(AccountID value)
		{

			_id = value;

		}

		internal Account(string name, AccountID id, byte[] data)
		{
			this.SetName(name);

			this.SetId(id);
			this.rawData = data;
		}

		public BitStream data
		{
			get
			{
				// Creates a new BitStream on every access rather than sharing one instance.
				return new BitStream(this.rawData, true);
			}
		}

		/// <summary>
		/// Lets an Account be passed where an AccountID is expected; a null Account throws here
		/// because the id is read through the reference.
		/// </summary>
		public static implicit operator AccountID(Account account)
		{
			return account.id;
		}

		internal Account(AccountRecord record) : this(record.name, record.id, record.data)
		{
		}

		internal static object ReadAccount(BitStream stream, object[] args)
		{
			return new Account(stream.ReadString(), stream.Read<AccountID>(), stream.Read<byte[]>());
		}

		internal static void WriteAccount(BitStream stream, object value, object[] args)
		{
			Account o = (Account)value;
			stream.Write(o.name);
			stream.Write(o.id);
			stream.Write(o.rawData);
		}
		internal static object ReadAccountForGameDB(uGameDB.BitStream stream, object[] args)
		{
			return new Account(stream.ReadString(), stream.Read<AccountID>(), stream.Read<byte[]>());
		}

		internal static void WriteAccountForGameDB(uGameDB.BitStream stream, object value, object[] args)
		{
			Account o = (Account)value;
			stream.Write(o.name);
			stream.Write(o.id);
			stream.Write(o.rawData);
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
			// The exact-type check means an instance of a subclass never equals an Account, even
			// with the same id.
			if (object.ReferenceEquals(o, null) || o.GetType() != this.GetType())
			{

				return false;
			}
			else
			{
				return this.id == ((Account)o).id;
			}
		}

		public override int GetHashCode()
		{
			return 391 + this.id.GetHashCode();
		}

		public override string ToString()
		{
			// BitConverter prints the bytes as hyphen-separated hex, so {1, 255} gives "01-FF".
			return "Name: " + this.name + ", ID: " + this.id + ", data: " + BitConverter.ToString(this.rawData);
		}
		#endregion
	}
}
