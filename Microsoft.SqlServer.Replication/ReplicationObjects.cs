namespace Microsoft.SqlServer.Replication
{
    using System;
    using System.Collections;
    using System.Threading;
    /// <summary>
    /// Wraps an Int32Parameter whose value must be a named ReplicationType member, and converts
    /// implicitly to that enum.
    /// </summary>
    internal sealed class ReplicationTypeParameter : Int32Parameter
    {
        /// <summary>
        /// Copy constructor, assignment operator, and default constructor are
        /// private to prevent accidental invocation. This class must use an
        /// assignment operator to copy the value of one instance to another.
        /// </summary>
        private ReplicationTypeParameter()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ReplicationTypeParameter(SwitchableMutex mutex)
            : base(mutex, "ReplicationType")
        {
        }

        /// <summary>
        /// Sets the value of the parameter to empty
        /// </summary>
        protected override void InternalSetToEmpty()
        {
            // The empty state stores 1, not 0, and the implicit conversion casts it straight to
            // ReplicationType, so 1 must stay a defined member.
            m_iValue = 1;
        }

        /// <summary>
        /// Validates that the specified value is within the allowable range
        /// defined for this parameter.
        /// </summary>
        protected override void ThrowIfRangeCheckFailed(int Value)
        {
            // Enum.IsDefined accepts only declared member values, so an undeclared combination of
            // members is rejected too.
            if (!Enum.IsDefined(typeof(ReplicationType), Value))
            {
                throw new ParameterValueOutOfRangeException(GetInvalidValueExceptionMessage());
            }
        }

        /// <summary>
        /// Returns a string containing the range of values that are valid
        /// for this parameter
        /// </summary>
        protected override String GetInvalidValueExceptionMessage()
        {
            return StringResources.InvalidReplicationType.FormatResourceString();
        }

        /// <summary>
        /// Implicit assignment operator.
        /// </summary>
        public static implicit operator ReplicationType(ReplicationTypeParameter Parameter) { return (ReplicationType)Parameter.m_iValue; }
    } // class ReplicationTypeParameter

    /// <summary>
    /// Provides a thread safe synchronized queue supporting the Producer / Consumer
    /// thread synchronization model.
    /// </summary>
    internal class ProducerConsumerQueue
    {
        /// <summary>
        /// Private - This object cannot be created via the default constructor.
        /// </summary>
        private ProducerConsumerQueue()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="queueSize"></param>
        public ProducerConsumerQueue(int queueSize)
        {
            // A negative queueSize makes the Queue constructor throw here, so the uint cast below
            // never sees a negative value.
            m_Queue = Queue.Synchronized(new Queue(queueSize));
            // m_Full counts items ready to take and m_Empty counts free slots. With queueSize 0 no
            // slot ever frees, so Enqueue only times out.
            m_Full = new Semaphore(0);
            m_Empty = new Semaphore((uint)queueSize);
            m_QueueSize = queueSize;
        }

        /// <summary>
        /// Enqueue - Enqueue an item onto the queue
        /// </summary>
        /// <param name="item"></param>
        /// <param name="millisecondsTimeout">Valid values are > -1.  -1 represents infinite.</param>              
        /// <returns>True if the item was enqueued before the specified timeout elapsed, otherwise, False.</returns>
        public bool Enqueue(object item, int millisecondsTimeout)
        {
            //
            // Wait for an empty queue slot to become available
            //
            if (m_Empty.P(millisecondsTimeout))
            {
                // The item is queued before m_Full is signalled, so a consumer woken by that
                // signal always finds an item.
                m_Queue.Enqueue(item);
                m_Full.V();
                return true;
            }

            // No slot was taken, so nothing was added and no signal is owed.
            return false;
        }

        /// <summary>
        /// Avoid the "don't shadow" FxCop warning with another overloaded Enqueue method
        /// with the infinite timeout value already specified.
        /// </summary>
        public void Enqueue(object item)
        {
            Enqueue(item, Timeout.Infinite);
        }

        /// <summary>
        /// Count - Return the number of elements in the queue
        /// </summary>
        public int Count
        {
            // This is only a snapshot. It can briefly count an item whose m_Full signal has not
            // been given yet.
            get { return m_Queue.Count; }
        }

        /// <summary>
        /// Dequeue - Dequeue an object from the queue
        /// </summary>
        /// <param name="millisecondsTimeout">Valid values are > -1.  -1 represents infinite.</param>
        /// <returns>Returns the dequeued object.  Null if no object could
        /// be dequeued before the specified timeout elapsed.</returns>
        public object Dequeue(int millisecondsTimeout)
        {
            object dequeuedValue = null;

            //
            // Attempt to acquire a queued item
            //
            if (m_Full.P(millisecondsTimeout))
            {
                // The item is removed before its slot is released, so the queue never holds more
                // than queueSize items.
                dequeuedValue = m_Queue.Dequeue();
                m_Empty.V();
            }

            // Null means a timeout, but a null item that was enqueued looks the same.
            return dequeuedValue;
        }

        /// <summary>
        /// Avoid the "don't shadow" FxCop warning with another overloaded Dequeue method
        /// with the infinite timeout value already specified.
        /// </summary>
        public object Dequeue()
        {
            return Dequeue(Timeout.Infinite);
        }

        private Queue m_Queue;
        private Semaphore m_Full;
        private Semaphore m_Empty;
        private int m_QueueSize;
    }


    /// <summary>
    /// This queue has no free-slot semaphore, so Enqueue never blocks and the queue grows without a
    /// limit. initialQueueSize only sets the starting capacity.
    /// </summary>
    internal class UnboundedProducerConsumerQueue
    {
        /// <summary>
        /// Private - This object cannot be created via the default constructor.
        /// </summary>
        private UnboundedProducerConsumerQueue()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="initialQueueSize"></param>
        public UnboundedProducerConsumerQueue(int initialQueueSize)
        {
            m_Queue = Queue.Synchronized(new Queue(initialQueueSize));
            m_Full = new Semaphore(0);
        }

        /// <summary>
        /// Enqueue - Enqueue an item onto the queue
        /// </summary>
        /// <param name="item"></param>
        public void Enqueue(object item)
        {
            // The item is queued before the signal for the same reason as in
            // ProducerConsumerQueue.
            m_Queue.Enqueue(item);
            m_Full.V();
        }

        /// <summary>
        /// Count - Return the number of elements in the queue
        /// </summary>
        public int Count
        {
            get { return m_Queue.Count; }
        }

        /// <summary>
        /// Dequeue - Dequeue an object from the queue
        /// </summary>
        /// <param name="millisecondsTimeout">Valid values are > -1.  -1 represents infinite.</param>
        /// <returns>Returns the dequeued object.  Null if no object could
        /// be dequeued before the specified timeout elapsed.</returns>
        public object Dequeue(int millisecondsTimeout)
        {
            object dequeuedValue = null;

            //
            // Attempt to acquire a queued item
            //
            if (m_Full.P(millisecondsTimeout))
                dequeuedValue = m_Queue.Dequeue();

            return dequeuedValue;
        }

        /// <summary>
        /// Avoid the "don't shadow" FxCop warning with another overloaded
        /// Dequeue method with the infinite timeout value already specified.
        /// </summary>
        public object Dequeue()
        {
            return Dequeue(Timeout.Infinite);
        }

        private Queue m_Queue;
        private Semaphore m_Full;
    }
} // namespace Microsoft.SqlServer.Replication
