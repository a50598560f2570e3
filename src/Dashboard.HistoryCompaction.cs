/*
 * Replaces the dictionary-shaped points in each home row's history arrays with compact
 * HistoryPoint objects, and holds the QA checks for that compaction and for the telemetry
 * fingerprint. CompactHomeHistories edits the existing arrays in place, so anything holding an
 * array reference sees the compact points. The QA methods build legacy rows, hash them with
 * TelemetryFingerprint(VisualTelemetry(...)) and serialize them with Program.Json before and after
 * compaction, then report each result through Check230. QaTelemetryFingerprint232 runs only in
 * test mode and calls QaHistoryPoint232 first.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenveBex
{
    internal sealed partial class Dashboard : Form
    {
        /// <summary>
        /// Swaps the points of each home row's history arrays (compactHomeHistoryKeys) for compact
        /// HistoryPoints, in place. An array changes only when it is a plain object[] whose every
        /// point compacts; points already compact are skipped. Returns the points converted.
        /// </summary>
        private int CompactHomeHistories(object rows)
        {
            // Counts only points converted on this call, so a second pass over the same rows
            // returns 0.
            int converted = 0;
            foreach (object row in Arr(rows))
                foreach (string key in compactHomeHistoryKeys)
                {
                    // A missing key, or a value that is not an array, yields null and the key is
                    // skipped.
                    var points = Get(row, key) as object[];
                    // The exact-type test rejects covariant arrays such as Dictionary<string,
                    // object>[], which `as object[]` still accepts; storing a HistoryPoint into
                    // one would throw ArrayTypeMismatchException.
                    if (points == null || points.GetType() != typeof(object[])) continue;
                    var compact = new HistoryPoint[points.Length]; bool complete = true;
                    // First pass fills a side buffer and stops at the first point TryCompact
                    // rejects; slots of points that are already HistoryPoint stay null.
                    for (int i = 0; i < points.Length && complete; i++) if (!(points[i] is HistoryPoint)) { compact[i] = HistoryPoint.TryCompact(points[i]); complete = compact[i] != null; }
                    // All-or-nothing: if any point fails, the array is left exactly as it was.
                    if (!complete) continue;
                    // Second pass writes only the freshly built points, so existing HistoryPoint
                    // entries are neither replaced nor counted again.
                    for (int i = 0; i < points.Length; i++) if (compact[i] != null) { points[i] = compact[i]; converted++; }
                }
            return converted;
        }

        private void QaHistoryPoint232()
        {
            var legacy = new List<object>();
            var row = new Dictionary<string, object>();
            legacy.Add(row);
            foreach (string key in new[] { "history_24h", "history_30m", "historico" })
            {
                // 289 + 181 + 30 = 500 points in total, the count the first compaction must
                // report.
                int pointCount = key == "history_24h" ? 289 : key == "history_30m" ? 181 : 30;
                var values = new object[pointCount];
                for (int i = 0; i < pointCount; i++) values[i] = key == "history_30m" ? QaHistoryDiskV4(i) : QaHistoryMap232(i);
                row[key] = values;
            }
            // Kept so the check can prove compaction reused this same array object rather than
            // storing a new one under the key.
            var history24hArray = row["history_24h"];
            // The JSON text and the visual hash are taken before compaction as the baseline that
            // the compacted rows must reproduce.
            string before = Program.Json.Serialize(legacy);
            string visual = TelemetryFingerprint(VisualTelemetry(legacy));
            int converted = CompactHomeHistories(legacy);
            var first = (HistoryPoint)((IList)row["history_24h"])[0];
            var second = (HistoryPoint)((IList)row["history_24h"])[1];
            // Passes only if all 500 points converted, the arrays keep their identity and lengths,
            // distinct points stay distinct objects, and a repeat call converts nothing.
            bool compacted = converted == 500 && ReferenceEquals(history24hArray, row["history_24h"])
                && ((IList)row["history_24h"]).Count == 289 && ((IList)row["history_30m"]).Count == 181
                && ((IList)row["historico"]).Count == 30 && !ReferenceEquals(first, second)
                && CompactHomeHistories(legacy) == 0;
            Check230("232_history_compaction_preserves_arrays_counts_and_identity", compacted);
            string compactVisual = TelemetryFingerprint(VisualTelemetry(legacy));
            // Hashing the compact rows must not have built a backing dictionary on the points, and
            // reading a point must expose no "__type" key.
            bool visitedWithoutMaterialization = first.MaterializedDictionary == null && second.MaterializedDictionary == null
                && !((IDictionary)first).Contains("__type") && first.MaterializedDictionary == null;
            Check230("232_history_compact_hash_matches_original_without_materializing", visual == compactVisual && visitedWithoutMaterialization);
            var diskPoint = (HistoryPoint)((IList)row["history_30m"])[0];
            // Get on a compact point must return each value with its original boxed type (int,
            // decimal, long, ulong, float) and keep explicit nulls. A key that was never present
            // must be reported absent, while a key present with a null value must still be
            // reported present.
            bool awareFields = Get(first, "cpu") is int && Get(first, "ram") is decimal
                && Get(first, "t") is long && Get(first, "vram_total_gb") is ulong
                && Get(first, "vram_used_gb") is float && Get(first, "gpu") == null
                && first.MaterializedDictionary == null && !first.Contains("disk_read_bps")
                && diskPoint.Contains("disk_write_bps") && Get(diskPoint, "disk_write_bps") == null
                && Equals(Get(diskPoint, "disk_read_bps"), 0) && Equals(Get(diskPoint, "cpu_c"), 53.0)
                && diskPoint.MaterializedDictionary == null;
            Check230("232_history_compact_get_preserves_null_and_boxed_types", awareFields);
            Check230("232_history_serializer_preserves_full_original_json", Program.Json.Serialize(legacy) == before && TelemetryFingerprint(VisualTelemetry(legacy)) == visual);
            // Each variant must be refused: an extra unknown key, known keys upper-cased in a
            // case-insensitive dictionary, and a nested array value. A plain ordinal-comparer copy
            // must be accepted.
            var unknown = QaHistoryMap232(0); unknown["future"] = 1;
            var unknownComparer = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in QaHistoryMap232(0)) unknownComparer[pair.Key.ToUpperInvariant()] = pair.Value;
            var complex = QaHistoryMap232(0); complex["cpu"] = new object[] { 1 };
            var ordinalComparer = new Dictionary<string, object>(QaHistoryMap232(0), StringComparer.Ordinal);
            var originalHistory = new[] { QaHistoryMap232(0) };
            var complexRow = new Dictionary<string, object> { { "history_24h", originalHistory } };
            // A row whose array TryCompact cannot accept must come back with zero conversions and
            // its original array still in place.
            Check230("232_history_unknown_case_complex_fallback_unchanged", HistoryPoint.TryCompact(unknown) == null
                && HistoryPoint.TryCompact(unknownComparer) == null && HistoryPoint.TryCompact(complex) == null
                && HistoryPoint.TryCompact(ordinalComparer) != null && CompactHomeHistories(new object[] { complexRow }) == 0
                && ReferenceEquals(complexRow["history_24h"], originalHistory));
            var compact = HistoryPoint.TryCompact(QaHistoryMap232(0));
            var logical = Map(compact);
            // Map must hand back the point's own dictionary view, so edits through it change the
            // compact point itself.
            bool mutableStorage = ReferenceEquals(logical, compact.AsDictionary());
            // Changes a value, adds an unknown key with a nested array, removes a key and sets
            // another. Get, both hashes and JSON must then agree between the point and its view.
            logical["cpu"] = 999; logical["future"] = new object[] { 1, 2 }; logical.Remove("ram"); logical["gerado_epoch"] = 3;
            Check230("232_history_map_mutation_keeps_get_hash_and_json", mutableStorage && N(Get(compact, "cpu"), 0) == 999
                && Get(compact, "ram") == null && TelemetryFingerprint(compact) == TelemetryFingerprint(logical)
                && TelemetryFingerprint(VisualTelemetry(compact)) == TelemetryFingerprint(VisualTelemetry(logical))
                && Program.Json.Serialize(compact) == Program.Json.Serialize(logical));
            // Mirrors Dictionary semantics: a mutation made through the view after enumeration
            // starts must make the next MoveNext throw InvalidOperationException.
            var iterator = ((IDictionary)compact).GetEnumerator();
            iterator.MoveNext(); logical["iterator-change"] = true; bool iteratorInvalidated = false;
            try { iterator.MoveNext(); } catch (InvalidOperationException) { iteratorInvalidated = true; }
            Check230("232_history_dictionary_enumerator_mutation_is_invalidated", iteratorInvalidated);
        }
        /// <summary>
        /// Throws unless test mode is on, then runs the history-point checks before the fingerprint
        /// checks.
        /// </summary>
        private void QaTelemetryFingerprint232() { if (!test) throw new InvalidOperationException("QA requires isolated test mode"); QaHistoryPoint232();
            var point = new Dictionary<string, object> { { "cpu", 42 }, { "gerado_epoch", 1 } };
            Dictionary<string, object> status = new Dictionary<string, object> { { "history", new object[] { point } }, { "state", "running" } };
            string before = TelemetryFingerprint(VisualTelemetry(status));
            string visualBefore = Program.Json.Serialize(LegacyVisualTelemetryForQa232(status));
            // Every non-visual key is set at the top level and inside the history point; the
            // visual hash and the legacy projection's JSON must both stay unchanged.
            foreach (string key in NonVisualTelemetry) { status[key] = 999; point[key] = 1000; }
            string largeNonVisual = TelemetryFingerprint(VisualTelemetry(status));
            Check230("232_telemetry_nonvisual_keys_ignored_recursively", before == largeNonVisual && visualBefore == Program.Json.Serialize(LegacyVisualTelemetryForQa232(status)));
            // A change of one in a visual field must change the hash; the value is restored at
            // once because the later order check compares against the original baseline.
            point["cpu"] = 43;
            Check230("232_telemetry_visual_numeric_delta_repaints", TelemetryFingerprint(VisualTelemetry(status)) != before);
            point["cpu"] = 42;
            // Same content with keys inserted in the opposite order must hash the same, so
            // enumeration order cannot leak into the fingerprint.
            var reordered = new Dictionary<string, object> { { "state", "running" }, { "history", new object[] { point } } };
            Check230("232_telemetry_dictionary_order_is_deterministic", TelemetryFingerprint(VisualTelemetry(reordered)) == before);

            // Every point of a full 24h dataset, interior ones included, must participate in the visual hash.
            var hours = new object[289];
            for (int i = 0; i < hours.Length; i++) hours[i] = new Dictionary<string, object> {
                { "t", i * 300 }, { "cpu", i % 100 }, { "ram", 40 },
                { "gpu", null }, { "gpu_c", null }, { "vram_used_gb", null }, { "vram_total_gb", null } };
            var dataset = new Dictionary<string, object> { { "history_24h", hours } };
            string hotBefore = TelemetryFingerprint(VisualTelemetry(dataset));
            bool visualHistoryField = true;
            // The first, middle and last of the 289 points are each changed and then restored, so
            // the hash must change and then return to the baseline.
            foreach (int index in new[] { 0, 144, 288 })
            {
                var changed = Map(hours[index]);
                var old = changed["cpu"];
                changed["cpu"] = 101;
                visualHistoryField = visualHistoryField && TelemetryFingerprint(VisualTelemetry(dataset)) != hotBefore;
                changed["cpu"] = old;
                visualHistoryField = visualHistoryField && TelemetryFingerprint(VisualTelemetry(dataset)) == hotBefore;
            }
            Check230("232_telemetry_all_history_points_participate", visualHistoryField);

            // Fingerprint equality must follow JSON equality for every scalar kind.
            var scalars = new object[] { null, "", true, false, 1, 1L, 1.0, 1.0m, 0.1, 0.1f, 1234567890123456789L };
            bool equality = true;
            // Every ordered pair is compared: two values must hash equal exactly when their JSON
            // text is equal, so for example 1 and 1L, which both serialize as 1, must hash alike.
            foreach (var a in scalars) foreach (var b in scalars)
            {
                bool json = Program.Json.Serialize(a) == Program.Json.Serialize(b);
                bool stable = TelemetryFingerprint(VisualTelemetry(a)) == TelemetryFingerprint(VisualTelemetry(b));
                equality = equality && json == stable;
            }
            Check230("232_telemetry_scalar_json_semantics_preserved", equality);
            // The minimum and maximum of each integral type must hash the same as the reference
            // implementation, covering sign and width edge cases.
            var integralValues = new object[] { sbyte.MinValue, (sbyte)-1, (sbyte)0, sbyte.MaxValue,
                byte.MinValue, byte.MaxValue, short.MinValue, (short)-1, (short)0, short.MaxValue,
                ushort.MinValue, ushort.MaxValue, int.MinValue, -1, 0, 1, int.MaxValue,
                0u, uint.MaxValue, long.MinValue, -1L, 0L, 1L, long.MaxValue,
                0ul, ulong.MaxValue };
            bool integralParity = true;
            foreach (var value in integralValues)
                integralParity = integralParity && TelemetryFingerprint(value) == ReferenceTelemetryFingerprint232(value);
            Check230("232_telemetry_integer_limits_match_reference_hash", integralParity);
            bool reference = true;
            foreach (var value in scalars)
                reference = reference && TelemetryFingerprint(value) == ReferenceTelemetryFingerprint232(value);
            reference = reference && TelemetryFingerprint(VisualTelemetry(dataset)) == ReferenceTelemetryFingerprint232(VisualTelemetry(dataset));
            Check230("232_telemetry_history_and_scalars_match_reference_hash", reference);
            // A history-shaped map with only the known field names must hash like the reference
            // implementation.
            var historyFields = new Dictionary<string, object> {
                { "cpu", 12 }, { "gpu", 3 }, { "gpu_c", 41 }, { "ram", 35 },
                { "t", 1700000000L }, { "vram_total_gb", 8 }, { "vram_used_gb", 2 } };
            string knownOnly = TelemetryFingerprint(historyFields);
            bool stableWithKnownReference = knownOnly == ReferenceTelemetryFingerprint232(historyFields);
            // Adding an unknown key, and later removing a known one, must still match the
            // reference hash while differing from the known-only hash.
            historyFields["unknown_visual_field"] = true;
            stableWithKnownReference = stableWithKnownReference
                && TelemetryFingerprint(historyFields) == ReferenceTelemetryFingerprint232(historyFields)
                && TelemetryFingerprint(historyFields) != knownOnly;
            historyFields.Remove("vram_total_gb");
            stableWithKnownReference = stableWithKnownReference
                && TelemetryFingerprint(historyFields) == ReferenceTelemetryFingerprint232(historyFields)
                && TelemetryFingerprint(historyFields) != knownOnly;
            Check230("232_telemetry_history_unknown_keys_keep_reference_hash", stableWithKnownReference);
            // The same names stored upper-cased in a case-insensitive dictionary must hash by the
            // key text actually stored, so the two maps hash differently.
            var ordinalHistory = new Dictionary<string, object>(StringComparer.Ordinal);
            var ignoreCaseHistory = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var names = new[] { "cpu", "gpu", "gpu_c", "ram", "t", "vram_total_gb", "vram_used_gb" };
            foreach (var name in names)
            {
                object value = name == "t" ? 1700000000L : (object)12;
                ordinalHistory[name] = value; ignoreCaseHistory[name.ToUpperInvariant()] = value;
            }
            bool comparerParity = TelemetryFingerprint(ordinalHistory) == ReferenceTelemetryFingerprint232(ordinalHistory)
                && TelemetryFingerprint(ignoreCaseHistory) == ReferenceTelemetryFingerprint232(ignoreCaseHistory)
                && TelemetryFingerprint(ordinalHistory) != TelemetryFingerprint(ignoreCaseHistory);
            Check230("232_telemetry_history_comparer_preserves_actual_key_case", comparerParity);
            // The two anonymous objects differ only in pulso_epoch, and their visual fingerprints
            // must still differ.
            var anonymousProjectionA = new { pulso_epoch = 1, nested = new Dictionary<string, object> { { "gerado_epoch", 1 } } };
            var anonymousProjectionB = new { pulso_epoch = 2, nested = new Dictionary<string, object> { { "gerado_epoch", 1 } } };
            Check230("232_telemetry_opaque_object_projection_boundary_preserved",
                TelemetryFingerprint(VisualTelemetry(anonymousProjectionA)) != TelemetryFingerprint(VisualTelemetry(anonymousProjectionB)));
            // The hash must keep string boundaries within arrays, tell null from the empty string,
            // and tell "1" from 1. The baseline fingerprint must be 64 characters long.
            Check230("232_telemetry_hash_has_unambiguous_types_and_boundaries",
                TelemetryFingerprint(new object[] { "ab", "c" }) != TelemetryFingerprint(new object[] { "a", "bc" })
                && TelemetryFingerprint(null) != TelemetryFingerprint("") && TelemetryFingerprint("1") != TelemetryFingerprint(1)
                && before.Length == 64);
        }
    }
}
