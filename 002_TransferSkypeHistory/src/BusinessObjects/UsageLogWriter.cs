using System;
using Core.Code;

namespace TransferSkypeHistory.BusinessObjects
{
	// ReSharper disable once InconsistentNaming
	public class UsageLogWriter : UsageLogWriterBase
	{
		#region Subtypes
		/// <summary>
		/// Each value must be a distinct single bit so RegisterEvent can OR several events into one
		/// entry.
		/// </summary>
		public enum EventTypes : int
		{
			/// <summary>
			/// B00000000000000000000000000000001h = 0001
			/// </summary>
			BackupHistory = 0x1,

			/// <summary>
			/// B00000000000000000000000000000010h = 0002
			/// </summary>
			RestoreHistory = 0x2,

			/// <summary>
			/// B00000000000000000000000000000100h = 0004
			/// </summary>
			OrderLicenseWindowIsOpened = 0x4,
		}
		#endregion

		private const char DEF_RELEASE_VERSION = '1';
		protected static UsageLogWriter _instance = new UsageLogWriter();
		public static UsageLogWriter Instance { get { return _instance; } }
		protected UsageLogWriter()
		{
			DEF_FOLDER_NAME = "TransferSkypeHistory";
			CurrentLogEntry = String.Empty;

			DEF_HEADER_LENGTH = 5;
			DEF_ENTRY_LENGTH = 2;
		}

		public void RegisterEvent(EventTypes eventBit)
		{
			Int16 currentEventBits = 0;
			// An empty or unparsable entry leaves currentEventBits at 0, so the first event starts a
			// fresh set.
			Int16.TryParse(CurrentLogEntry, out currentEventBits);
			// Bits accumulate; e.g. "1" after a backup, then a restore gives 1 | 2 = 3, written as
			// "3".
			CurrentLogEntry = (currentEventBits | (Int16)eventBit).ToString("X");
		}

		protected override String logHeader()
		{
			// Licence order in hex plus the release digit, filled with DEF_BLANC_CHAR to
			// DEF_HEADER_LENGTH.
			return fillStringLength(ActivationManager.Instance.GetLicenseOrder().ToString("X") + DEF_RELEASE_VERSION, DEF_BLANC_CHAR, DEF_HEADER_LENGTH);
		}
	}
}
