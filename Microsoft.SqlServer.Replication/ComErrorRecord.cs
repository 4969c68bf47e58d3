using System;
using System.Collections;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

namespace Microsoft.SqlServer.Replication {
	/// <summary>
	/// COM clients bind to this GUID, so changing it breaks existing registrations.
	/// </summary>
	[Guid("0029598F-26FA-46f7-953B-86E2947AB19F"), ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class ComErrorRecord : IComErrorRecord {
        /// <summary>
        /// Leaves all three properties null or zero.
        /// </summary>
        public ComErrorRecord()
        {
        }

		public ComErrorRecord(String sourceType, String description, int errorNumber){
			m_SourceType = sourceType;
			m_Description = description;
			m_ErrorNumber = errorNumber;
		}

        public String SourceType { get { return m_SourceType; } }
        public String Description { get { return m_Description; } }
        public int ErrorNumber { get { return m_ErrorNumber; } }

		private String m_SourceType;
		private String m_Description;
		private int m_ErrorNumber;
	}

	//
	// This class allows us to publicise a collection of IComErrorRecords which are
	// backed by a collection of Exceptions. We can use this helper class to publish
	// an IErrorCollection on every runtime api in the Agent glue objects without
	// explicitly surfacing in every context.
	//
	[ComVisible(false)]
	class ComErrorCollection : IEnumerable {
		private ComErrorCollection() {
		}

		public ComErrorCollection(IEnumerable flatExceptionCollection) {
			m_FlatExceptionCollection=flatExceptionCollection;
		}

		public IEnumerator GetEnumerator() {
			return new ComErrorCollectionEnumerator(
				m_FlatExceptionCollection.GetEnumerator());
		}

		private class ComErrorCollectionEnumerator : IEnumerator {
			public ComErrorCollectionEnumerator(IEnumerator flatExceptionCollectionEnumerator) {
				m_FlatExceptionCollectionEnumerator=flatExceptionCollectionEnumerator;
			}

			/// <summary>
			/// The error number is the HRESULT the interop layer maps the exception to.
			/// </summary>
			private ComErrorRecord MapExceptionToComErrorRecord(Exception e) {
				return new ComErrorRecord(e.GetType().ToString(),e.Message,
					Marshal.GetHRForException(e));
			}

			/// <summary>
			/// Uses the agent's own message code instead of an HRESULT.
			/// </summary>
			private ComErrorRecord MapReplicationAgentExceptionToComErrorRecord(ReplicationAgentException e) {
				return new ComErrorRecord(e.GetType().ToString(),e.Message,
					e.MessageCode);
			}

			private ComErrorRecord MapSqlErrorToComErrorRecord(System.Data.SqlClient.SqlError e) {
				return new ComErrorRecord("System.Data.SqlClient",e.Message,e.Number);
			}

			/// <summary>
			/// Dropping the nested enumerator restarts from the flat level, not mid-way through a
			/// SqlException's errors.
			/// </summary>
			public void Reset() {
				m_FlatExceptionCollectionEnumerator.Reset();
				m_SqlErrorCollectionEnumerator=null;
			}

			//
			// There are two levels of IEnumerators in this MoveNext, 
			// (a) the m_FlatExceptionCollectionEnumerator which wraps
			// the collection of flat (eg Sql & Conn Exception backed) IErrorRecord implementors
			// and (b) a m_SqlErrorCollectionEnumerator which is constructed on demand when
			// a backing SqlException is encountered in the loop.
			//
			// We basically drill down through each Exception record once it is established
			// to be a SqlException derived type. When we run out of Sql Error records for a
			// SqlException we nullify the Sql records object and go back to the flat collection
			// enumerator and pick up the next error record for return.
			//
			public bool MoveNext() {
				if(m_SqlErrorCollectionEnumerator==null){
					if(m_FlatExceptionCollectionEnumerator.MoveNext()){
						SqlException sqlException=null;
						object o=m_FlatExceptionCollectionEnumerator.Current;
						// Exact type comparison, so only SqlException itself is expanded into its
						// errors.
						if(typeof(SqlException).Equals(o.GetType())) {
							sqlException=(SqlException) o;
						} else if(typeof(ConnectionFailureException).Equals(o.GetType()) &&
								  ((ConnectionFailureException)o).InnerException != null) {
							return(MoveNext());
						}
						if(sqlException!=null){
							m_SqlErrorCollectionEnumerator=sqlException.Errors.GetEnumerator();
							// Positions on the first SqlError. The SqlException itself is never
							// reported, only its errors.
							m_SqlErrorCollectionEnumerator.MoveNext();
						}
						return true;
					}
					return false;
				}
				if(m_SqlErrorCollectionEnumerator.MoveNext()){
					return true;
				}
				// After the last SqlError, enumeration resumes with the next flat item.
				m_SqlErrorCollectionEnumerator=null;
				return MoveNext();
			}

			public object Current {
				get {
					if(m_SqlErrorCollectionEnumerator!=null){
						return MapSqlErrorToComErrorRecord(
							m_SqlErrorCollectionEnumerator.Current as System.Data.SqlClient.SqlError);
					}
					object o=m_FlatExceptionCollectionEnumerator.Current;
					if(o is ReplicationAgentException){
						return MapReplicationAgentExceptionToComErrorRecord(
							(ReplicationAgentException) o);
					}
					return MapExceptionToComErrorRecord(
						(Exception) o);
				}
			}

			private ComErrorCollectionEnumerator() {
			}

			private IEnumerator m_FlatExceptionCollectionEnumerator;
			private IEnumerator m_SqlErrorCollectionEnumerator=null;
		}

		private IEnumerable m_FlatExceptionCollection;
	}
}
