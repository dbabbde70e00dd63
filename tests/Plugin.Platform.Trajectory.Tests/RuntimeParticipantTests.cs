/*
 * Writes a trajectory to a JSON file, then checks that initializing the runtime participant loads
 * it into a second store on that path.
 */
using SDM.Core.Abstractions;
using SDM.Motion.Trajectory;

namespace Plugin.Platform.Trajectory.Tests;

public class RuntimeParticipantTests
{
    [Fact]
    public async Task InitializeLoadsTheTrajectoryFile()
    {
        var path = Path.GetTempFileName();
        var writer = new JsonTrajectoryService(path);
        writer.AddTrajectory(new SDM.Motion.Trajectory.Trajectory { Name = "Weld" });
        writer.Save();
        // A separate instance, so the assertion checks what InitializeAsync reads back from the
        // file.
        var store = new JsonTrajectoryService(path);

        await new TrajectoryRuntimeParticipant(store, new TraceLogService()).InitializeAsync(CancellationToken.None);

        Assert.Equal("Weld", Assert.Single(store.ListTrajectories()).Name);
    }
}
