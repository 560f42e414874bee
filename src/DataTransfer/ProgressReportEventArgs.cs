/*
 * Carries one table's transfer detail, a message and an error flag to handlers.
 */
using System;

namespace TblCopy.DataTransfer
{
  public class ProgressReportEventArgs : EventArgs
  {
    public TransferTableDetail TableDetail { get; set; }
    public string Message { get; set; }
    public bool IsError { get; set; }
  }
}
