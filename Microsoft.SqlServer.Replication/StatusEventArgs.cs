/*
 * Immutable event data for one status report: message text, percent completed and a MessageStatus,
 * also exposed to COM through IStatusEventData.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SqlServer.Replication;

namespace Microsoft.SqlServer.Replication {
	/// <summary>
	/// Status event class
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDispatch),
    Guid("4AFB1751-F142-4698-902A-BD19F3492458")]
	public class StatusEventArgs : EventArgs, IStatusEventData {
        /// <summary>
        /// Leaves message null, percentCompleted 0 and messageStatus at its default value.
        /// </summary>
        public StatusEventArgs() {
        }

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="message"></param>
		/// <param name="percentCompleted"></param>
		/// <param name="messageStatus"></param>
		public StatusEventArgs(string message, byte percentCompleted, MessageStatus messageStatus) {
			this.message = message;
			// Stored as given; the byte type bounds it to 0–255, and nothing here limits it to
			// 100.
			this.percentCompleted = percentCompleted;
			this.messageStatus = messageStatus;
		}

        public string Message {
            get { return message; }
        }

        public byte PercentCompleted {
            get { return percentCompleted; }
        }

        public MessageStatus MessageStatus {
            get { return messageStatus; }
        }

        /// <summary>
        /// Readonly fields are set only in a constructor, so an instance never changes afterwards.
        /// </summary>
        private readonly string message;
        private readonly byte percentCompleted;
        private readonly MessageStatus messageStatus;
	}
}
