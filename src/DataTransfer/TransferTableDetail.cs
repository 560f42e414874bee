/*
 * Holds one table's transfer settings and progress: bracketed source and target names, query
 * parts, copy options, record counts, timing and any error. PercentageCompleted and the two rate
 * methods derive their figures from TotalRecords, RecordTransferred, DataSpaceUsed and the
 * Stopwatch. Both rate methods move a shared baseline, so the current rate covers the time since
 * the last call to either one.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace TblCopy.DataTransfer
{
    public class TransferTableDetail
    {
        #region constructor

        public TransferTableDetail(string schema, string name, long dataSpaceUsed)
        {
            SequenceId = 0;
            // Names are wrapped in square brackets as given, and the target starts with the same
            // names as the source.
            SourceSchemaName = @"[" + schema + "]";
            SourceTableName = @"[" + name + "]";

            TargetSchemaName = @"[" + schema + "]";
            TargetTableName = @"[" + name + "]";

            DataSpaceUsed = dataSpaceUsed;
        }

        #endregion

        #region Members

        public string SourceSchemaName { get; set; }
        public string SourceTableName { get; set; }
        public string TargetSchemaName { get; set; }
        public string TargetTableName { get; set; }
        public string Select { get; set; }
        public string FilterCriteria { get; set; }
        public string OrderBy { get; set; }
        public bool KeepIdentity { get; set; }
        public bool KeepNulls { get; set; }
        public int SequenceId { get; set; }
        public long TotalRecords { get; set; }
        public long RecordTransferred { get; set; }
        public double PercentageCompleted
        {
            get
            {
                if (TotalRecords == 0)
                {
                    return (0);
                }
                // The result is rounded to a whole percent, e.g. 1 of 3 records gives 33.33 and
                // then 33. With TotalRecords 0 the result is 0 instead of a division by zero.
                return Convert.ToInt32((RecordTransferred * 100d) / TotalRecords);
            }
        }
        public Exception TransferError { get; set; }
        public long DataSpaceUsed { get; set; }
        public Stopwatch Stopwatch { get; set; }
        public long LastRecordTransferred { get; set; }
        public long LastElapsedMilliseconds { get; private set; }

        #endregion

        #region Methods

        internal string GetCurrentMBps()
        {
            if (TotalRecords == 0)
            {
                return string.Empty;
            }
            // Stopwatch must be set before this is called. The time baseline moves on every call,
            // but the record baseline moves only when time has passed.
            var timePassed = Stopwatch.ElapsedMilliseconds - LastElapsedMilliseconds;
            LastElapsedMilliseconds = Stopwatch.ElapsedMilliseconds;
            if (timePassed > 0)
            {
                // New records times the average space per record: DataSpaceUsed 1,000,000 over
                // 1,000 records is 1,000 per record, so 500 new records give 500,000. Over 1,000
                // ms that is 500,000 × 8 / 1,000,000 = 4, returned as "at 4.0 Mbps ".
                var mbTransferred =
                    ((RecordTransferred - LastRecordTransferred) *
                     (Convert.ToDouble(DataSpaceUsed) / Convert.ToDouble(TotalRecords)));

                LastRecordTransferred = RecordTransferred;

                double mbps = (mbTransferred * 8) / (timePassed * 1000);
                return "at " + mbps.ToString("n1", CultureInfo.InvariantCulture) + " Mbps ";
            }
            return string.Empty;
        }

        internal string GetAvgMBps()
        {
            if (TotalRecords == 0)
            {
                return string.Empty;
            }
            if (Stopwatch == null)
            {
                return string.Empty;
            }
            // Elapsed time is measured from the stopwatch start, so this rate covers every record
            // so far rather than the interval since the last call.
            var timePassed = Stopwatch.ElapsedMilliseconds;
            if (timePassed > 0)
            {
                var mbTransferred =
                    (RecordTransferred *
                     (Convert.ToDouble(DataSpaceUsed) / Convert.ToDouble(TotalRecords)));

                // This also moves the baseline used by GetCurrentMBps, records and time alike, so
                // the next current-rate reading starts from here.
                LastRecordTransferred = RecordTransferred;
                LastElapsedMilliseconds = timePassed;

                double mbps = (mbTransferred * 8) / (timePassed * 1000);
                return "at " + mbps.ToString("n1", CultureInfo.InvariantCulture) + " Avg Mbps ";
            }
            return string.Empty;
        }

        #endregion

        #region Callback

        public Func<long, long> UpdateNotCommitedProgress { get; internal set; }

        #endregion
    }
}
