using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValdaTec.Sim {
    /// <summary>
    /// Pulls the X-Plane aircraft file identity via rref subscriptions to
    /// the four sim/aircraft/view/acf_*[N] char-array datarefs: path
    /// (160), ui_name, author, descrip (64 each). A char array arrives as
    /// single-char dref values; an rref subscription streams
    /// "value[i]" updates only while it's open, so a fetch chunk-
    /// subscribes: read N indices, unsubscribe, parse at the NUL.
    ///
    /// Transport-free state machine: callers push array values into the
    /// buffer and execute the returned rref commands (freq 0 = stop).
    /// Completing an array surfaces the next array's first chunk in the
    /// same call. Timeouts and chunk retries are evaluated on each Tick.
    /// </summary>
    public sealed class XPlaneAcfStrings {
        public readonly record struct Rref(int FreqHz, int Index, string Dref);

        public const int Base   = 1000;
        public const int Chunk  = 20;    // indices handled per (un)subscribe pair
        public const int FreqHz = 10;
        public const int ChunkRetries = 2;

        /// <summary>
        /// Time a chunk may take to arrive before it is closed out.
        /// </summary>
        public static readonly TimeSpan ChunkTimeout = TimeSpan.FromSeconds(3);
        private int _chunk;
        private int _retries;
        private DateTime _chunkSince;
        public static readonly (string Name, int Len)[] Fields = {
            ("sim/aircraft/view/acf_relative_path", 160),
            ("sim/aircraft/view/acf_ui_name",        64),
            ("sim/aircraft/view/acf_author",         64),
            ("sim/aircraft/view/acf_descrip",        64),
        };
        public static readonly int Total = Fields.Sum(f => f.Len);
        /// <summary>
        /// The arrays sit back to back from Base. Path covers 1000..1159, and End is 1000 + 352 =
        /// 1352, so callers' v and seen must reach that size.
        /// </summary>
        public static readonly int End   = Base + Total;
        private static int Offset(int field) {
            int o = Base;
            for (int i = 0; i < field; i++) o += Fields[i].Len;
            return o;
        }

        private int _field = -1;   // -1 idle; 0..3 array in flight
        private readonly string[] _values = new string[Fields.Length];

        public bool Busy => _field >= 0;
        public SimAircraftIdent? Value { get; private set; }

        public IEnumerable<Rref> Start(float[] v, bool[] seen, DateTime now) {
            var cmds = new List<Rref>();
            // Restarting mid-fetch first stops the open chunk so its subscriptions don't leak.
            if (Busy) cmds.AddRange(ChunkCmds(freq: 0));
            Array.Clear(_values);
            Value = null;
            _field = 0;
            BeginChunk(0, v, seen, now, cmds);
            return cmds;
        }

        public IEnumerable<Rref> Tick(float[] v, bool[] seen, DateTime now) {
            if (!Busy) return Array.Empty<Rref>();

            int lenF = Fields[_field].Len;
            int baseIdx = Offset(_field);
            // The last chunk may be short: path's eighth chunk covers 140..159, and with 64-char
            // fields the final chunk holds 4 indices.
            int n = Math.Min(Chunk, lenF - _chunk);
            bool complete = true, terminated = false;
            for (int i = 0; i < n; i++) {
                int idx = baseIdx + _chunk + i;
                if (!seen[idx]) { complete = false; break; }
                // The first index whose value rounds to 0 or below is the string terminator, so
                // later indices in the chunk need not arrive.
                if ((int)Math.Round(v[idx]) <= 0) { terminated = true; break; }
            }
            bool timedOut = now - _chunkSince >= ChunkTimeout;
            if (!complete && !terminated && !timedOut) return Array.Empty<Rref>();

            // The current chunk is unsubscribed before any retry or next chunk is subscribed, and
            // in the same returned list.
            var cmds = new List<Rref>(ChunkCmds(freq: 0));   // unsubscribe chunk
            // A chunk that timed out without completing is retried when it
            // lies past chunk 0 or some of its indices were seen.
            bool lost = !complete && !terminated;
            bool seenAny = false;
            for (int i = 0; i < n && !seenAny; i++) seenAny = seen[baseIdx + _chunk + i];
            // A timeout on chunk 0 with nothing seen is not retried, so an array that never
            // answers falls through with a null value. A chunk is retried at most twice before the
            // array is closed out with whatever arrived.
            if (lost && (_chunk > 0 || seenAny)
                    && _retries < ChunkRetries) {
                _retries++;
                BeginChunk(_chunk, v, seen, now, cmds, retry: true);
                return cmds;
            }
            // A NUL, a timeout or the last chunk finishes the array. Assemble returns null if any
            // index before the NUL is unseen, so one lost chunk voids the whole string.
            if (terminated || timedOut || _chunk + n >= lenF) {
                _values[_field] = Assemble(v, seen, baseIdx, lenF);
                _field++;
                if (_field >= Fields.Length) {
                    _field = -1;
                    Value = new SimAircraftIdent(
                        SimAircraftIdent.CleanPath(_values[0]), null,
                        SimAircraftIdent.Clip(_values[1]),
                        SimAircraftIdent.Clip(_values[2]),
                        SimAircraftIdent.Clip(_values[3]));
                } else {
                    // The next array's first subscribe is returned in this same call, after the
                    // unsubscribe.
                    BeginChunk(0, v, seen, now, cmds);  // next array, same call
                }
            } else {
                BeginChunk(_chunk + n, v, seen, now, cmds);
            }
            return cmds;
        }

        public IEnumerable<Rref> Stop() {
            if (!Busy) return Array.Empty<Rref>();
            var cmds = ChunkCmds(freq: 0).ToList();
            _field = -1;
            return cmds;
        }

        private void BeginChunk(int chunk, float[] v, bool[] seen, DateTime now,
                List<Rref> cmds, bool retry = false) {
            if (!retry) _retries = 0;
            _chunk = chunk;
            _chunkSince = now;
            int baseIdx = Offset(_field);
            int n = Math.Min(Chunk, Fields[_field].Len - chunk);
            for (int i = 0; i < n; i++) {
                // Stale values and seen flags are cleared so a previous fetch or attempt cannot
                // count as arrived.
                v[baseIdx + chunk + i] = 0f;
                seen[baseIdx + chunk + i] = false;
            }
            cmds.AddRange(ChunkCmds(FreqHz));
        }

        private IEnumerable<Rref> ChunkCmds(int freq) {
            if (_field < 0 || _field >= Fields.Length) yield break;
            var (_, len) = Fields[_field];
            int baseIdx = Offset(_field);
            int n = Math.Min(Chunk, len - _chunk);
            for (int i = 0; i < n; i++)
                yield return new Rref(freq, baseIdx + _chunk + i,
                    $"{Fields[_field].Name}[{_chunk + i}]");
        }

        private static string? Assemble(float[] v, bool[] seen, int baseIdx, int len) {
            var sb = new StringBuilder(len);
            for (int i = 0; i < len; i++) {
                if (!seen[baseIdx + i]) return null;
                int c = (int)Math.Round(v[baseIdx + i]);
                if (c <= 0) break;
                // Only printable ASCII is kept; other codes are dropped but do not end the string.
                if (c >= 32 && c < 127) sb.Append((char)c);
            }
            string s = sb.ToString().Trim();
            return s.Length > 0 ? s : null;
        }
    }
}
