/*
 * Keeps published models as an append-only JSON Lines file of typed, numbered entries, plus a
 * periodic checkpoint of the latest entry per type. Every public method takes the same lock; Init
 * can call UpdateModelForCurrentState inside it because C# locks are reentrant. The current state
 * merges checkpoint and events and keeps the highest index per type, so trimming the event file
 * loses no type's latest model. A replay sees only the events still in the file.
 */
using System.IO;
using System.Text.Json;

namespace RenbeRel.Services.StateStore
{
    /// <summary>
    /// Event store in a folder: each update is appended to events.jsonl with its index and the
    /// model's type; every checkpointRange events the latest model of each type is written to
    /// checkpoint.json, and the event file is cut to its last maxEvents events.
    /// </summary>
    public class StateStoreService : IStateStoreService
    {
        private class StateEntry
        {
            public long Index { get; set; }
            public string Type { get; set; }
            public JsonElement Model { get; set; }
        }

        private readonly string _eventsFile;
        private readonly string _checkpointFile;
        private readonly int _checkpointRange;
        private readonly int _maxEvents;
        private readonly object _lock = new object();
        /// <summary>
        /// Null until GetLatestIndex first scans both files. After that, Init and each append keep
        /// it current, so the scan is not repeated.
        /// </summary>
        private long? _latestIndex = null;

        public StateStoreService(string path, int checkpointRange, int maxEvents)
        {
            Directory.CreateDirectory(path);
            _eventsFile = Path.Combine(path, "events.jsonl");
            _checkpointFile = Path.Combine(path, "checkpoint.json");
            _checkpointRange = checkpointRange;
            _maxEvents = maxEvents;
        }

        public long GetLatestIndex()
        {
            lock (_lock)
            {
                _latestIndex ??= ReadCheckpoint().Concat(ReadEvents()).Select(e => e.Index).DefaultIfEmpty(-1).Max();
                return _latestIndex.Value;
            }
        }

        public void Init(object model)
        {
            lock (_lock)
            {
                File.Delete(_eventsFile);
                File.Delete(_checkpointFile);
                // With both files gone, the next stored model gets index 0.
                _latestIndex = -1;
                if (model != null)
                {
                    UpdateModelForCurrentState(model);
                }
            }
        }

        public void UpdateModelForCurrentState(object model)
        {
            lock (_lock)
            {
                StateEntry entry = new StateEntry
                {
                    Index = GetLatestIndex() + 1,
                    Type = model.GetType().FullName,
                    Model = JsonSerializer.SerializeToElement(model, model.GetType())
                };
                // One JSON object per line with a trailing newline, so ReadEvents can parse line
                // by line and skip empty lines.
                File.AppendAllText(_eventsFile, JsonSerializer.Serialize(entry) + "\n");
                _latestIndex = entry.Index;

                // Worked case: with checkpointRange 100, a checkpoint is written after indexes 99,
                // 199 and so on, each time the number of stored events reaches a multiple of 100.
                if ((entry.Index + 1) % _checkpointRange == 0)
                {
                    WriteCheckpoint();
                }
            }
        }

        public IEnumerable<object> LoadState(StateType stateType)
        {
            lock (_lock)
            {
                List<StateEntry> entries = stateType == StateType.Current ? CurrentEntries() : ReadEvents();
                // ToList deserializes every model while the lock is held, so an unknown type or a
                // damaged file throws from this call and not during later enumeration.
                return entries.Select(e =>
                {
                    // Type.GetType must resolve the stored full name; a name it cannot resolve
                    // raises StateStoreServiceException.
                    Type type = Type.GetType(e.Type) ?? throw new StateStoreServiceException($"Unknown model type {e.Type}");
                    return e.Model.Deserialize(type);
                }).ToList();
            }
        }

        /// <summary>
        /// The latest entry of each type, ordered by index.
        /// </summary>
        private List<StateEntry> CurrentEntries()
        {
            return ReadCheckpoint().Concat(ReadEvents())
                .GroupBy(e => e.Type)
                .Select(g => g.MaxBy(e => e.Index))
                .OrderBy(e => e.Index)
                .ToList();
        }

        private void WriteCheckpoint()
        {
            List<StateEntry> current = CurrentEntries();
            string temp = _checkpointFile + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(current));
            // Writing to a temporary file and moving it over the old one replaces the checkpoint
            // in one step, so a failed write leaves the previous checkpoint whole.
            File.Move(temp, _checkpointFile, true);

            string[] events = File.ReadAllLines(_eventsFile);
            if (events.Length > _maxEvents)
            {
                // Worked case: with maxEvents 50 and 100 lines, the first 50 lines are dropped and
                // indexes 50 to 99 stay. The checkpoint just written still holds each type's
                // latest model.
                File.WriteAllLines(_eventsFile, events.Skip(events.Length - _maxEvents));
            }
        }

        private List<StateEntry> ReadCheckpoint()
        {
            return File.Exists(_checkpointFile) ? Parse(() => JsonSerializer.Deserialize<List<StateEntry>>(File.ReadAllText(_checkpointFile))) : new List<StateEntry>();
        }

        private List<StateEntry> ReadEvents()
        {
            return File.Exists(_eventsFile)
                ? Parse(() => File.ReadLines(_eventsFile).Where(l => l.Length > 0).Select(l => JsonSerializer.Deserialize<StateEntry>(l)).ToList())
                : new List<StateEntry>();
        }

        private static List<StateEntry> Parse(Func<List<StateEntry>> read)
        {
            try
            {
                return read();
            }
            catch (JsonException ex)
            {
                // JSON errors from either file surface as StateStoreServiceException, so callers
                // handle one exception type for a damaged store.
                throw new StateStoreServiceException($"State store is damaged: {ex.Message}");
            }
        }
    }
}
