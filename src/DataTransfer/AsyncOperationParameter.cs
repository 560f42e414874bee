using System.Collections.Generic;
using System.Threading;

namespace TblCopy.DataTransfer
{
  using Filter;

  /// <summary>
  /// Holds the state for a single queued worker operation.
  /// </summary>
  internal class AsyncOperationParameter
  {
    public AutoResetEvent EventHandle { get; set; }
    public Queue<TransferTableDetail> ProcessQueue { get; set; }
    public IFilter FilterClause { get; set; }
    public DatabaseCopier Parent { get; internal set; }
    public int Index { get; internal set; }
  }
}
