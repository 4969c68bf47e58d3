/*
 * Counter that hands out 0, 1, 2… as ulong; GetNext and each implicit conversion consume one
 * value.
 */
namespace Microsoft.SqlServer.Replication
{
    internal class SequenceNumberDispenser {
		public ulong GetNext() {
			return(m_SequenceNumber++);
		}

		public void Reset() {
			m_SequenceNumber=0;
		}

		public static implicit operator ulong (SequenceNumberDispenser seqNoDispenser) { 
			return (seqNoDispenser.GetNext());
		}

		ulong m_SequenceNumber=0;
	}
}
