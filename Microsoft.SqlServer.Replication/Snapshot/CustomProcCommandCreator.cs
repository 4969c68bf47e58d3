using System;
using System.Data.SqlClient;
using System.Xml.Serialization;

using Microsoft.SqlServer.Replication;
using static Microsoft.SqlServer.Replication.Snapshot.SnapshotProvider;
using Microsoft.Win32;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// Supplies the names of the procedures that script the custom procedures
    /// of an article published by a SQL Server publisher.
    /// </summary>
    internal class SqlServerCustomProcCommandCreator : BaseCustomProcCommandCreator
    {
        /// <summary>
        /// Blocks construction without an article and a connection.
        /// </summary>
        private SqlServerCustomProcCommandCreator()
        {

        }

        public SqlServerCustomProcCommandCreator(IBaseTransArticle article,
            SqlConnection connection)
            : base(article, connection)
        {
        }

        /// <summary>
        /// Get publisher type
        /// </summary>
        public override PublisherTypes PublisherType
        {
            get
            {
                return PublisherTypes.Sql;
            }
        }

        #region Key Methods

        /// <summary>
        /// Creates a stored procedure that performs inserts at the Subscriber.
        /// </summary>
        protected override string SpScriptInsProc
        {
            get
            {
                // Below IsYukonPlus each kind of procedure has its own scripting procedure, named
                // without a schema. From IsYukonPlus on, the names are sys-qualified and several
                // kinds share one.
                if (!m_SqlServerVersion.IsYukonPlus)
                {
                    return "sp_scriptinsproc";
                }
                else
                {
                    return "sys.sp_MSscriptcustominsproc";
                }
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs updates at the Subscriber.
        /// </summary>
        protected override string SpScriptUpdProc
        {
            get
            {
                if (!m_SqlServerVersion.IsYukonPlus)
                {
                    return "sp_scriptupdproc";
                }
                else
                {
                    return "sys.sp_MSscriptcustomupdproc";
                }
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs updates at the Subscriber.
        /// </summary>
        protected override string SpScriptMappedUpdProc
        {
            get
            {
                if (!m_SqlServerVersion.IsYukonPlus)
                {
                    return "sp_scriptmappedupdproc";
                }
                else
                {
                    // The mapped, X and V update kinds return the same procedure name as the plain
                    // update from IsYukonPlus on. The name alone does not tell them apart.
                    return "sys.sp_MSscriptcustomupdproc";
                }
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs updates at the Subscriber.
        /// </summary>
        protected override string SpScriptXUpdProc
        {
            get
            {
                if (!m_SqlServerVersion.IsYukonPlus)
                {
                    return "sp_scriptxupdproc";
                }
                else
                {
                    return "sys.sp_MSscriptcustomupdproc";
                }
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs updates at the Subscriber.
        /// </summary>
        protected override string SpScriptVUpdProc
        {
            get
            {
                if (!m_SqlServerVersion.IsYukonPlus)
                {
                    return "sp_scriptvupdproc";
                }
                else
                {
                    return "sys.sp_MSscriptcustomupdproc";
                }
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected override string SpScriptDelProc
        {
            get
            {
                if (!m_SqlServerVersion.IsYukonPlus)
                {
                    return "sp_scriptdelproc";
                }
                else
                {
                    // The plain, X and V delete kinds share this name from IsYukonPlus on.
                    return "sys.sp_MSscriptcustomdelproc";
                }
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected override string SpScriptXDelProc
        {
            get
            {
                if (!m_SqlServerVersion.IsYukonPlus)
                {
                    return "sp_scriptxdelproc";
                }
                else
                {
                    return "sys.sp_MSscriptcustomdelproc";
                }
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected override string SpScriptVDelProc
        {
            get
            {
                if (!m_SqlServerVersion.IsYukonPlus)
                {
                    return "sp_scriptvdelproc";
                }
                else
                {
                    return "sys.sp_MSscriptcustomdelproc";
                }
            }
        }
        #endregion

        #region Reconciliation Methods

        /// <summary>
        /// Creates a reconciliation stored procedure that performs inserts at the Subscriber.
        /// </summary>
        protected override string SpScriptReconciliationInsProc
        {
            get
            {
                // The reconciliation names do not depend on the server version and are not
                // schema-qualified, unlike the heterogeneous ones.
                return "sp_script_reconciliation_insproc";
            }
        }

        /// <summary>
        /// Creates a reconciliation stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected override string SpScriptReconciliationDelProc
        {
            get
            {
                return "sp_script_reconciliation_delproc";
            }
        }

        /// <summary>
        /// Creates a reconciliation stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected override string SpScriptReconciliationXDelProc
        {
            get
            {
                return "sp_script_reconciliation_xdelproc";
            }
        }

        /// <summary>
        /// Creates a reconciliation stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected override string SpScriptReconciliationVDelProc
        {
            get
            {
                return "sp_script_reconciliation_vdelproc";
            }
        }

        #endregion
    }

    /// <summary>
    /// Supplies the names of the procedures that script the custom procedures
    /// of an article published by a heterogeneous publisher.
    /// </summary>
    internal class HeterogeneousCustomProcCommandCreator : BaseCustomProcCommandCreator
    {
        /// <summary>
        /// Blocks construction without an article and a connection.
        /// </summary>
        private HeterogeneousCustomProcCommandCreator()
        {

        }

        public HeterogeneousCustomProcCommandCreator(IBaseTransArticle article,
            SqlConnection connection)
            : base(article, connection)
        {
        }

        /// <summary>
        /// Get publisher type
        /// </summary>
        public override PublisherTypes PublisherType
        {
            get
            {
                return PublisherTypes.Hetero;
            }
        }

        #region Key Methods
        /// <summary>
        /// Creates a stored procedure that performs inserts at the Subscriber.
        /// </summary>
        protected override string SpScriptInsProc
        {
            get
            {
                // Heterogeneous names are always sys-qualified and do not depend on the version.
                return "sys.sp_scriptinsproc";
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs updates at the Subscriber.
        /// </summary>
        protected override string SpScriptUpdProc
        {
            get
            {
                return "sys.sp_scriptupdproc";
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs updates at the Subscriber.
        /// </summary>
        protected override string SpScriptMappedUpdProc
        {
            get
            {
                return "sys.sp_scriptmappedupdproc";
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs updates at the Subscriber.
        /// </summary>
        protected override string SpScriptXUpdProc
        {
            get
            {
                return "sys.sp_scriptxupdproc";
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs updates at the Subscriber.
        /// </summary>
        protected override string SpScriptVUpdProc
        {
            get
            {
                // VCALL has no heterogeneous procedure. Reading this property always throws
                // InvalidOperationException, so callers must not ask for it.
                throw new InvalidOperationException("VCALL is not supported by heterogeneous publishers");
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected override string SpScriptDelProc
        {
            get
            {
                return "sys.sp_scriptdelproc";
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected override string SpScriptXDelProc
        {
            get
            {
                return "sys.sp_scriptxdelproc";
            }
        }

        /// <summary>
        /// Creates a stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected override string SpScriptVDelProc
        {
            get
            {
                // Throws like the V update name: no VCALL delete procedure exists for this
                // publisher type.
                throw new InvalidOperationException("VCALL is not supported by heterogeneous publishers");
            }
        }
        #endregion

        #region Reconciliation Methods
        /// <summary>
        /// Creates a reconciliation stored procedure that performs inserts at the Subscriber.
        /// </summary>
        protected override string SpScriptReconciliationInsProc
        {
            get
            {
                return "sys.sp_script_reconciliation_insproc";
            }
        }

        /// <summary>
        /// Creates a reconciliation stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected override string SpScriptReconciliationDelProc
        {
            get
            {
                return "sys.sp_script_reconciliation_delproc";
            }
        }

        /// <summary>
        /// Creates a reconciliation stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected override string SpScriptReconciliationXDelProc
        {
            get
            {
                return "sys.sp_script_reconciliation_xdelproc";
            }
        }

        /// <summary>
        /// Creates a reconciliation stored procedure that performs deletes at the Subscriber.
        /// </summary>
        protected override string SpScriptReconciliationVDelProc
        {
            get
            {
                // The V reconciliation delete throws too, so no VCALL name can be obtained from
                // this class.
                throw new InvalidOperationException("VCALL is not supported by heterogeneous publishers");
            }
        }

        #endregion
    }
}
