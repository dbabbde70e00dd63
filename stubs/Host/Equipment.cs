// Stand-in for the host platform's SDM.Equipment (not available here): the endpoint directory of
// IO endpoints, with simulated digital outputs that keep the value set.
using SDM.Core.Abstractions;

namespace SDM.Equipment.Abstractions
{
    public enum EndpointKind
    {
        DigitalOutput,
    }

    public sealed record EndpointEntry(string Key, EndpointKind Kind);

    public interface IEndpointDirectory
    {
        IEnumerable<EndpointEntry> Entries { get; }

        /// <summary>The digital output under <paramref name="key"/>.</summary>
        IDigitalOutput Do(string key);
    }

    public sealed class SimulatedDigitalOutput : IDigitalOutput
    {
        public SimulatedDigitalOutput(string key)
        {
            Key = key;
        }

        public string Key { get; }
        public string Name => Key;
        public bool Value { get; private set; }

        public bool Set(bool value)
        {
            Value = value;
            return true;
        }
    }

    public sealed class SimulatedEndpointDirectory : IEndpointDirectory
    {
        private readonly Dictionary<string, SimulatedDigitalOutput> _outputs = new(StringComparer.OrdinalIgnoreCase);

        public SimulatedEndpointDirectory(params string[] digitalOutputKeys)
        {
            foreach (var key in digitalOutputKeys)
            {
                _outputs[key] = new SimulatedDigitalOutput(key);
            }
        }

        public IEnumerable<EndpointEntry> Entries => _outputs.Keys.Select(key => new EndpointEntry(key, EndpointKind.DigitalOutput));

        public IDigitalOutput Do(string key) => _outputs.TryGetValue(key, out var output)
            ? output
            : throw new KeyNotFoundException($"Digital output '{key}' is not defined.");
    }
}

namespace SDM.Equipment.Operation
{
    public enum OperationMode
    {
        Manual,
    }
}
