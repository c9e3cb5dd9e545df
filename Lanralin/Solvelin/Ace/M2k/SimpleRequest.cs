/*
 * Identifies a request by security code and field number. Equals and GetHashCode both use the
 * pair, so instances work as hash keys.
 */
namespace Solvelin.Ace.M2k
{
	public class SimpleRequest
	{
		private int m_Seccode;
		private int m_FieldNum;

		public SimpleRequest(int seccode, int fieldnum)
		{
			this.m_Seccode = seccode;
			this.m_FieldNum = fieldnum;
		}
		public int SecCode
		{
			get
			{
				return m_Seccode;
			}
		}
		public int FieldNum
		{
			get
			{
				return m_FieldNum;
			}
		}

		/// <summary>
		/// XOR is symmetric, so (5, 3) and (3, 5) both hash to 6, and Equals still tells them
		/// apart.
		/// </summary>
		public override int GetHashCode()
		{
			return this.SecCode.GetHashCode() ^ this.FieldNum.GetHashCode();
		}
		public override bool Equals(object obj)
		{
			SimpleRequest item = obj as SimpleRequest;
			if(item == null)
				return false;
			return this.FieldNum == item.FieldNum && this.SecCode == item.SecCode;
		}
	}
}
