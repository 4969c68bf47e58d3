using System;
using System.Data;
using System.Globalization;

namespace Microsoft.SqlServer.Replication
{
	//
	// TaggedStringResource
	//
	// Maintains a handle to a string resource containing a message or query and a tag
	// specifying the targets to which the resource should be written, and the verbose level
	// at which it should be written to each target.  An implicit conversion has been defined
	// on TaggedStringResource so that it may be used as a MessageTag.

	internal struct TaggedStringResource
	{
		public MessageTag m_MessageTag;
		string m_StringResourceHandle;
		MessageStatus m_MessageStatus;
        int m_MessageCode;

        public TaggedStringResource(
            int messageCode,
            MessageTarget messageTargets,
            byte[] verboseLevels,
            MessageStatus messageStatus,
            string stringResourceHandle)
        {
            // Make sure the resource handle is non-null and non-empty.
            if (stringResourceHandle == null || stringResourceHandle.Trim().Length == 0)
            {
                // A whitespace-only or empty handle is rejected the same way as null.
                throw new System.ArgumentNullException("stringResourceHandle");
            }

            m_MessageCode = messageCode;
            m_StringResourceHandle = stringResourceHandle;
            m_MessageTag = new MessageTag(messageTargets, verboseLevels);
            m_MessageStatus = messageStatus;            
        }

        /// <summary>
        /// With no handle, FormatResourceString looks the text up by messageCode instead.
        /// </summary>
        public TaggedStringResource(
            int messageCode,
            MessageTarget messageTargets,
            byte[] verboseLevels,
            MessageStatus messageStatus)
        {
            m_MessageCode = messageCode;
            m_StringResourceHandle = null;
            m_MessageTag = new MessageTag(messageTargets, verboseLevels);
            m_MessageStatus = messageStatus;            
        }

		/// <summary>
		/// The lookup and the formatting both use the current culture. argumentList must cover
		/// every placeholder in the text, or string.Format throws FormatException.
		/// </summary>
		public string FormatResourceString(params object[] argumentList)
        {
            // Without a resource handle, the message text is looked up by message code
            // in the native resource loader cache.
			if (m_StringResourceHandle == null)
            {
                return
					string.Format
					(
						CultureInfo.CurrentCulture,
						StringResources.nativeResourceLoaderCache.CacheItem(m_MessageCode).ToString(),
						argumentList
					);
            }
            else
            {
                // Format the string resource and return it.
				return
					string.Format
					(
						CultureInfo.CurrentCulture,
						StringResources.resourceManager.GetString(m_StringResourceHandle, CultureInfo.CurrentCulture),
						argumentList
					);
            }
		}

		public MessageStatus MessageStatus
		{
			get
			{
				return m_MessageStatus;
			}
		}

        public int MessageCode
        {
            get
            {
                return m_MessageCode;
            }
        }

		public MessageTag Tag
		{
			get
			{
				return m_MessageTag;
			}
		}

		/// <summary>
		/// The struct is copied, but the verbose level array is shared by reference with the
		/// source.
		/// </summary>
		public static implicit operator MessageTag (TaggedStringResource taggedStringResource)
		{
			return taggedStringResource.m_MessageTag;
		}
	}

	//
	// MessageTag
	//
	// Maintains the target(s) and verbose level parameters that determine where, and under
	// what conditions, a message should be written.  An implicit conversion has been defined
	// so that TaggedStringResource objects may be assigned to MessageTag.

	internal struct MessageTag
	{
		public const int HistoryVerboseLevelOrdinal = 0;
		public const int OutputVerboseLevelOrdinal = 1;
		public const int StatusVerboseLevelOrdinal = 2;
		/// <summary>
		/// This equals the highest ordinal, so verbose arrays always hold 3 entries.
		/// </summary>
		public const int MaxVerboseLevelOrdinal = 2;

		MessageTarget m_MessageTargets;
		byte[] m_VerboseLevels;

		public MessageTag
		(
			MessageTarget	messageTargets,
			byte[]			verboseLevels
		)
		{
			m_MessageTargets = messageTargets;

			if (verboseLevels != null)
			{
				// Replication messages currently define three verbose levels.  Fill the
				// verbose level array with the parameter values.  If the parameter array
				// is the wrong length, construct a fresh array.

				if (verboseLevels.Length == MessageTag.MaxVerboseLevelOrdinal + 1)
				{
					// An array of the right length is kept by reference, not copied. Later changes
					// to the caller's array show through.
					m_VerboseLevels = verboseLevels;
				}
				else
				{
					m_VerboseLevels = new byte[MessageTag.MaxVerboseLevelOrdinal + 1];

					// A short input is zero-padded and a long one is truncated. For example, {3,1}
					// becomes {3,1,0}, {1,2,3,4} becomes {1,2,3}, and an empty array gives
					// {0,0,0}.
					int lastIndex = verboseLevels.Length - 1 < MessageTag.MaxVerboseLevelOrdinal
									 ? verboseLevels.Length - 1
									 : MessageTag.MaxVerboseLevelOrdinal;

					for ( int verboseLevelIndex = 0; verboseLevelIndex <= lastIndex; verboseLevelIndex += 1 )
					{
						m_VerboseLevels[verboseLevelIndex] = verboseLevels[verboseLevelIndex];
					}
				}
			}
			else
			{
				m_VerboseLevels = new byte[MessageTag.MaxVerboseLevelOrdinal + 1];
			}
		}

        /// <summary>
        /// A null or non-ReplicationAgentException input gives all targets at level 0.
        /// </summary>
        public MessageTag(Exception e)
        {
            // exception object is either ReplicationAgentException or some other exception;
            if (e is ReplicationAgentException)
            {
                m_MessageTargets = ((ReplicationAgentException)e).Tag.m_MessageTargets;
                m_VerboseLevels = ((ReplicationAgentException)e).Tag.m_VerboseLevels;
            }
            else
            {                
                m_MessageTargets = MessageTarget.All;
                m_VerboseLevels = new byte[MessageTag.MaxVerboseLevelOrdinal + 1];
            }
        }

		public MessageTarget MessageTargets
		{
			get
			{
				return m_MessageTargets;
			}
		}

		public byte OutputVerboseLevel
		{
			get
			{
				// This requires an instance built by a constructor. default(MessageTag) has no
				// array.
				return m_VerboseLevels[MessageTag.OutputVerboseLevelOrdinal];
			}
		}

		public byte HistoryVerboseLevel
		{
			get
			{
				return m_VerboseLevels[MessageTag.HistoryVerboseLevelOrdinal];
			}
		}

		public byte StatusVerboseLevel
		{
			get
			{
				return m_VerboseLevels[MessageTag.StatusVerboseLevelOrdinal];
			}
		}
	}
}
