/*
 * Copies tables from an IDataSource to an IDataTarget one after another in ascending SequenceId
 * order. When asked, it first truncates target tables or drops their nonclustered indexes, walking
 * the tables in the reverse order. For each table it reads the data, writes it through PutData,
 * and makes up to five attempts, truncating the target table between attempts. A per-table handler
 * relays the target's progress into the table detail, and start, progress and completion events
 * report each table. The input collection is returned with counts and errors recorded on its
 * items.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using TblCopy.Providers;

namespace TblCopy.DataTransfer
{
  public class DataTransferManager
  {
    public event EventHandler<ProgressReportEventArgs> TableDataTransferStartEvent;
    public event EventHandler<ProgressReportEventArgs> TableDataTransferProgressEvent;
    public event EventHandler<ProgressReportEventArgs> TableDataTransferCompleteEvent;

    /// <summary>
    /// When true, every target table is truncated once before any table is copied.
    /// </summary>
    public bool TruncateTargetBeforeUse { get; set; }
    public bool DropNonClusteredIndexes { get; internal set; }
    public Collection<TransferTableDetail> TransferData(IDataSource source, IDataTarget target, Collection<TransferTableDetail> tableCollection)
    {
      if (tableCollection == null)
      {
        throw new ArgumentException("Table information is missing", "tableCollection");
      }
      if (source == null)
      {
        throw new ArgumentException("Source information is missing", "source");
      }
      if (target == null)
      {
        throw new ArgumentException("Target information is missing", "target");
      }

      // The query is deferred, so each enumeration sorts again; with SequenceIds 3, 1, 2 tables
      // copy as 1, 2, 3 and are truncated as 3, 2, 1.
      var sortedTablesAscending = from TransferTableDetail detail in tableCollection
                                  orderby detail.SequenceId
                                  select detail;

      // Runs before any copy, so an exception here escapes before any data moves.
      TruncateTableBeforeUse(target, sortedTablesAscending);

      foreach (var item in sortedTablesAscending)
      {
        int retryCount = 0;
        // One delegate per table, so the exact instance added before PutData can be removed in
        // finally on every attempt.
        EventHandler<TransferProgressEventArgs> progressHandler = (sender, e) => RaiseDataTransferProgressEvent(item, e);
        // Leaves only by break: after a successful attempt or after the fifth failure.
        while (true)
        {
          TableDataSource tableDataSource = null;
          try
          {
            tableDataSource = source.GetData(item.SourceSchemaName,
                item.SourceTableName,
                item.Select,
                item.FilterCriteria,
                item.OrderBy,
                item.TotalRecords);
            // The previous TotalRecords is passed to GetData, then replaced by the count the
            // source reports.
            item.TotalRecords = tableDataSource.RecordCount;
            //Raise event
            this.RaiseDataTransferStartEvent(item, item.TotalRecords);

            target.TransferProgressEvent += progressHandler;
            item.Stopwatch = new System.Diagnostics.Stopwatch();
            item.Stopwatch.Start();
            // The fourth argument is true when the source Version is 70 or lower; the returned
            // count overwrites the progress value set by the handler.
            item.RecordTransferred = target.PutData(item.TargetSchemaName, item.TargetTableName, tableDataSource.Reader,
                tableDataSource.RecordCount,
              (source.Version <= 70),
              item.KeepIdentity,
              item.KeepNulls);
            // A retry that succeeds leaves no error from the attempts before it.
            item.TransferError = null;
            //Final update event
            item.UpdateNotCommitedProgress(0);
            // A result of -1 or lower skips the completion event.
            if (item.RecordTransferred > -1)
            {
              this.RaiseDataTransferCompleteEvent(item);
            }
            break;
          }
          catch (Exception ex)
          {
            // After the fifth failure the error stays on the item for the caller to inspect.
            item.TransferError = ex;
            item.UpdateNotCommitedProgress(0);
            retryCount++;
            Logger.WriteProgressUpdate($"{item.TargetSchemaName}.{item.TargetTableName}", $"Retry {retryCount.ToString(CultureInfo.InvariantCulture)}", $"Error: {item.TransferError.Message}");
            // The completion event fires with IsError for every failed attempt, not only the last.
            RaiseDataTransferCompleteEvent(item, ex);
            // retryCount runs from 1 to 5, so five attempts at most; the fifth failure skips the
            // truncate below.
            if (retryCount == 5)
            {
              break;
            }
            Logger.WriteProgressUpdate($"{item.TargetSchemaName}.{item.TargetTableName}", $"Retry {retryCount.ToString(CultureInfo.InvariantCulture)}", "Copying");
            // Clears the target table so the next attempt starts empty; if truncation fails it is
            // reported and the retry still goes ahead.
            try
            {
              Logger.WriteProgressUpdate($"{item.TargetSchemaName}.{item.TargetTableName}", "Truncating", "Table");
              target.TruncateTable(item.TargetSchemaName, item.TargetTableName);
              Logger.WriteProgressUpdate($"{item.TargetSchemaName}.{item.TargetTableName}", "Truncated", "Table");
            }
            catch (Exception innerEx)
            {
              //Log error
              RaiseDataTransferCompleteEvent(item, innerEx);
            }

          }
          finally
          {
            //Clear event handler
            target.TransferProgressEvent -= progressHandler;
            //Finally close the reader
            if (tableDataSource != null)
            {
              // Each attempt fetches a fresh reader from GetData, so each one is closed here
              // before the loop repeats.
              tableDataSource.Reader.Close();
              tableDataSource.Reader.Dispose();
            }
          }
        }
      }

      // The same collection instance that was passed in.
      return tableCollection;
    }

    private void TruncateTableBeforeUse(IDataTarget target, IOrderedEnumerable<TransferTableDetail> tableCollection)
    {
      // Does nothing unless at least one option is set.
      if (this.TruncateTargetBeforeUse || this.DropNonClusteredIndexes)
      {
        var sortedTablesDescending = from TransferTableDetail detail in tableCollection orderby detail.SequenceId descending select detail;
        foreach (var item in sortedTablesDescending)
        {
          if (this.TruncateTargetBeforeUse)
          {
            target.TruncateTable(item.TargetSchemaName, item.TargetTableName);
          }
          if (this.DropNonClusteredIndexes)
          {
            target.DropNonClusteredIndexes(item.TargetSchemaName, item.TargetTableName);
          }
        }
      }
    }

    private void RaiseDataTransferCompleteEvent(TransferTableDetail tableDetail)
    {
      if (this.TableDataTransferCompleteEvent != null)
      {
        this.TableDataTransferCompleteEvent(this,
            new ProgressReportEventArgs() { TableDetail = tableDetail, Message = string.Format(CultureInfo.InvariantCulture, "COMPLETE: Table {0} got {1} records transferred", tableDetail.TargetTableName, tableDetail.RecordTransferred) });
      }
    }
    private void RaiseDataTransferProgressEvent(TransferTableDetail tableDetail, TransferProgressEventArgs eventArgs)
    {
      // Stored before PercentageCompleted is read, and stored even when no handler is subscribed.
      tableDetail.RecordTransferred = eventArgs.RecordsTransferred;
      if (this.TableDataTransferProgressEvent != null)
      {
        var message = string.Format(CultureInfo.InvariantCulture, "{0:00}% Rows transferred {1} ", tableDetail.PercentageCompleted, tableDetail.GetCurrentMBps());
        // Estimated committed space is DataSpaceUsed times percent over 100, e.g. 2000 at 25%
        // gives 500.
        tableDetail.UpdateNotCommitedProgress((long)(tableDetail.DataSpaceUsed * tableDetail.PercentageCompleted / 100));
        this.TableDataTransferProgressEvent(this,
            new ProgressReportEventArgs() { TableDetail = tableDetail, Message = message });
      }
    }

    /// <summary>
    /// Logs the full exception text, then raises the same completion event marked as an error.
    /// </summary>
    private void RaiseDataTransferCompleteEvent(TransferTableDetail tableDetail, Exception ex)
    {
      StringBuilder message = new StringBuilder();
      message.AppendLine("----------------------DATA TRANSFER ERROR-----------------");
      message.AppendLine(string.Format(CultureInfo.InvariantCulture, "Copy data for {0} failed", tableDetail.SourceTableName));
      message.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}", ex));
      message.AppendLine("----------------------------------------------------------");
      Logger.LogError(message.ToString());
      if (this.TableDataTransferCompleteEvent != null)
      {
        this.TableDataTransferCompleteEvent(this,
            new ProgressReportEventArgs() { TableDetail = tableDetail, Message = ex.ToString(), IsError = true });
      }
    }

    /// <summary>
    /// Stores the count on the detail even when no handler is subscribed.
    /// </summary>
    private void RaiseDataTransferStartEvent(TransferTableDetail tableDetail, long totalRecordCount)
    {
      tableDetail.TotalRecords = totalRecordCount;
      if (this.TableDataTransferStartEvent != null)
      {
        this.TableDataTransferStartEvent(this,
            new ProgressReportEventArgs() { TableDetail = tableDetail, Message = string.Format(CultureInfo.InvariantCulture, "BEGIN: Table {0} with total records {1}", tableDetail.SourceTableName, tableDetail.TotalRecords) });
      }
    }
  }
}
