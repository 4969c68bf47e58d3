using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Replication;
using Microsoft.SqlServer.Replication.Snapshot;
using Microsoft.SqlServer.Server;
using RegExtra = System.Text.RegularExpressions.RegexOptions;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// Base class extended by the transact-sql and the assembly managers used during snapshot generation.
    /// </summary>
    internal abstract partial class SmoScriptingManager : BaseScriptingManager
    {
		#region Methods
		#region AnalyzeUnspecifedDestinationOwners
		protected virtual void AnalyzeUnspecifedDestinationOwners(ArrayList articleScriptingBundles, IDictionary articleObjectSchemaLookupTable)
		{
			SqlServerSnapshotProvider.ISQLServerBaseArticle article = null;
			Microsoft.SqlServer.Management.Smo.Table tbl = null;
			Microsoft.SqlServer.Management.Smo.View view = null;
			StringBuilder sb = null;
			
			foreach (ArticleScriptingBundle asb in articleScriptingBundles)
			{
				article = asb.article;
				if (article.IsArticleObject == true && Utilities.IsEmptyString(article.DestinationObjectOwner) == true)
				{
					sb = (StringBuilder) articleObjectSchemaLookupTable[article.DestinationObjectName];
						
					if (sb != null)
					{
						LogMessage(StringResources.PotentialDefaultSchemaNameCollision, article.Name, article.DestinationObjectName, sb.ToString());
					}

					view = null;
					tbl = null;
					tbl = asb.smoObject as Microsoft.SqlServer.Management.Smo.Table;

					// Perform this step for tables and views because we don't always know
					// if an article is a view or table until scripting time when everything
					// has to be packaged together to resolve index ambiguity
					if (tbl != null)
					{
						// Check for default schema name collisions on any explicit indexes
						foreach (Microsoft.SqlServer.Management.Smo.Index index in tbl.Indexes)
						{
							if (index.IgnoreForScripting == false && index.IndexKeyType != IndexKeyType.None)
							{
								sb = (StringBuilder) articleObjectSchemaLookupTable[GetObjectScriptName(index)];
						
								if (sb != null)
								{
									LogMessage(StringResources.PotentialDefaultSchemaNameCollision, article.Name, GetObjectScriptName(index), sb.ToString());
								}
							}
						}

						// Check for default schema name collisions on default constraints
						foreach (Column column in tbl.Columns)
						{
							if (column.IgnoreForScripting == false)
							{
								DefaultConstraint cons = column.DefaultConstraint;

								if (cons != null && cons.IgnoreForScripting == false)
								{
									sb = (StringBuilder) articleObjectSchemaLookupTable[GetObjectScriptName(cons)];
						
									if (sb != null)
									{
										LogMessage(StringResources.PotentialDefaultSchemaNameCollision, article.Name, GetObjectScriptName(cons), sb.ToString());
									}
								}
							}
						}
						
						// Check for default schema name collisions on explicit check constraints
						foreach (Check constraint in tbl.Checks)
						{
							if (constraint.IgnoreForScripting == false)
							{
								sb = (StringBuilder) articleObjectSchemaLookupTable[GetObjectScriptName(constraint)];
						
								if (sb != null)
								{
									LogMessage(StringResources.PotentialDefaultSchemaNameCollision, article.Name, GetObjectScriptName(constraint), sb.ToString());
								}
							}
						}
						
						// Check for default schema name collisions on foreign key constraints
						foreach (ForeignKey constraint in tbl.ForeignKeys)
						{
							if (constraint.IgnoreForScripting == false)
							{
								sb = (StringBuilder) articleObjectSchemaLookupTable[GetObjectScriptName(constraint)];
						
								if (sb != null)
								{
									LogMessage(StringResources.PotentialDefaultSchemaNameCollision, article.Name, GetObjectScriptName(constraint), sb.ToString());
								}
							}
						}
						
						// Check for default schema name collisions on explicit triggers
						foreach (Microsoft.SqlServer.Management.Smo.Trigger trigger in tbl.Triggers)
						{
							if (trigger.IgnoreForScripting == false)
							{
								sb = (StringBuilder) articleObjectSchemaLookupTable[GetObjectScriptName(trigger)];
						
								if (sb != null)
								{
									LogMessage(StringResources.PotentialDefaultSchemaNameCollision, article.Name, GetObjectScriptName(trigger), sb.ToString());
								}
							}
						}
					}
					else
					{
						view = asb.smoObject as Microsoft.SqlServer.Management.Smo.View;
					}

					if (view != null)
					{
						// Check for default schema name collisions on any explicit indexes
						foreach (Microsoft.SqlServer.Management.Smo.Index index in view.Indexes)
						{
							if (index.IgnoreForScripting == false && index.IndexKeyType != IndexKeyType.None)
							{
								sb = (StringBuilder) articleObjectSchemaLookupTable[GetObjectScriptName(index)];
						
								if (sb != null)
								{
									LogMessage(StringResources.PotentialDefaultSchemaNameCollision, article.Name, GetObjectScriptName(index), sb.ToString());
								}
							}
						}

						// Check for default schema name collisions on explicit triggers
						foreach (Microsoft.SqlServer.Management.Smo.Trigger trigger in view.Triggers)
						{
							if (trigger.IgnoreForScripting == false)
							{
								sb = (StringBuilder) articleObjectSchemaLookupTable[GetObjectScriptName(trigger)];
						
								if (sb != null)
								{
									LogMessage(StringResources.PotentialDefaultSchemaNameCollision, article.Name, GetObjectScriptName(trigger), sb.ToString());
								}
							}
						}
					}
				}
			}
		}
		#endregion
		
		#region AnalyzeCrossTableForeignKey
		protected virtual void AnalyzeCrossTableForeignKey(ForeignKey foreignKey, SqlServerSnapshotProvider.BaseArticleWrapper referencingArticle, Microsoft.SqlServer.Management.Smo.Table referencingTable, IDictionary dictUrnKeyArticleScriptingBundles)
		{
			string urn = GetTableUrnString(foreignKey.ReferencedTable, foreignKey.ReferencedTableSchema);
			ArrayList articles = (ArrayList) dictUrnKeyArticleScriptingBundles[urn];

			if (articles == null || articles.Count == 0)
			{
				foreignKey.IgnoreForScripting = true;
				LogMessage(StringResources.ForeignKeyReferencesUnpublishedTable, referencingTable.Schema, referencingTable.Name, foreignKey.Name, referencingArticle.Name, foreignKey.ReferencedTableSchema, foreignKey.ReferencedTable);
				return;
			}

			articles = new ArrayList(articles);

			string keyName = null;
			keyName = foreignKey.ReferencedKey;
			ArticleScriptingBundle article;
			Microsoft.SqlServer.Management.Smo.Table referencedTable;
			Microsoft.SqlServer.Management.Smo.Index index;

			int articleIndexCounter = articles.Count;
			
			for (int i = 0; i < articles.Count; i++)
			{
				article = (ArticleScriptingBundle) articles[i];

				if (article != null)
				{
					referencedTable = (Microsoft.SqlServer.Management.Smo.Table) article.smoObject;
					index = referencedTable.Indexes[keyName];

					if (index.IgnoreForScripting == true)
					{
#if DEBUG
					System.Diagnostics.Debug.WriteLine("index \"" + index.Name + "\" is not scripted - removing as candidate table reference", this.GetType().ToString());
#endif
						articles[i] = null;
						articleIndexCounter--;
					}
				}
			}

			if (articleIndexCounter == 0)
			{
				foreignKey.IgnoreForScripting = true;
				LogMessage(StringResources.ForeignKeyReferencesUnpublishedKey, referencingTable.Schema, referencingTable.Name, foreignKey.Name, referencingArticle.Name, foreignKey.ReferencedTableSchema, foreignKey.ReferencedTable, keyName);
				return;
			}

			for (int i = 0; i < articles.Count; i++)
			{
				article = (ArticleScriptingBundle) articles[i];

				if (article != null)
				{
					referencedTable = (Microsoft.SqlServer.Management.Smo.Table) article.smoObject;
					index = referencedTable.Indexes[keyName];

					if (index.IndexKeyType == IndexKeyType.None)
					{
#if DEBUG
					System.Diagnostics.Debug.WriteLine("index \"" + index.Name + "\" is not a primary key constraint - removing as candidate table reference", this.GetType().ToString());
#endif
						articles[i] = null;
						articleIndexCounter--;
					}
				}
			}
			
			if (articleIndexCounter == 0)
			{
				foreignKey.IgnoreForScripting = true;
				LogMessage(StringResources.ForeignKeyReferencesIndexOnly, referencingTable.Schema, referencingTable.Name, foreignKey.Name, referencingArticle.Name, foreignKey.ReferencedTableSchema, foreignKey.ReferencedTable, foreignKey.ReferencedKey);
				return;				
			}

			string destinationObjectName = null;
			string destinationObjectOwner = null;
			Microsoft.SqlServer.Management.Smo.Index articleKeyIndex = null;

			// We can safely assume there is at least one non-null value in the articles arraylist
			for (int i = 0; i < articles.Count; i++)
			{
				article = (ArticleScriptingBundle) articles[i];

				if (article != null)
				{
					if (destinationObjectName == null && destinationObjectOwner == null)
					{
						destinationObjectName = article.article.DestinationObjectName;
						destinationObjectOwner = article.article.DestinationObjectOwner;
						articleKeyIndex = ((Microsoft.SqlServer.Management.Smo.Table) article.smoObject).Indexes[keyName];
					}
					else if (string.Compare(foreignKey.ReferencedTable, article.article.DestinationObjectName, false, CultureInfo.InvariantCulture) == 0 &&
							 string.Compare(foreignKey.ReferencedTableSchema, article.article.DestinationObjectOwner, false, CultureInfo.InvariantCulture) == 0)
					{
						// Use exact matches in preference to combinations of NULL m_nullObjectOwner and the value defined on the Subscriber
						destinationObjectName = article.article.DestinationObjectName;
						destinationObjectOwner = article.article.DestinationObjectOwner;
						articleKeyIndex = ((Microsoft.SqlServer.Management.Smo.Table) article.smoObject).Indexes[keyName];
					}
					// Prefer named references to unnamed references
					else if (Utilities.IsEmptyString(destinationObjectOwner) == true && Utilities.IsEmptyString(article.article.DestinationObjectOwner) == false)
					{
						// Use exact matches in preference to combinations of NULL destinationObjectOwner and the value defined on the Publisher
						destinationObjectName = article.article.DestinationObjectName;
						destinationObjectOwner = article.article.DestinationObjectOwner;
						articleKeyIndex = ((Microsoft.SqlServer.Management.Smo.Table) article.smoObject).Indexes[keyName];
					}
				}
			}

			if (Utilities.IsEmptyString(destinationObjectOwner) == true)
			{
#if DEBUG
				System.Diagnostics.Debug.WriteLine("WARNING: FK Reference has unspecified referenced table schema - potential problems with ambiguity!", this.GetType().ToString());
#endif
				foreignKey.ScriptReferencedTable = destinationObjectName;
				// This is an illegal object name because of the leading ]
				foreignKey.ScriptReferencedTableSchema = UnspecifiedSchemaIndicator;
			}
			else
			{
				foreignKey.ScriptReferencedTable = destinationObjectName;
				foreignKey.ScriptReferencedTableSchema = destinationObjectOwner;
			}

			referencingArticle.KeyConstraintsReferencedByThisArticle.Add(articleKeyIndex);
		}
		#endregion
		
		#region AnalyzeSelfRefencingForeignKey
		protected virtual void AnalyzeSelfRefencingForeignKey(ForeignKey foreignKey, Article referencingArticle, Microsoft.SqlServer.Management.Smo.Table referencingTable)
		{
			Microsoft.SqlServer.Management.Smo.Index index = referencingTable.Indexes[foreignKey.ReferencedKey];

			if (index.IgnoreForScripting == true)
			{
#if DEBUG
				System.Diagnostics.Debug.WriteLine("Skipping self referencing FK constraint [" +  foreignKey.Name + "]! Reason: Column \"" + index.Name + "\" is not selected for publication (index)", this.GetType().ToString());
#endif
				foreignKey.IgnoreForScripting = true;
				LogMessage(StringResources.ForeignKeyReferencesUnpublishedKey, referencingTable.Schema, referencingTable.Name, foreignKey.Name, referencingArticle.Name, foreignKey.ReferencedTableSchema, foreignKey.ReferencedTable, foreignKey.ReferencedKey);
				return;
			}
			else if (index.IndexKeyType == IndexKeyType.None)
			{
#if DEBUG
				System.Diagnostics.Debug.WriteLine("Skipping self referencing FK constraint [" + foreignKey.Name + "]! Index \"" + index.Name + "\" is not a primary key constraint", this.GetType().ToString());
#endif
				foreignKey.IgnoreForScripting = true;
				LogMessage(StringResources.ForeignKeyReferencesIndexOnly, referencingTable.Schema, referencingTable.Name, foreignKey.Name, referencingArticle.Name, foreignKey.ReferencedTableSchema, foreignKey.ReferencedTable, foreignKey.ReferencedKey);
				return;
			}
			else
			{
				foreignKey.ScriptReferencedTable = referencingArticle.DestinationObjectName;
				foreignKey.ScriptReferencedTableSchema = (Utilities.IsEmptyString(referencingArticle.DestinationObjectOwner) == true) ? UnspecifiedSchemaIndicator : referencingArticle.DestinationObjectOwner;			
			}
		}
		#endregion
		
		#region AnalyzeForeignKeys
		protected virtual void AnalyzeForeignKeys(ArrayList articleScriptingBundles, IDictionary dictUrnKeyArticleScriptingBundles)
		{
			LogMessage(StringResources.AnalyzingForeignKeys);
			
			PerformanceTimerRepository performanceRepo = m_SnapshotProvider.PerformanceTimerRepository;
			SqlServerSnapshotProvider.BaseArticleWrapper article;
			Microsoft.SqlServer.Management.Smo.Table articleTable;
			PerformanceTimer analyzeForeignKeysTimer = performanceRepo.CreatePerformanceTimer("Scripting", "Analyzing Foreign Key References");

			foreach (ArticleScriptingBundle asb in articleScriptingBundles)
			{
				if (asb.article.IsArticleObject == true)
				{
					article = (SqlServerSnapshotProvider.BaseArticleWrapper) asb.article;

					if (MapArticleTypeToSmoObjectType(article.Type) == "Table")
					{
						foreach (ForeignKey fk in ((Microsoft.SqlServer.Management.Smo.Table) asb.smoObject).ForeignKeys)
						{
							if (fk.IgnoreForScripting == false)
							{
								articleTable = (Microsoft.SqlServer.Management.Smo.Table) asb.smoObject;

								if (String.Compare(fk.ReferencedTableSchema, articleTable.Schema, false, CultureInfo.InvariantCulture) == 0 &&
									String.Compare(fk.ReferencedTable, articleTable.Name, false, CultureInfo.InvariantCulture) == 0)
								{
									AnalyzeSelfRefencingForeignKey(fk, article, articleTable);
								}
								else
								{
									AnalyzeCrossTableForeignKey(fk, article, articleTable, dictUrnKeyArticleScriptingBundles);
								}
							}
						}
					}
				}
			}
			
			analyzeForeignKeysTimer.Stop();
		}
		#endregion
		
		#region SetupGetCheckDefaultExternalReferencesCommand
		private void SetupGetCheckDefaultExternalReferencesCommand(out SqlCommand command)
		{
			SqlParameter sqlParameter;

			// sys.def_constraints and sys.check_constraints does not have the attribute for sysdepends.d=1 - actually sysdepends is buggy - non col_ids in d and no subobj_ids in many cases...
			// Limiting the search to sql_dependents referenced_major_id in (def|chk)#, FN, IF, TF masks these bogus situations... As VIEW and SPROC are complied - no problems will exist for those...
			// Limiting the search to base table prevents distribution job from running...
			string getExternalReferencesQuery = m_SqlServerSnapshotProvider.PublisherVersionIsYukonPlus ?
				"\r\nselect so.name, schema_name(so.schema_id) \r\n  from sys.sql_dependencies d \r\ninner join sys.objects so\r\n    on d.referenced_major_id = so.object_id\r\nwhere so.type in ('FN', 'FS', 'FT', 'TF', 'IF')\r\n  and d.class in (0,1)\r\n  and d.referenced_major_id <> object_id(@base_table, 'U')\r\n  and d.object_id = object_id(@constraint, '{0}')" :
				"\r\nselect so.name, user_name(so.uid)\r\n  from sysdepends d \r\ninner join sysobjects so on d.depid = so.id \r\nwhere so.xtype in ('FN', 'TF', 'IF')\r\n  and d.depid <> object_id(@base_table, 'U') \r\n  and d.id = object_id(@constraint, '{0}')";
			// This code is from the stored procedure 'SpGetColumns' - Oh No - DAL violation!!!

			getExternalReferencesQuery = string.Format(CultureInfo.InvariantCulture, getExternalReferencesQuery, 
				(typeof(Check).Equals(m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault.GetType()) == true) ? "C" : "D");

			command = new SqlCommand(getExternalReferencesQuery, m_SqlServerSnapshotProvider.PublisherConnection);
			command.CommandType = CommandType.Text;
			sqlParameter = command.Parameters.Add("@base_table", SqlDbType.NVarChar, 517);
			sqlParameter.Value = Utilities.GetSquareBracketQuotedQualifiedName(m_CurrentCheckDefaultExternalReferencesAnalysisParameters.baseTableName, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.baseTableSchema);
			sqlParameter = command.Parameters.Add("@constraint", SqlDbType.NVarChar, 517);
			sqlParameter.Value = Utilities.GetSquareBracketQuotedQualifiedName(m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault.Name, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.baseTableSchema);
#if DEBUG
			Debug.WriteLine("SpGetColumns: Executing '" + getExternalReferencesQuery + "'", this.GetType().ToString());
#endif
		}
		#endregion
		
		#region FormatDropReferencingCheckConstraintCommand
		private string FormatDropReferencingCheckConstraintCommand(Article referencingArticle, ScriptNameObjectBase referencingConstraint)
		{
			const string DropCheckConstraintCommandTemplate = "\r\nIF EXISTS (SELECT * FROM sysconstraints WHERE id = OBJECT_ID({0}, 'U') and constid = OBJECT_ID({1}, '{2}'))\r\nBEGIN\r\n    ALTER TABLE {3} DROP CONSTRAINT {4}\r\nEND\r\nGO\r\n";
			string tableName = Utilities.GetSquareBracketQuotedQualifiedName(referencingArticle.DestinationObjectName, referencingArticle.DestinationObjectOwner);
			string constraintName = (Utilities.IsEmptyString(referencingConstraint.ScriptName) == true) ? referencingConstraint.Name : referencingConstraint.ScriptName;
			string quotedConstraintName = Utilities.GetSquareBracketQuotedQualifiedName(constraintName, referencingArticle.DestinationObjectOwner);
			string constraintType = (typeof(Check).Equals(referencingConstraint.GetType()) == true) ? "C" : "D";

			return string.Format(DropCheckConstraintCommandTemplate, Utilities.MakeSqlNStringLiteral(tableName), Utilities.MakeSqlNStringLiteral(quotedConstraintName), constraintType, Utilities.GetSquareBracketQuotedQualifiedName(referencingArticle.DestinationObjectName, referencingArticle.DestinationObjectOwner), Utilities.SquareBracketQuoteIdentifier(constraintName));
		}
		#endregion
		
		#region AnalyzeCheckDefaultExternalReferences
		private void AnalyzeCheckDefaultExternalReferences(SqlDataReader dataReader)
		{
			UserDefinedFunction function;
			string getColumnsSchema;
			string getColumnsName;
			ArticleScriptingBundle articleReferencingFunction;
			ArrayList articlesReferencingFunctionArrayList = new ArrayList(1);
			string formatDropReferencingCheckConstraintCommand;

			while (dataReader.Read() == true)
			{
				articleReferencingFunction = null;

				// Get function from query
				getColumnsName = dataReader.GetString(0);
				getColumnsSchema = dataReader.GetString(1);

				// Find function in SMO object by name/schema
				function = m_CurrentCheckDefaultExternalReferencesAnalysisParameters.userDefinedFunctionCollection[getColumnsName, getColumnsSchema];

				if (function != null)
				{
					// Get smo object artial bundle list from dictionary based on primary key 'scope' constraint (URN)
					ArrayList articlesReferencingFunction = m_CurrentCheckDefaultExternalReferencesAnalysisParameters.dictUrnKeyArticleScriptingBundles[function.Urn.ToString()] as ArrayList;

					if (articlesReferencingFunction == null)
					{
						// Function is not published - log, don't script, continue
						LogMessage(StringResources.ConstraintReferencesUnpublishedObject, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault.GetType().Name, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.baseTableSchema, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.baseTableName, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault.Name, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.article.Name, getColumnsSchema, getColumnsName);
						m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault.IgnoreForScripting = true;
						continue;
					}

					// Verify matching ArticleScriptingBundle based on destination object owner/name
					foreach (ArticleScriptingBundle asb in articlesReferencingFunction)
					{
						SqlServerSnapshotProvider.BaseArticleWrapper articleReferencingFunctionArticle = (SqlServerSnapshotProvider.BaseArticleWrapper) asb.article;

						if (string.Compare(articleReferencingFunctionArticle.DestinationObjectName, getColumnsName, false, CultureInfo.InvariantCulture) == 0 &&
							string.Compare(articleReferencingFunctionArticle.DestinationObjectOwner, getColumnsSchema, false, CultureInfo.InvariantCulture) == 0)
						{
							articleReferencingFunction = asb;
						}
						else if (articleReferencingFunction == null &&
							string.Compare(articleReferencingFunctionArticle.DestinationObjectName, getColumnsName, false, CultureInfo.InvariantCulture) == 0 &&
							Utilities.IsEmptyString(articleReferencingFunctionArticle.DestinationObjectOwner) == true)
						{
							articleReferencingFunction = asb;
						}
					}
					
					if (articleReferencingFunction == null)
					{
						// Function is published under another destination name - log, don't script, continue
						LogMessage(StringResources.ConstraintReferencesRenamedObject, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault.GetType().Name, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.baseTableSchema, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.baseTableName, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault.Name, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.article.Name, getColumnsSchema, getColumnsName);
						m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault.IgnoreForScripting = true;
						continue;
					}
					
					if (Utilities.IsEmptyString(articleReferencingFunction.article.DestinationObjectOwner) == true)
					{
						LogMessage(StringResources.ConstraintReferencesUnqualifiedObject, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault.GetType().Name, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.baseTableSchema, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.baseTableName, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault.Name, getColumnsSchema, getColumnsName);
					}

					// Add article to list of articles which refer to this function (more than one allowed - multiple schemas, etc.)
					articlesReferencingFunctionArrayList.Add(articleReferencingFunction);
				}
			}

			// In here because multiple schemas may reference this function, causing the query to return multiple rows
			if (m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault.IgnoreForScripting == false && articlesReferencingFunctionArrayList.Count > 0)
			{
				formatDropReferencingCheckConstraintCommand = FormatDropReferencingCheckConstraintCommand(m_CurrentCheckDefaultExternalReferencesAnalysisParameters.article, m_CurrentCheckDefaultExternalReferencesAnalysisParameters.checkOrDefault);

				// Add script to each article which refers to the function to safely iterate over the collection and drop the check constraints
				foreach (ArticleScriptingBundle articleScriptingBundle in articlesReferencingFunctionArrayList)
				{
					((SqlServerSnapshotProvider.BaseArticleWrapper) articleScriptingBundle.article).DropReferencingCheckConstraintCommands.Add(formatDropReferencingCheckConstraintCommand);
				}
			}

			Utilities.DrainResults(dataReader);
		}
		#endregion
		#endregion
    }
}
