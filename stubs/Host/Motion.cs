// Stand-in for the host platform's SDM.Motion (not available here): trajectory models, the
// trajectory store on a JSON file, and simulated axes with a coordinator whose point moves take the time
// their distance needs.
using System.IO;
using System.Text.Json;
using SDM.Motion.Abstractions;
using SDM.Motion.Trajectory;

namespace SDM.Motion.Abstractions
{
    public interface IMotionAxis
    {
        double CurrentPosition { get; }
    }

    public interface IHardwareHandleTable
    {
        IMotionAxis GetAxis(string handleName);
    }

    public interface IMotionAxisCoordinator
    {
        /// <summary>Moves the axes that the trajectory binds to the point at <paramref name="pointIndex"/>.</summary>
        Task MoveTrajectoryPointAsync(SDM.Motion.Trajectory.Trajectory trajectory, int pointIndex, int speedPercent, CancellationToken ct);

        /// <summary>Moves the axes together to the positions; false when the move is refused.</summary>
        Task<bool> LineMoveAsync(IReadOnlyList<IMotionAxis> axes, IReadOnlyList<double> positions, double velocity,
            double? acceleration, double? deceleration, bool waitForCompletion, CancellationToken ct);
    }

    public sealed class SimulatedMotionAxis : IMotionAxis
    {
        public double CurrentPosition { get; set; }
    }

    public sealed class SimulatedHardwareHandleTable : IHardwareHandleTable
    {
        public SimulatedHardwareHandleTable(params string[] handleNames)
        {
            foreach (var name in handleNames)
            {
                Axes[name] = new SimulatedMotionAxis();
            }
        }

        public Dictionary<string, SimulatedMotionAxis> Axes { get; } = new(StringComparer.OrdinalIgnoreCase);

        public IMotionAxis GetAxis(string handleName) => Axes.TryGetValue(handleName, out var axis)
            ? axis
            : throw new KeyNotFoundException($"Axis handle '{handleName}' is not defined.");
    }

    /// <summary>
    /// A point move waits the time its straight distance over the bound axes takes at the point's velocity
    /// times the speed percent (at once when that is zero or below; a cancel ends it with the axes where they
    /// were), then sets the positions of the simulated axes; a line move sets them at once.
    /// </summary>
    public sealed class SimulatedMotionAxisCoordinator : IMotionAxisCoordinator
    {
        private readonly IHardwareHandleTable _hardware;

        public SimulatedMotionAxisCoordinator(IHardwareHandleTable hardware)
        {
            _hardware = hardware;
        }

        public async Task MoveTrajectoryPointAsync(SDM.Motion.Trajectory.Trajectory trajectory, int pointIndex, int speedPercent, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var point = trajectory.Points[pointIndex];
            var moves = trajectory.AxisBindings
                .Where(binding => point.AxisPositions.ContainsKey(binding.Key))
                .Select(binding => (Axis: (SimulatedMotionAxis)_hardware.GetAxis(binding.Value), Position: point.AxisPositions[binding.Key]))
                .ToList();
            var distance = Math.Sqrt(moves.Sum(move => Math.Pow(move.Position - move.Axis.CurrentPosition, 2)));
            var speed = point.Velocity * speedPercent / 100.0;
            if (speed > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(distance / speed), ct);
            }
            foreach (var (axis, position) in moves)
            {
                axis.CurrentPosition = position;
            }
        }

        public Task<bool> LineMoveAsync(IReadOnlyList<IMotionAxis> axes, IReadOnlyList<double> positions, double velocity,
            double? acceleration, double? deceleration, bool waitForCompletion, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            for (var i = 0; i < axes.Count; i++)
            {
                ((SimulatedMotionAxis)axes[i]).CurrentPosition = positions[i];
            }
            return Task.FromResult(true);
        }
    }
}

namespace SDM.Motion.Trajectory
{
    public static class TrajectoryAxisCodes
    {
        public static IReadOnlyList<string> DefaultCartesian { get; } = new[] { "x", "y", "z" };
    }

    public sealed class ArcParams
    {
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public bool Clockwise { get; set; }
    }

