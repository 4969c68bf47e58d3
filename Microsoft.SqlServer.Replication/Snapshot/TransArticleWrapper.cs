/*
 * Wraps a transactional replication article for the snapshot provider and exposes the article's
 * commands, schema-option checks and quoted custom procedure names. Each procedure name is parsed
 * from the leading keyword of the matching insert, update or delete command the first time it is
 * read, then cached in a field. Three deferred script lists start as Utilities.EmptyArrayList and
 * can be replaced but never set to null. A companion struct enumerates an array of base article
 * wrappers and returns each element cast to Article and then to TransArticle.
 */
using System;
using System.Collections;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Replication;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    internal class TransArticleWrapper : Microsoft.SqlServer.Replication.Snapshot.SqlServerSnapshotProvider.BaseArticleWrapper, SnapshotProvider.IBaseTransArticle
	{
		/// <summary>
		/// A null value means the name has not been computed yet; after the first read the field
		/// holds either a quoted name or an empty string.
		/// </summary>
		private string m_QuotedInsertProcedureName;
		private string m_QuotedUpdateProcedureName;
		private string m_QuotedDeleteProcedureName;
		/// <summary>
		/// Callers can rely on these lists being non-null, because the setters reject null.
		/// </summary>
		private ArrayList m_DeferredForeignKeysScript = Utilities.EmptyArrayList;
		private ArrayList m_DeferredFullTextIndexesScript = Utilities.EmptyArrayList;
		private ArrayList m_DeferredExtendedPropertiesScript = Utilities.EmptyArrayList;
		
		private TransArticleWrapper()
		{
		}		
		public TransArticleWrapper(Article article, UInt64 articleFileSequenceNumber) : base(article, articleFileSequenceNumber)
		{
		}
		public static implicit operator Article (TransArticleWrapper articleWrapper)
		{
			return articleWrapper.m_Article;
		}
		//Overriden so that we can do downlevel unicode conversion for text columns.
		public override bool UnicodeConversion
		{
			get
			{
				// Conversion is on unless CommandFormat contains BinaryParameters; for example, a
				// format with BinaryParameters set gives false.
				return (((TransArticle)m_Article).CommandFormat & CommandOptions.BinaryParameters) == CommandOptions.BinaryParameters ? false : true;
			}
		}

		// Exposing implicit operator instead of defining GetUnderlyingBaseArticle method
		public static implicit operator TransArticle (TransArticleWrapper articleWrapper)
		{
			return (TransArticle)articleWrapper.m_Article;
		}
		
		public bool RequiresIdxScript
		{
			get
			{
                // Table articles always need the index script; an indexed view schema-only article
                // needs it only when the clustered or nonclustered index option is set.
                return IsTableArticle || 
                    (m_Article.Type == ArticleOptions.IndexedViewSchemaOnly && (m_Article.SchemaOption & (CreationScriptOptions.ClusteredIndexes | CreationScriptOptions.NonClusteredIndexes)) != 0);
			}
		}
		public string InsertCommand
		{
			get
			{
				return ((TransArticle)m_Article).InsertCommand;
			}
		}
		public string UpdateCommand
		{
			get
			{
				return ((TransArticle)m_Article).UpdateCommand;
			}
		}
		public string DeleteCommand
		{
			get
			{
				return ((TransArticle)m_Article).DeleteCommand;
			}
		}
		public override bool FireTriggersOnSnapshot
		{
			get
			{
				// Goes through the implicit conversion to TransArticle, so the value comes from
				// the article itself rather than from the base wrapper.
				return ((TransArticle)this).FireTriggersOnSnapshot;
			}
		}
		private string DoQuoteCustomProcedureName(string customProcedureName)
		{
    		// A name already enclosed in square brackets is returned unchanged so that it is not
    		// quoted twice.
    		if(customProcedureName.StartsWith("[") && customProcedureName.EndsWith("]"))
    			return customProcedureName;
    		return Utilities.SquareBracketQuoteIdentifier(customProcedureName);
		}
		public string QuotedInsertProcedureName
		{
			get
			{
				// The prefix test is case-insensitive over the first four characters, and
				// Substring also skips the separator after the keyword. For example, "CALL sp_ins"
				// gives "sp_ins", which is then quoted. Non-table articles, or commands without
				// the prefix, cache an empty string.
				if(m_QuotedInsertProcedureName == null)
                {
					if(IsTableArticle && string.Compare("CALL", 0, InsertCommand, 0, "CALL".Length, true, System.Globalization.CultureInfo.InvariantCulture)==0)
						m_QuotedInsertProcedureName = InsertCommand.Substring("CALL".Length+1);
					m_QuotedInsertProcedureName = m_QuotedInsertProcedureName == null ? "" : DoQuoteCustomProcedureName(m_QuotedInsertProcedureName);
    			}
    			return m_QuotedInsertProcedureName;
			}
		}
		public string QuotedUpdateProcedureName
		{
			get
			{
				if(m_QuotedUpdateProcedureName == null)
    			{
					// Accepted prefixes are CALL, MCALL, XCALL and VCALL, checked in that order.
					// For example, "XCALL sp_upd" gives "sp_upd". Any other command, or a
					// non-table article, leaves the name null, which becomes "".
					if (IsTableArticle)
					{
					    if(string.Compare("CALL", 0, UpdateCommand, 0, "CALL".Length, true, System.Globalization.CultureInfo.InvariantCulture)==0)
					        m_QuotedUpdateProcedureName = UpdateCommand.Substring("CALL".Length+1);
					    else if(string.Compare("MCALL", 0, UpdateCommand, 0, "MCALL".Length, true, System.Globalization.CultureInfo.InvariantCulture)==0)
					        m_QuotedUpdateProcedureName = UpdateCommand.Substring("MCALL".Length+1);
					    else if(string.Compare("XCALL", 0, UpdateCommand, 0, "XCALL".Length, true, System.Globalization.CultureInfo.InvariantCulture)==0)
					        m_QuotedUpdateProcedureName = UpdateCommand.Substring("XCALL".Length+1);
					    else if(string.Compare("VCALL", 0, UpdateCommand, 0, "VCALL".Length, true, System.Globalization.CultureInfo.InvariantCulture)==0)
					        m_QuotedUpdateProcedureName = UpdateCommand.Substring("VCALL".Length+1);
    				}
					m_QuotedUpdateProcedureName = m_QuotedUpdateProcedureName == null ? "" : DoQuoteCustomProcedureName(m_QuotedUpdateProcedureName);
    			}
    			return m_QuotedUpdateProcedureName;
    		}
		}
		public string QuotedDeleteProcedureName
		{
			get
			{
				// Unlike the insert and update names, a non-table article skips this block, so the
				// field stays null and the getter returns null rather than an empty string. Delete
				// commands accept CALL, XCALL and VCALL but not MCALL.
				if( m_QuotedDeleteProcedureName == null && IsTableArticle)
                {
					if(string.Compare("CALL", 0, DeleteCommand, 0, "CALL".Length, true, System.Globalization.CultureInfo.InvariantCulture)==0)
						m_QuotedDeleteProcedureName = DeleteCommand.Substring("CALL".Length+1);
					else if(string.Compare("XCALL", 0, DeleteCommand, 0, "XCALL".Length, true, System.Globalization.CultureInfo.InvariantCulture)==0)
						m_QuotedDeleteProcedureName = DeleteCommand.Substring("XCALL".Length+1);
					else if(string.Compare("VCALL", 0, DeleteCommand, 0, "VCALL".Length, true, System.Globalization.CultureInfo.InvariantCulture)==0)
						m_QuotedDeleteProcedureName = DeleteCommand.Substring("VCALL".Length+1);
	                m_QuotedDeleteProcedureName = m_QuotedDeleteProcedureName == null ? "" : DoQuoteCustomProcedureName(m_QuotedDeleteProcedureName);
				}
    			return m_QuotedDeleteProcedureName;
			}
		}
		public int ArticleID
		{
			get
			{
				return m_Article.ArticleID;
			}
		}
		
		public bool RequiresDriScript
		{
			get
			{
				// True only for table articles that have at least one of the foreign key, check or
				// default schema options set.
				return ((m_Article.SchemaOption & (CreationScriptOptions.DriForeignKeys | CreationScriptOptions.DriChecks | CreationScriptOptions.DriDefaults)) != 0) && IsTableArticle;
			}
		}

		public ArrayList DeferredForeignKeysScript
		{
			get
			{
				return m_DeferredForeignKeysScript;
			}
			set
			{
				// A null value is rejected, which keeps the guarantee that these script lists are
				// never null.
				if (value == null)
					throw new ArgumentNullException("value");
				m_DeferredForeignKeysScript = value;
			}
		}

		public ArrayList DeferredFullTextIndexesScript
		{
			get
			{
				return m_DeferredFullTextIndexesScript;
			}
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				m_DeferredFullTextIndexesScript = value;
			}
		}

		public ArrayList DeferredExtendedPropertiesScript
		{
			get
			{
				return m_DeferredExtendedPropertiesScript;
			}
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				m_DeferredExtendedPropertiesScript = value;
			}
		}
    }

	/// <summary>
	/// Represents a colleciton of Table Articles in a publication.
	/// </summary>
	internal struct TransTableArticlesCollection : IEnumerable
	{
		/// <summary>
		/// Holds the array reference passed to the constructor; the constructor does not copy it.
		/// </summary>
		private SqlServerSnapshotProvider.BaseArticleWrapper[] m_ArticleList;

		/// <summary>
		/// Creates a new instance of the TransTableArticlesCollection struct.
		/// </summary>
		/// <param name="articleList">A collection of Trans Table Articles in a publication.</param>
		public TransTableArticlesCollection(SqlServerSnapshotProvider.BaseArticleWrapper[] articleList)
		{
			m_ArticleList = articleList;
		}

		/// <summary>
		/// Returns an enumerator for the collection.
		/// </summary>
		/// <returns>An enumerator for the collection of table articles.</returns>
		public IEnumerator GetEnumerator()
		{
			// Each call creates a new enumerator over the same array, so separate enumerations do
			// not share a position.
			return new TransTableArticlesEnumerator(m_ArticleList);
		}

		/// <summary>
		/// Represents an enumerator for the collection.
		/// </summary>
		private class TransTableArticlesEnumerator : Microsoft.SqlServer.Replication.Snapshot.SqlServer.TableArticlesEnumerator
		{
			private TransTableArticlesEnumerator()
			{
			}

			/// <summary>
			/// Creates a new instance of the TransTableArticlesEnumerator class.
			/// </summary>
			/// <param name="articleList">The array of articles to be enumerated.</param>
			public TransTableArticlesEnumerator(Microsoft.SqlServer.Replication.Snapshot.SqlServerSnapshotProvider.BaseArticleWrapper[] articleList) : base(articleList)
			{}

			/// <summary>
			/// Returns the current object in the enumeration.
			/// </summary>
			/// <returns>The current object in the enumeration.</returns>
			protected override object ReturnCurrentObject()
			{
				// m_CurrentIndex is advanced by the base enumerator. Each element is cast to
				// Article and then to TransArticle, so every wrapper in the array must convert to
				// a transactional article.
				return (TransArticle)(Article)m_ArticleList[m_CurrentIndex];
			}
		}

	}
}
