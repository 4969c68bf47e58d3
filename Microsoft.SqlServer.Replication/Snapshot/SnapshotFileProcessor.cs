/*
 * Runs a background thread that takes snapshot files from a producer-consumer queue and processes
 * them according to the control flags. For each work item it runs the item's pre-process delegate,
 * then adds the file to a cabinet, copies it to the target folder and deletes the source, then
 * runs the post-process delegate. A shared sentinel item asks the thread to flush the current
 * cabinet folder. A ShutdownMessage ends the loop, flushes the cabinet and lets the thread exit.
 * The constructor starts the thread. Callers enqueue work and must finish with
 * NormalShutdownAndWaitForCompletion, which blocks until the thread has drained the queue.
 */
using System;
using System.IO;

using Microsoft.SqlServer.Replication;
using static Microsoft.SqlServer.Replication.AgentCore;

namespace Microsoft.SqlServer.Replication.Snapshot
{
    class SnapshotFileProcessor : BaseAgentThread
    {
        /// <summary>
        /// Flags are tested with bitwise AND, so any combination applies. DeleteOriginal is the
        /// same bit as DeleteSourceFileAfterProcessing.
        /// </summary>
        [Flags]
        internal enum ControlFlags : byte
        {
            CopyFile                        = 0x01,
            CompressFile                    = 0x02,
            DeleteSourceFileAfterProcessing = 0x04,
            RemoveTargetFolderOnFailure     = 0x08,
            DeleteOriginal                  = DeleteSourceFileAfterProcessing,
            SkipIfExistsInArchive           = 0x10
        };

        const string                        cFlushCabinetFolder = "<<Flush cabinet folder>>";

        /// <summary>
        /// The single shared instance the worker recognizes as a flush request. Its file name is
        /// never processed as a file.
        /// </summary>
        static WorkItem                     FlushCabinetFolderWorkItem =
                                                new WorkItem(cFlushCabinetFolder);

        ProducerConsumerQueue               m_FileQueue;
        ControlFlags                        m_ControlFlags;
        string                              m_strTargetFolder = String.Empty;
        CabCreator                          m_CabCreator;

        //
        //Class to wrap the two delegates which wish to be called before and after a file is processed
        //(e.g. before and after a command file is compressed)
        //
        internal class WorkItem
        {
            internal string                             m_strSourceFile;
            /// <summary>
            /// Both delegates default to Utilities.NoOpDelegate, so the worker can call them
            /// without null checks when a constructor leaves one unset.
            /// </summary>
            internal Utilities.WorkItemDelegate         m_PreProcessFileDelegate = Utilities.NoOpDelegate;
            internal Utilities.WorkItemDelegate         m_PostProcessFileDelegate = Utilities.NoOpDelegate;

            WorkItem()
            {
            }

            public WorkItem(string strSourceFile)
            {
                m_strSourceFile = strSourceFile;
            }

            public WorkItem(Utilities.WorkItemDelegate preProcessFileDelegate, string strSourceFile)
            {
                m_PreProcessFileDelegate = preProcessFileDelegate;
                m_strSourceFile = strSourceFile;
            }

            public WorkItem(string strSourceFile, Utilities.WorkItemDelegate postProcessFileDelegate)
            {
                m_strSourceFile = strSourceFile;
                m_PostProcessFileDelegate = postProcessFileDelegate;
            }

            public WorkItem(Utilities.WorkItemDelegate preProcessFileDelegate, string strSourceFile,
                Utilities.WorkItemDelegate postProcessFileDelegate)
            {
                m_PreProcessFileDelegate = preProcessFileDelegate;
                m_strSourceFile = strSourceFile;
                m_PostProcessFileDelegate = postProcessFileDelegate;
            }

            public Utilities.WorkItemDelegate PreProcessFileDelegate
            {
                get
                {
                    return m_PreProcessFileDelegate;
                }
            }

            public Utilities.WorkItemDelegate PostProcessFileDelegate
            {
                get
                {
                    return m_PostProcessFileDelegate;
                }
            }

            /// <summary>
            /// Lets a WorkItem be passed directly to the string-taking Do* methods as its source
            /// path.
            /// </summary>
            public static implicit operator string(WorkItem workItem)
            {
                return workItem.m_strSourceFile;
            }
        }

        /// <summary>
        /// Carries no data. Because it is not a WorkItem, the cast in AgentThreadProc throws
        /// InvalidCastException, and that exception is the signal used to end the loop.
        /// </summary>
        class ShutdownMessage
        {
        }

        SnapshotFileProcessor()
        {
        }

        public SnapshotFileProcessor(SnapshotGenerationAgent snapshotGenerationAgent,
                                     string strTargetFolder,
                                     ControlFlags controlFlags)
            :base(snapshotGenerationAgent, false)
        {
            if(Utilities.IsEmptyString(strTargetFolder))
                throw new ArgumentNullException("strTargetFolder");

            m_ControlFlags = controlFlags;

            // The file name is appended directly to this value in DoCopyFile, so it is normalized
            // here.
            m_strTargetFolder = Utilities.BSlashTerminatePath(strTargetFolder);

            m_FileQueue = new ProducerConsumerQueue(100);

            // The cabinet creator exists only when compression is requested. Every use of
            // m_CabCreator is therefore guarded by CompressFile.
            if(CompressFile)
                m_CabCreator = new CabCreator(strTargetFolder, new Utilities.LogMessageCallback(LogMessage));

            // The thread starts inside the constructor, so the queue and cabinet creator must be
            // assigned before this call.
            StartThread();
        }

        bool CompressFile
        {
            get
            {
                return (0 != (m_ControlFlags & ControlFlags.CompressFile)) ;
            }
        }

