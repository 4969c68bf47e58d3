using System;
using System.IO;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using static Microsoft.SqlServer.Replication.AgentCore;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    /// <summary>
    /// This writes each row of a single-column result set as one script line. It can optionally
    /// close the output with a batch delimiter.
    /// </summary>
    class ResultSetScriptWriter
    {
        public ResultSetScriptWriter(System.IO.StreamWriter streamWriter, bool bBatchDelimitResult)
        {
            if (streamWriter == null)
            {
                throw new System.ArgumentNullException("streamWriter");
            }

            m_StreamWriter = streamWriter;
            // AutoFlush pushes each line to the stream straight away, so a failure partway through
            // leaves every row written before it.
            m_StreamWriter.AutoFlush = true;
            // CRLF line endings match the explicit "\r\ngo\r\n" delimiter, so the script uses one
            // line ending throughout.
            m_StreamWriter.NewLine = "\r\n";

            m_bBatchDelimitResult = bBatchDelimitResult;
        }

        public bool BatchDelimitResult
        {
            get
            {
                return m_bBatchDelimitResult;
            }

            set
            {
                m_bBatchDelimitResult = value;
            }
        }

#region SnapshotScript

        public void ScriptResultSet(SqlDataReader dataReader)
        {
            int nLinesWritten = 0;

            // Note that the following code assumes that the data reader has
            // been opened to read a result set with one string field value
            // per record.

            while(dataReader.Read())
            {
                // A NULL value becomes an empty line. It still counts as a written line, so it
                // still triggers the batch delimiter.
                m_StreamWriter.WriteLine(Microsoft.SqlServer.Replication.Utilities.OnNullSqlStringMapToEmptyString(dataReader.GetSqlString(0)));
                nLinesWritten++;
            }

            // An empty result set writes nothing at all, not even the comment, so no empty batch
            // appears in the script.
            if (m_bBatchDelimitResult && nLinesWritten > 0)
            {
                // Write the empty comment and batch delimiter to the script
                // to prevent the result set from being embedded in another
                // result set. If n_LinesWritten is zero, don't write the
                // empty comment.

                m_StreamWriter.Write(Replication.SMO.Constants.EmptyComment);

                if (nLinesWritten > 0)
                {
                    m_StreamWriter.Write("\r\ngo\r\n");
                }
            }
        }

        public ProcessResultsDelegate ScriptResultSetDelegate
        {
            get
            {
                return new ProcessResultsDelegate(ScriptResultSet);
            }
        }

#endregion

        StreamWriter    m_StreamWriter;
        bool            m_bBatchDelimitResult;
    }
}
