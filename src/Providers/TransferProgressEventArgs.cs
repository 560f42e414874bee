/*
 * Event data carrying a count of records transferred.
 */
using System;

namespace TblCopy.Providers
{
	public class TransferProgressEventArgs : EventArgs
	{
		public long RecordsTransferred {get; set;}
	}
}
