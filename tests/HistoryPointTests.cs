/*
 * Checks that HistoryPoint.TryCompact turns a seven-field sample into a compact point that reads
 * back the same, and returns null for any input it cannot hold exactly. Both tests start from a
 * fresh copy of Sample, so the accepted shape is exactly those seven keys with int or double
 * values.
 */
using System.Collections.Generic;
using Xunit;

namespace FenveBex.Tests
{
    public class HistoryPointTests
    {
        static Dictionary<string, object> Sample()
        {
            return new Dictionary<string, object> { { "cpu", 12 }, { "gpu", 30 }, { "gpu_c", 55 }, { "ram", 40 }, { "t", 1700000000.0 }, { "vram_total_gb", 8 }, { "vram_used_gb", 2.5 } };
        }

        [Fact]
        public void CompactsSevenFieldSampleAndReadsItBack()
        {
            HistoryPoint point = HistoryPoint.TryCompact(Sample());
            Assert.NotNull(point);
            Assert.Equal(7, point.Count);
            Assert.Equal(1700000000.0, point.Get("t"));
            // A key outside the stored set reads back as null rather than throwing.
            Assert.Null(point.Get("cpu_c"));
            // AsDictionary is expected to return the keys in this fixed order, the same order in
            // which Sample inserts them.
            Assert.Equal(new List<string> { "cpu", "gpu", "gpu_c", "ram", "t", "vram_total_gb", "vram_used_gb" }, new List<string>(point.AsDictionary().Keys));
        }

        [Fact]
        public void RefusesSamplesItCannotHoldExactly()
        {
            // Each variant breaks the shape in one way: an eighth key, a value that is a
            // dictionary, and the right key count under a wrong key name.
            var extra = Sample(); extra["epoch"] = 1;
            var nested = Sample(); nested["cpu"] = new Dictionary<string, object>();
            var renamed = Sample(); renamed.Remove("t"); renamed["epoch"] = 1700000000.0;
            Assert.Null(HistoryPoint.TryCompact(extra));
            Assert.Null(HistoryPoint.TryCompact(nested));
            Assert.Null(HistoryPoint.TryCompact(renamed));
            // A value that is not a dictionary at all is refused the same way.
            Assert.Null(HistoryPoint.TryCompact("cpu"));
        }
    }
}