    public sealed class IoAction
    {
        /// <summary>"Before" or "After" the point's move.</summary>
        public string Timing { get; set; } = "Before";
        public string OutputPath { get; set; } = string.Empty;
        public bool Value { get; set; }
    }

    public sealed class TrajectoryPoint
    {
        public int Index { get; set; }
        public Dictionary<string, double> AxisPositions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string? MoveType { get; set; } = "PTP";
        public double Velocity { get; set; } = 100;
        public int WaitTimeMs { get; set; }
        public List<IoAction> IoActions { get; set; } = new();
        public ArcParams? ArcParams { get; set; }

        public double GetPosition(string axisCode, double fallback)
            => AxisPositions.TryGetValue(axisCode, out var position) ? position : fallback;
    }

    public sealed class Trajectory
    {
        public Guid TrajId { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public List<string> AxisCodes { get; set; } = new();

        /// <summary>Axis code → hardware handle name.</summary>
        public Dictionary<string, string> AxisBindings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<TrajectoryPoint> Points { get; set; } = new();
        public double DefaultVelocity { get; set; } = 100;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime ModifiedAt { get; set; } = DateTime.Now;
    }

    public interface ITrajectoryService
    {
        void Load();
        void Save();

        /// <summary>A snapshot of the stored trajectories.</summary>
        IReadOnlyList<Trajectory> ListTrajectories();

        /// <summary>The stored trajectories keyed by name, ignoring case.</summary>
        IReadOnlyDictionary<string, Trajectory> GetTrajectories();
        Trajectory? GetTrajectory(string name);
        Trajectory? GetTrajectory(Guid trajId);
        void AddTrajectory(Trajectory trajectory);

        /// <summary>Replaces the entry with the same id, or adds the trajectory when none has it.</summary>
        void UpdateTrajectory(Trajectory trajectory);
        bool RemoveTrajectory(string name);
    }

    /// <summary>Trajectories in memory, loaded from and saved to one JSON file.</summary>
    public sealed class JsonTrajectoryService : ITrajectoryService
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            WriteIndented = true,
            // Fills the initialised dictionaries, so they keep ignoring case after a load.
            PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate,
        };

        private readonly string _path;
        private readonly List<Trajectory> _trajectories = new();

        public JsonTrajectoryService(string path)
        {
            _path = path;
        }

        public void Load()
        {
            _trajectories.Clear();
            if (File.Exists(_path))
            {
                _trajectories.AddRange(JsonSerializer.Deserialize<List<Trajectory>>(File.ReadAllText(_path), Options) ?? new());
            }
        }

        public void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(_trajectories, Options));

        public IReadOnlyList<Trajectory> ListTrajectories() => _trajectories.ToList();

        public IReadOnlyDictionary<string, Trajectory> GetTrajectories()
            => _trajectories.ToDictionary(trajectory => trajectory.Name, StringComparer.OrdinalIgnoreCase);

        public Trajectory? GetTrajectory(string name)
            => _trajectories.FirstOrDefault(trajectory => string.Equals(trajectory.Name, name, StringComparison.OrdinalIgnoreCase));

        public Trajectory? GetTrajectory(Guid trajId) => _trajectories.FirstOrDefault(trajectory => trajectory.TrajId == trajId);

        public void AddTrajectory(Trajectory trajectory)
        {
            if (GetTrajectory(trajectory.Name) is not null)
            {
                throw new InvalidOperationException($"Trajectory '{trajectory.Name}' already exists.");
            }
            _trajectories.Add(trajectory);
        }

        public void UpdateTrajectory(Trajectory trajectory)
        {
            trajectory.ModifiedAt = DateTime.Now;
            var index = _trajectories.FindIndex(stored => stored.TrajId == trajectory.TrajId);
            if (index >= 0)
            {
                _trajectories[index] = trajectory;
            }
            else
            {
                _trajectories.Add(trajectory);
            }
        }

        public bool RemoveTrajectory(string name) => GetTrajectory(name) is { } trajectory && _trajectories.Remove(trajectory);
    }
}
