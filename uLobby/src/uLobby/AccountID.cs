/*
 * Wraps a string as an account identifier that is compared by value. Equals and == compare the
 * strings ordinally, so "Abc" and "abc" are different ids. The serializers write only the string,
 * and the readers rebuild the id through the public constructor, which passes it through
 * Check.Argument.
 */
using System;
using System.Security;
using uGameDB;
using uLink;

namespace uLobby
{

	public class AccountID : IAccount
	{

		private string _value;

		public AccountID(string value)
		{
			Check.Argument(value, "value");
			this.SetValue(value);
		}

		internal static void WriteAccountId(uLink.BitStream stream, object value, object[] args)
		{
			stream.Write(((AccountID)value).value);
		}
		internal static object ReadAccountId(uLink.BitStream stream, object[] args)
		{
			return new AccountID(stream.Read<string>());
		}

		internal static void WriteAccountIdForGameDB(uGameDB.BitStream stream, object value, object[] args)
		{
			stream.Write(((AccountID)value).value);
		}
		internal static object ReadAccountIdForGameDB(uGameDB.BitStream stream, object[] args)
		{
			return new AccountID(stream.Read<string>());
		}

		public string value
		{
			get
			{
				return _value;
			}
		}

		private void SetValue(string value)
		{

			_value = value;

		}

		/// <summary>
		/// This explicit IAccount member returns the same instance, so an AccountID can serve as an
		/// IAccount whose id is itself.
		/// </summary>
		AccountID IAccount.id
		{
			get
			{
				return this;
			}
		}
		#region Operators
		public static bool operator ==(AccountID id1, AccountID id2)
		{
			// Two null references are equal, while a null on the right alone reaches Equals, which
			// returns false.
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
			if (object.ReferenceEquals(o, null) || o.GetType() != this.GetType())
			{

				return false;
			}
			else
			{
				return this.value == ((AccountID)o).value;
			}
		}

		public override int GetHashCode()
		{
			return 391 + this.value.GetHashCode();
		}

		public override string ToString()
		{
			return value;
		}
		#endregion
	}
}
