/*
 * Decides which enabled drive to poll next and tracks writes waiting to be sent to drives.
 * FleetPollSchedule walks its enabled drives in a ring and skips any drive whose back-off time has
 * not yet come. Callers report each poll's result with MarkSuccess or MarkFailure, which set that
 * drive's next eligible time. PendingDriveWrites keeps one tracker per address and register,
 * cancelling the older tracker when a new value is put, and returns per-address snapshots in a
 * fixed register order. A tracker completes only while it is still the latest revision in the
 * current generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelriDor.Fleet
{
    /// <summary>
    /// Round-robin status polling with independent, capped exponential back-off for unavailable drives.
    /// </summary>
    public sealed class FleetPollSchedule
    {
        /// <summary>
        /// Failures up to this count retry after the transient delay, and exponential back-off
        /// starts with the next failure.
        /// </summary>
        public const int TransientFailureLimit = 2;
        private readonly TimeSpan _initialRetryDelay;
        private readonly TimeSpan _maximumRetryDelay;
        private readonly TimeSpan _transientRetryDelay;
        private readonly List<Entry> _entries = new();
        private readonly Dictionary<byte, Entry> _byAddress = new();
        /// <summary>
        /// Ring position where the next TryTakeNext starts; it stays below the entry count while
        /// any entry exists.
        /// </summary>
        private int _nextIndex;

        public FleetPollSchedule(
            IEnumerable<DriveDefinition> definitions,
            TimeSpan? initialRetryDelay = null,
            TimeSpan? maximumRetryDelay = null,
            TimeSpan? transientRetryDelay = null)
        {
            _initialRetryDelay = initialRetryDelay ?? TimeSpan.FromSeconds(1);
            _maximumRetryDelay = maximumRetryDelay ?? TimeSpan.FromSeconds(30);
            _transientRetryDelay = transientRetryDelay ?? TimeSpan.FromMilliseconds(100);
            if (_initialRetryDelay <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(initialRetryDelay), "The retry delay must be positive.");
            if (_maximumRetryDelay < _initialRetryDelay) throw new ArgumentOutOfRangeException(nameof(maximumRetryDelay), "The maximum delay must not be shorter than the initial delay.");
            if (_transientRetryDelay <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(transientRetryDelay), "The transient retry delay must be positive.");
            // Runs after the delay checks, so an invalid delay is rejected before any definitions
            // are read.
            Reset(definitions);
        }

        public int EnabledCount => _entries.Count;
        public int GetConsecutiveFailures(byte address) => GetEntry(address).Failures;

        public void Reset(IEnumerable<DriveDefinition> definitions)
        {
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            var configuration = new FleetConfiguration { Drives = definitions.ToList() };
            // Validation runs before the collections are cleared, so a rejected set leaves the
            // previous schedule and its back-off state untouched.
            var errors = configuration.Validate(requireEnabledDrive: false);
            if (errors.Count > 0)
                throw new ArgumentException(string.Join(Environment.NewLine, errors), nameof(definitions));

            // Every entry is rebuilt, so failure counts and back-off times are discarded even for
            // drives that stay enabled.
            _entries.Clear();
            _byAddress.Clear();
            foreach (var definition in configuration.Drives)
            {
                if (!definition.Enabled) continue;
                var entry = new Entry { Address = definition.Address };
                _entries.Add(entry);
                // Dictionary.Add throws if two enabled definitions share an address.
                _byAddress.Add(entry.Address, entry);
            }
            _nextIndex = 0;
        }

        public bool TryTakeNext(DateTimeOffset now, out byte address)
        {
            // Each entry is checked at most once, starting where the previous call stopped. The
            // position advances past ineligible drives too, so a drive in back-off does not hold
            // up the others. With no entries the loop never runs, so the modulo never divides by
            // zero.
            for (var checkedCount = 0; checkedCount < _entries.Count; checkedCount++)
            {
                var entry = _entries[_nextIndex];
                _nextIndex = (_nextIndex + 1) % _entries.Count;
                if (entry.EligibleAt <= now)
                {
                    address = entry.Address;
                    return true;
                }
            }

            // Every drive is still waiting, and the returned address carries no meaning.
            address = 0;
            return false;
        }

        public void MarkSuccess(byte address)
        {
            var entry = GetEntry(address);
            entry.Failures = 0;
            // MinValue makes the drive eligible on the next pass, whatever time is passed in.
            entry.EligibleAt = DateTimeOffset.MinValue;
        }

        public void MarkFailure(byte address, DateTimeOffset now)
        {
            var entry = GetEntry(address);
            // The cap stops the counter from wrapping to a negative value, which would put it back
            // in the transient range.
            if (entry.Failures < int.MaxValue) entry.Failures++;
            // With the default delays, failures 1 and 2 wait 100 ms and failure 3 waits 1 s. Later
            // failures wait 2, 4, 8 and 16 s, and failure 8 onward waits 30 s because 32 s is
            // capped.
            var delay = entry.Failures <= TransientFailureLimit ? _transientRetryDelay.Ticks : _initialRetryDelay.Ticks;

            // Two transient retries, then the initial delay doubled per further failure up to the maximum.
            for (var failureNumber = TransientFailureLimit + 1;
                failureNumber < entry.Failures && delay < _maximumRetryDelay.Ticks;
                failureNumber++)
            {
                // Once delay is more than half the maximum it jumps straight to the maximum, which
                // keeps delay * 2 from overflowing a long. The loop also stops when the maximum is
                // reached, so a huge failure count costs few iterations.
                delay = delay > _maximumRetryDelay.Ticks / 2
                    ? _maximumRetryDelay.Ticks
                    : Math.Min(delay * 2, _maximumRetryDelay.Ticks);
            }

            // AddTicks throws when the result passes DateTimeOffset.MaxValue. The drive is then
            // parked at MaxValue and is not taken again until MarkSuccess or Reset.
            try
            {
                entry.EligibleAt = now.AddTicks(delay);
            }
            catch (ArgumentOutOfRangeException)
            {
                entry.EligibleAt = DateTimeOffset.MaxValue;
            }
        }

        /// <summary>
        /// Every public per-address call goes through here, so an address outside the enabled set
        /// raises ArgumentOutOfRangeException.
        /// </summary>
        private Entry GetEntry(byte address)
        {
            if (!_byAddress.TryGetValue(address, out var entry))
                throw new ArgumentOutOfRangeException(nameof(address), "The drive is not enabled in this polling schedule.");
            return entry;
        }

        private sealed class Entry
        {
            public byte Address;
            public int Failures;
            public DateTimeOffset EligibleAt = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Latest-value pending writes per drive address and register. An entry completes
    /// only while no later value for the same address and register has replaced it.
    /// </summary>
    internal sealed class PendingDriveWrites
    {
        /// <summary>
        /// The live tracker for each address and register; replacing or removing a tracker cancels
        /// its token.
        /// </summary>
        private readonly Dictionary<(byte Address, ushort Register), Entry> _entries = new();
        /// <summary>
        /// The latest value put for each key; Complete and Remove keep it, and only Reset clears
        /// it.
        /// </summary>
        private readonly Dictionary<(byte Address, ushort Register), ushort[]> _desired = new();
        /// <summary>
        /// Never reset, so each tracker gets a revision that is unique across generations.
        /// </summary>
        private long _revision;

        public int Generation { get; private set; }
        public int Count => _entries.Count;

        public void Reset(int generation)
        {
            // Cancelling first signals any write still holding an old tracker before the maps are
            // emptied.
            foreach (var entry in _entries.Values) entry.Cancel();
            Generation = generation;
            _entries.Clear();
            _desired.Clear();
        }

        public Entry Put(byte address, ushort register, params ushort[] values)
        {
            // Modbus unicast addresses run from 1 to 247, so broadcast address 0 is refused.
            if (address < 1 || address > 247) throw new ArgumentOutOfRangeException(nameof(address));
            if (register is not (1 or 2 or 3 or 4 or 258))
                throw new ArgumentOutOfRangeException(nameof(register));
            if (values == null || values.Length == 0 || values.Length > 4) throw new ArgumentException(nameof(values));
            // The replaced tracker is cancelled, so a write still in progress for the older value
            // can see that it was superseded.
            if (_entries.TryGetValue((address, register), out var old)) old.Cancel();
            var entry = new Entry(address, Generation, register, ++_revision, values);
            _entries[(address, register)] = entry;
            // A later desired value is retained after an earlier completes; Complete only
            // removes the tracker while this still matches the submitted revision.
            _desired[(address, register)] = (ushort[])values.Clone();
            return entry;
        }
        public ushort[] Desired(byte address, ushort register)
            => _desired.TryGetValue((address, register), out var values) ? (ushort[])values.Clone() : null;

        public Entry Get(byte address, ushort register)
            => _entries.TryGetValue((address, register), out var entry) ? entry : null;

        /// <summary>
        /// The tracker must belong to the current generation, and the map must still hold this same
        /// revision for its key rather than a replacement.
        /// </summary>
        public bool IsCurrent(Entry entry)
            => entry != null && entry.Generation == Generation && Get(entry.Address, entry.Register)?.Revision == entry.Revision;

        public bool Complete(Entry entry)
        {
            // A stale tracker returns false without touching the map, so finishing an old write
            // cannot remove the newer pending one.
            if (!IsCurrent(entry)) return false;
            entry.Cancel();
            return _entries.Remove((entry.Address, entry.Register));
        }

        public void Remove(byte address, ushort register)
        {
            // Only the tracker is removed; the desired value for the key stays readable through
            // Desired.
            if (_entries.TryGetValue((address, register), out var entry)) { entry.Cancel(); _entries.Remove((address, register)); }
        }

        /// <summary>
        /// The primary rank is 0 for register 2 whose first value is 1, 1 for register 258, 2 for
        /// registers 1, 3 and 4, and 3 for other register 2 values. Within rank 2, register 3 comes
        /// before 4, and 4 before 1. For example, trackers for registers 1, 3, 258 and 2 holding 0
        /// come out as 258, 3, 1, 2.
        /// </summary>
        public Entry[] Snapshot(byte address)
            => _entries.Values.Where(e => e.Address == address).OrderBy(e => e.Register == 2 && e.Values[0] == 1 ? 0 : e.Register == 258 ? 1 : e.Register == 2 ? 3 : 2).ThenBy(e => e.Register == 3 ? 0 : e.Register == 4 ? 1 : 2).ToArray();

        internal sealed class Entry
        {
            private readonly ushort[] _values;
            private readonly CancellationTokenSource _cancellation = new();
            internal Entry(byte address, int generation, ushort register, long revision, ushort[] values)
            {
                Address = address; Generation = generation; Register = register; Revision = revision;
                // The array is copied here and again by Values, so neither the caller of Put nor a
                // reader can change what a tracker will write.
                _values = (ushort[])values.Clone(); Cancellation = _cancellation.Token;
            }
            public byte Address { get; }
            public int Generation { get; }
            public ushort Register { get; }
            public long Revision { get; }
            public ushort[] Values => (ushort[])_values.Clone();
            /// <summary>
            /// The token is captured at construction, so it stays readable after Cancel disposes
            /// its source.
            /// </summary>
            public CancellationToken Cancellation { get; }
            internal void Cancel() { _cancellation.Cancel(); _cancellation.Dispose(); }
        }
    }
}
