/*
 * Checks how MigrationStep turns its string settings into thread count, allow flags and batch
 * counts, with a fallback for missing or unreadable text.
 */
using Xunit;

namespace TblCopy.Tests
{
    public class MigrationStepTests
    {
        /// <summary>
        /// Null and non-numeric text give 5, while "0" is raised to 1.
        /// </summary>
        [Theory]
        [InlineData(null, 5)]
        [InlineData("abc", 5)]
        [InlineData("0", 1)]
        [InlineData("8", 8)]
        public void ThreadCountDefaultsToFiveAndIsAtLeastOne(string threads, int expected)
        {
            Assert.Equal(expected, new MigrationStep { Threads = threads }.ThreadCount);
        }

        [Fact]
        public void AllowFlagsAreNullUnlessTrueOrFalse()
        {
            // "TRUE" counts as true regardless of case; "yes" is not a boolean and stays null, as
            // does the unset foreign key flag.
            var step = new MigrationStep { Trigger = "TRUE", Index = "false", ClusteredIndex = "yes" };

            Assert.True(step.AllowTrigger);
            Assert.False(step.AllowIndex);
            Assert.Null(step.AllowClusteredIndex);
            Assert.Null(step.AllowForeignKey);
        }

        [Fact]
        public void BatchCountsFallBackToDefaults()
        {
            var step = new MigrationStep { BatchCount = "x", BlobBatchCount = "50" };

            // Unreadable "x" falls back to 100000; a BLOB count that is never set falls back to
            // 1000.
            Assert.Equal(100000, step.RegularTableBatchCount);
            Assert.Equal(50, step.BLOBTableBatchCount);
            Assert.Equal(1000, new MigrationStep().BLOBTableBatchCount);
        }
    }
}
