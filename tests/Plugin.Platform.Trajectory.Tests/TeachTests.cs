/*
 * Tests teaching in the trajectory editor: a manual teach records the bound axes' positions, and a
 * camera teach without a full binding adds nothing.
 */
using SDM.UI.Foundation.Dialogs;

namespace Plugin.Platform.Trajectory.Tests;

public class TeachTests
{
    [Fact]
    public async Task TeachAddsThePointAtTheCurrentPositionOfTheBoundAxes()
    {
        var hardware = Harness.Axes();
        (hardware.Axes["X1"].CurrentPosition, hardware.Axes["Y1"].CurrentPosition, hardware.Axes["Z1"].CurrentPosition) = (12.5, -3, 40);
        var editor = Harness.Editor(Harness.Store(Harness.Bound("Weld", (0, 0, 0))), new RecordingDialogs(), hardware);
        editor.LoadTrajectoryList();
        editor.SelectTrajectoryByName("Weld");

        await editor.TeachAsync();

        var taught = editor.CurrentPoints[^1];
        Assert.Equal(2, editor.CurrentPoints.Count);
        // The new point takes index 1 after the existing one, with expected velocity 100 and
        // acceleration 1000.
        Assert.Equal((1, 12.5, -3.0, 40.0, 100.0, 1000.0), (taught.Index, taught.X, taught.Y, taught.Z, taught.Velocity, taught.Acceleration));
    }

    [Fact]
    public async Task CameraTeachWithoutBindingWarnsAndAddsNothing()
    {
        var trajectory = Harness.Bound("Weld", (0, 0, 0));
        // Dropping the "z" binding is what makes the camera teach fail.
        trajectory.AxisBindings.Remove("z");
        var dialogs = new RecordingDialogs();
        var editor = Harness.Editor(Harness.Store(trajectory), dialogs, Harness.Axes());
        editor.LoadTrajectory("Weld");

        Assert.False(await editor.AddCameraTeachPointAsync());

        Assert.Single(editor.CurrentPoints);
        Assert.Equal(DialogServiceExtensions.Warning, Assert.Single(dialogs.Shown).Name);
    }
}
