using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace Microsoft.SqlServer.Replication.Snapshot.SqlServer
{
	/// <summary>
	/// Encapsulates the logic necessary to resolve the load ordering hint for a Sql Server
	/// (important for databases with an order by clause in a view or computed column in clustered index)
	/// </summary>
	internal class BcpLoadOrderingHintResolver
	{
		// define some useful constants
		private const int cSysindexesStatusClusteredIndex = 16;
		/// <summary>
		/// Bits of the sysindexes status column: 16 marks a clustered index, 2048 a primary key. A
		/// hint is kept only when the returned status has the clustered bit.
		/// </summary>
		private const int cSysindexesStatusPrimaryKey     = 2048;

		/// <summary>
		/// Internal load hint query for Hydra database that uses a special short circuit
		/// approach to work around the unsupported view composition.
		/// </summary>
		private const string cHydraLoadHintQuery = @"
declare @objname sysname
declare @objid int
declare @tabname sysname
declare @tabid int
declare @hint   varchar(255)
declare @i int
declare @thiskey sysname

set nocount on

select @objname = '{0}'
select @objid = object_id( @objname )

if exists ( select * from sysobjects where id = @objid and type = 'V' )
begin
	select @tabid = depid from sysdepends where id = object_id( @objname )
	select @tabname = object_name( @tabid )

	if exists( select * from sysindexes where id = @tabid and ( status & 16 ) = 16 )
	begin
		create table #colnames ( pkcolname sysname )

		select @thiskey = index_col( @tabname, 1, 1 )
		select @i = 2
		while (@thiskey is not null )
		begin
			insert into #colnames( pkcolname ) values( @thiskey )
			select @thiskey = index_col(@tabname, 1, @i)
			select @i = @i + 1
		end
		if exists ( select pkcolname from #colnames
                            where pkcolname not in
	                    (select name from syscolumns where id = object_id( @objname ) ) )
		begin
			select @tabid = 0
		end
		
		drop table #colnames
	end
	else
	begin
		select @tabid = 0
	end
end
else if exists (select * from sysindexes where id = object_id( @objname ) and ( status & 16 ) <> 0 )
begin
	select @tabname = @objname
	select @tabid = object_id( @objname )
end
else
begin
	select @tabid = 0
end

if @tabid <> 0
begin
	create table #load_hint( hint varchar(255) )
	select @hint = 'ORDER( ['+index_col( @tabname, 1, 1 )
	select @thiskey = index_col( @tabname, 1, 2 )
	select @i = 3
	while (@thiskey is not null )
	begin
		select @hint = @hint + '],[' + @thiskey
		select @thiskey = index_col(@tabname, 1, @i)
		select @i = @i + 1
		if datalength( @hint ) > 200
		begin
			insert into #load_hint( hint ) values ( @hint )
			select @hint = ''
		end
	end

	select @hint = @hint + '] ASC)'
	insert into #load_hint( hint ) values ( @hint )

	select hint, 16 from #load_hint
	drop table #load_hint
end";

		/// <summary>
		/// internal load hint query for Sphinx client database that uses standard Shiloh-era
		/// query to select the load ordering hint but that addresses the QUOTED_IDENTIFIERS ON issue
		/// Note this query will not be run in versions of SQL Server newer than Sphinx.
		/// </summary>
		private const string cSphinxLoadHintQuery = @"
declare @objname sysname 
declare @type int
declare @objid int
declare @tabname sysname
declare @tabid int
declare @hint   nvarchar(2048)
declare @i int
declare @thiskey sysname
declare @indid smallint
declare @indstat int

select @objname = N'{0}'
select @type = {1}
select @objid = object_id( @objname )

if exists ( select * from sysobjects where id = @objid and type = 'V' )
begin
	select @tabid = depid from sysdepends where id = object_id( @objname )
	select @tabname = object_name( @tabid )
	
	select @indid = indid, @indstat = status 
	    from sysindexes where id = @tabid and ( status & @type ) = @type
	if @indid is not null
	begin
		create table #colnames ( idxcolname sysname )

		select @thiskey = index_col( @tabname, @indid, 1 )
		select @i = 2
		while (@thiskey is not null )
		begin
			insert into #colnames( idxcolname ) values( @thiskey )
			select @thiskey = index_col(@tabname, @indid, @i)
			select @i = @i + 1
		end
		if exists ( select idxcolname from #colnames 
                    where idxcolname not in
	                    (select name from syscolumns where id = object_id( @objname ) ) )
		begin
			select @tabid = 0
		end	
		drop table #colnames
	end
	else
	begin
		select @tabid = 0
	end
end
else 
begin
	select @tabname = @objname
	select @tabid = object_id( @objname )

	select @indid = indid, @indstat = status 
	    from sysindexes where id = @tabid and ( status & @type ) = @type
	if @indid is null
	begin
		select @tabid = 0
	end
end

if @tabid <> 0
begin
	select @hint = 'ORDER( '+QUOTENAME(index_col( @tabname, @indid, 1 ))
	select @thiskey = index_col( @tabname, @indid, 2 )
	select @i = 3
	while (@thiskey is not null )
	begin
		select @hint = @hint + ',' + QUOTENAME(@thiskey)
		select @thiskey = index_col(@tabname, @indid, @i)
		select @i = @i + 1
	end

	select @hint = @hint + ' ASC)'

	select @hint, @indstat
end";  
  
        /// <summary>Backpointer to the snapshot generation agent</summary>
        private SnapshotGenerationAgent     m_SnapshotGenerationAgent;
         /// <summary>Backpointer to the ISnapshot parent</summary>
        private SqlServerSnapshotProvider   m_SnapshotProvider;
        /// <summary>Back pointer to the current article</summary>
        private SqlServerSnapshotProvider.BaseArticleWrapper   m_CurrentArticle;
        /// <summary>Connection to perpetuate with query to resolve hint</summary>
        private SqlConnection				m_Connection;

        /// <summary>
        /// Private constructor to prevent inadvertent construction
        /// </summary>
        private BcpLoadOrderingHintResolver()
        {
            // hide default constructor
        }

        /// <summary>
        /// Constructs an instance of a BcpLoadOrderingHintResolver class by initializing the
        /// backpointers and the connection
        /// </summary>
        /// <param name="snapshotProvider">Source Provider</param>
        /// <param name="connection">Connection used to resolve the hint</param>
        public BcpLoadOrderingHintResolver( SqlServerSnapshotProvider   snapshotProvider,
                                            SqlConnection               connection )
        {
			if ( null == snapshotProvider )
			{
				throw ( new ArgumentNullException( "snapshotProvider" ) );
			}
			if ( null == connection )
			{
				throw ( new ArgumentNullException( "connection" ) );
			}

            // backpointers are critical
            m_SnapshotGenerationAgent = snapshotProvider.m_SnapshotGenerationAgent;
            m_SnapshotProvider        = snapshotProvider;
            m_Connection              = connection;
        }

		/// <summary>
		/// This method will setup a SqlCommand to run a stored procedure to query the snapshot database
		/// for the existence of a clustered index or composite primary key; this method is used when
		/// the snapshot database is Shiloh or beyond.
		/// </summary>
		/// <remarks>
		/// If no clustered index or composite primary key is located in the user's object, a sub-query
		/// opportunistically searches the dependencies of a view.
		/// </remarks>
		/// <param name="command">An uninitialized object passed by reference to initialize with the load ordering hint query/storedproc.</param>
		private void SetupShilohPlusLoadHintCommand( out SqlCommand command )
		{
			SqlParameter param = null;

			// Shiloh-plus publishers use sp_MSget_load_hint and receive the name as a typed
			// parameter, so no quote doubling is needed here, unlike the text queries.
			command = new SqlCommand( "sp_MSget_load_hint", m_Connection );
			command.CommandType = CommandType.StoredProcedure;

			param = command.Parameters.Add( "@objname", SqlDbType.NVarChar, 517 );
			param.Value = Utilities.GetSquareBracketQuotedQualifiedName( m_CurrentArticle.SnapshotObjectName, m_CurrentArticle.SnapshotObjectOwner );

			param = command.Parameters.Add( "@type", SqlDbType.Int );
			// @type is the primary-key bit. ProcessLoadHintQueryResults still keeps the hint only
			// when the returned status carries the clustered bit.
			param.Value = cSysindexesStatusPrimaryKey;
		}

		/// <summary>
		/// This method will setup a SqlCommand to query the snapshot database
		/// for the existence of a clustered index; this method is used when
		/// the snapshot database is of Sphinx vintage (2000 release candidate)
		/// </summary>
		/// <remarks>
		/// If no clustered index is located in the user's object, a sub-query
		/// opportunistically searches the dependencies of a view.
		/// </remarks>
		/// <param name="command">An uninitialized object passed by reference to initialize with the load ordering hint query.</param>
		private void SetupSphinxLoadHintCommand( out SqlCommand command )
		{
			// The name is pasted into the N'{0}' literal, so single quotes are doubled. {1}
			// becomes 16, so the script looks for a clustered index. Any literal brace added to
			// the script must be doubled because it passes through String.Format.
			command = new SqlCommand( String.Format( CultureInfo.InvariantCulture,
													 cSphinxLoadHintQuery,
													 Utilities.GetSquareBracketQuotedQualifiedName( m_CurrentArticle.SnapshotObjectName, m_CurrentArticle.SnapshotObjectOwner ).Replace( "'", "''" ),
													 cSysindexesStatusClusteredIndex ),
									  m_Connection );

			// The script returns one row (hint, index status) when an index is found and no rows
			// otherwise. For a view it drops the hint if any key column of the underlying table is
			// not a column of the view.
			command.CommandType = CommandType.Text;
		}
        /// <summary>
        /// This method initializes a SqlCommand to query the snapshot database
        /// for the existence of a clustered index; this method is used when
        /// the snapshot database is of Hydra vintage
        /// </summary>
        /// <remarks>
        /// This method will only be run on Hydra instances, and is basically the
        /// same as the Sphinx one, except that it takes into account dependencies
        /// </remarks>
        private void SetupHydraLoadHintCommand( out SqlCommand command )
        {
			// This script has only {0}, inside '...' with no N prefix, and quotes are doubled. The
			// clustered bit is hard-coded and returned as the status, and the hint is split into a
			// new row each time it passes 200 bytes.
			command = new SqlCommand( String.Format( CultureInfo.InvariantCulture,
													 cHydraLoadHintQuery,
													 Utilities.GetSquareBracketQuotedQualifiedName( m_CurrentArticle.SnapshotObjectName, m_CurrentArticle.SnapshotObjectOwner ).Replace( "'", "''" ) ),
									  m_Connection );

			command.CommandType = CommandType.Text;
        }

		/// <summary>
		/// This method simply receives the query results from setting up for a load ordering hint
		/// and provides them to the current article wrapper.
		/// </summary>
		private void ProcessLoadHintQueryResults( SqlDataReader dataReader )
		{
			// No row means no qualifying index, and the article's cached hint is left untouched.
			if ( dataReader.Read() )
			{
				string  strTemp;
				int     iTemp;

				strTemp = Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 0 ) );
				// A null status maps to 0, which lacks the clustered bit, so no hint is set.
				iTemp   = Utilities.OnNullSqlInt32MapTo0( dataReader.GetSqlInt32( 1 ) );

				// Further rows are pieces of a long hint from the Hydra script's 200-byte split.
				// They are appended in order, and only the first row's status is used.
				while ( dataReader.Read() )
				{
					strTemp += Utilities.OnNullSqlStringMapToEmptyString( dataReader.GetSqlString( 0 ) );
				}

				// An empty hint is never cached.
				if ( ( cSysindexesStatusClusteredIndex == ( iTemp & cSysindexesStatusClusteredIndex ) ) &&
					 !Utilities.IsEmptyString( strTemp ) )
				{
					m_CurrentArticle.SetCachedBcpLoadOrderingHint( strTemp );
				}
			}
		}

		/// <summary>
		/// This property provides a delegate for the command setup methods.
		/// </summary>
		private AgentCore.CommandSetupDelegate CommandSetupDelegate
		{
			get
			{
				// Checked newest first. A publisher that is neither Shiloh-plus nor Sphinx-plus
				// gets the Hydra script.
				if ( m_SnapshotProvider.PublisherVersionIsShilohPlus )
				{
					return( new AgentCore.CommandSetupDelegate( SetupShilohPlusLoadHintCommand ) );
				}
				else if ( m_SnapshotProvider.PublisherVersionIsSphinxPlus )
				{
					return( new AgentCore.CommandSetupDelegate( SetupSphinxLoadHintCommand ) );
				}
				else
				{
					return( new AgentCore.CommandSetupDelegate( SetupHydraLoadHintCommand ) );
				}
			}
		}
		/// <summary>
		/// This property provides a delegate for the results processing methods.
		/// </summary>
		private AgentCore.ProcessResultsDelegate ProcessResultsDelegate
		{
			get
			{
				return( new AgentCore.ProcessResultsDelegate( ProcessLoadHintQueryResults ) );
			}
		}

        /// <summary>
        /// This is the public method which will resolve the load hint
        /// Note that the hint may be an empty string (representing no hint)
        /// But in the case that there is a hint, the syntax of the hint will
        /// be as follows: ORDER( [col1],[col2] ).
        /// The caller is then expected to format it into something like: ', ORDER( [col1],[col2] )'
        /// </summary>
        public void ResolveBcpLoadOrderingHint( SqlServerSnapshotProvider.BaseArticleWrapper articleWrapper )
        {
			if ( null == articleWrapper )
			{
				throw ( new ArgumentNullException( "articleWrapper" ) );
			}
			// The setup and result methods read m_CurrentArticle, so it must be set before
			// executing. An instance therefore resolves one article at a time.
			m_CurrentArticle = articleWrapper;

			// Only table articles are queried; other articles get no hint.
			if ( SqlServerSnapshotProvider.IsTableArticle( m_CurrentArticle ) )
			{
				ExecuteWithOptionalResults( CommandSetupDelegate, ProcessResultsDelegate );
			}
		}
		private void ExecuteWithOptionalResults( AgentCore.CommandSetupDelegate commandSetupDelegate,
										AgentCore.ProcessResultsDelegate processResultsDelegate )
		{
			m_SnapshotGenerationAgent.ExecuteWithOptionalResults( commandSetupDelegate, processResultsDelegate );
		}
    }
}