        bool CopyFile
        {
            get
            {
                return (0 != (m_ControlFlags & ControlFlags.CopyFile));
            }
        }

        bool DeleteSourceFileAfterProcessing
        {
            get
            {
                return (0 != (m_ControlFlags & ControlFlags.DeleteSourceFileAfterProcessing));
            }
        }

        bool RemoveTargetFolderOnFailure
        {
            get
            {
                return (0 != (m_ControlFlags & ControlFlags.RemoveTargetFolderOnFailure));
            }
        }

        void DoAddFileToCabinet(string strSourceFile)
        {
            string strFileName = Path.GetFileName(strSourceFile);
            LogMessage(StringResources.REPL_ADDINGFILETOCAB, strFileName);

            m_CabCreator.AddFileToCabinet(strSourceFile);

            LogMessage(StringResources.AddedFileToCabinet, strFileName);
        }

        void DoCopyFile(string strSourceFile)
        {
            string strFileName = Path.GetFileName(strSourceFile);
            // File.Copy is called with overwrite set to true, so an existing file of the same name
            // in the target folder is replaced.
            string strTargetFile = m_strTargetFolder + strFileName;
            LogMessage(StringResources.REPL_COPYING_FILE, strFileName);

            File.Copy(strSourceFile, strTargetFile, true /* overwrite */ );

            LogMessage(StringResources.CopiedFileToAltSnapshotFolder, strFileName);
        }

        void DoDeleteFile(string strSourceFile)
        {
            Utilities.DeleteFileIgnoreErrors(strSourceFile,
                    new Utilities.LogMessageCallback(LogMessage));
        }

        void DoFlushCabinetFolder()
        {
            LogMessage(StringResources.REPL_FLUSHINGFOLDER);

            m_CabCreator.FlushFolder();

            LogMessage(StringResources.FlushedCabinetFolder);
        }

        void DoFlushCabinet()
        {
            LogMessage(StringResources.REPL_FLUSHINGCABINET);

            m_CabCreator.FlushCabinet();

            LogMessage(StringResources.FlushedCabinet);
        }

        /// <summary>
        /// Loops until the cast of a dequeued object fails. Any exception ends processing. The
        /// finally block disposes the cabinet creator on every exit path.
        /// </summary>
        protected override void AgentThreadProc()
        {
            object dequeuedObject = null;

            try
            {
                for(;;)
                {
                    dequeuedObject = m_FileQueue.Dequeue();

                    // Any object that is not a WorkItem throws here and is routed to the shutdown
                    // handler below.
                    WorkItem workItem = (WorkItem) dequeuedObject;

                    // WorkItem does not override Equals, so this is a reference comparison. Only
                    // the static sentinel triggers a flush, never an ordinary item with the same
                    // text.
                    if(FlushCabinetFolderWorkItem.Equals(workItem))
                    {
                        DoFlushCabinetFolder();
                    }
                    else
                    {
                        workItem.PreProcessFileDelegate();

                        // Deletion comes after compression and copying, because both of those
                        // steps read the source file.
                        if(CompressFile)
                            DoAddFileToCabinet(workItem);

                        if(CopyFile)
                            DoCopyFile(workItem);

                        if(DeleteSourceFileAfterProcessing)
                            DoDeleteFile(workItem);

                        workItem.PostProcessFileDelegate();
                    }
                }
            }
            catch(InvalidCastException)
            {
                //This is the shutdown message path
                try
                {
                    // Succeeds only for a real ShutdownMessage. An InvalidCastException thrown
                    // while processing a WorkItem also lands in this handler, but there the cast
                    // fails and the cleanup path below runs.
                    ShutdownMessage msg = (ShutdownMessage) dequeuedObject;
                    
                    if(CompressFile)
                        DoFlushCabinet();
                }
                catch(InvalidCastException)
                {
                    // Handles a failure that was not a shutdown: releases the cabinet creator,
                    // optionally removes the partly written target folder, and rethrows.
                    if(CompressFile)
                        m_CabCreator.Dispose();

                    if(RemoveTargetFolderOnFailure)
                        Utilities.DeleteFolderIgnoreErrors(m_strTargetFolder);

                    throw; //shouldnt happen, a bad error
                }
            }
            catch(Exception)
            {
                // Handles any other processing failure the same way: dispose, optionally delete
                // the target folder, then rethrow to the thread's caller.
                if(CompressFile)
                        m_CabCreator.Dispose();
                    
                if(RemoveTargetFolderOnFailure)
                    Utilities.DeleteFolderIgnoreErrors(m_strTargetFolder);

                throw;
            }
            finally
            {
                if(CompressFile)
                    m_CabCreator.Dispose();
            }
        }


        public void EnqueueWorkItem(WorkItem workItem)
        {
            m_FileQueue.Enqueue(workItem);
        }

        public void EnqueueFlushCabinetFolder()
        {
            // Without compression there is no cabinet creator to flush, so the request is dropped
            // rather than queued.
            if(CompressFile)
                m_FileQueue.Enqueue(FlushCabinetFolderWorkItem);
        }

        public void NormalShutdownAndWaitForCompletion()
        {
            LogMessage(StringResources.WaitingForSnapshotFileProcessorToShutdown);

            // The shutdown message is queued behind all pending items, so every earlier file is
            // processed and the cabinet is flushed before the thread ends. Join then blocks the
            // caller until that has happened.
            m_FileQueue.Enqueue(new ShutdownMessage());

            GetThread().Join();
        }
    } //class SnapshotFileProcessor
}//namespace Microsoft.SqlServer.Replication.Snapshot
