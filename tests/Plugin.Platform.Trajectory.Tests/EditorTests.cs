/*
 * Drives the trajectory editor view model against a JSON store in a temp file built by Harness.
 * The tests cover list loading and selection, the new and delete commands, the point-edit dialog,
 * text import, saving and the dry-run plan. Each test builds its own store and editor, so no data
 * passes between tests. Dialog answers come from RecordingDialogs and typed names from FixedInput.
 * Awaited commands are cast to IAsyncRelayCommand so their whole async body finishes before the
 * asserts run.
 */
using CommunityToolkit.Mvvm.Input;
using Plugin.Platform.Trajectory.ViewModels;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Events;
using SDM.Motion.Trajectory;
using SDM.UI.Foundation.Dialogs;

namespace Plugin.Platform.Trajectory.Tests;

public class EditorTests
{
    [Fact]
    public void ListRefreshAndSelectionLoadPoints()
    {
        var store = Harness.Store(Harness.Bound("Weld", (1, 2, 3), (4, 5, 6)));
        var editor = Harness.Editor(store);
        var refreshed = 0;
        editor.PreviewRefreshRequested += (_, _) => refreshed++;
        editor.LoadTrajectoryList();
        // Glue is added after the first load, so it can only reach TrajectoryList through the
        // refresh command below.
        store.AddTrajectory(Harness.Bound("Glue"));

        editor.RefreshCommand.Execute(null);
        // Selecting the first item loads Weld's two points, which are expected to carry indexes 0
        // and 1 in list order.
        editor.SelectedTrajectoryItem = editor.TrajectoryList[0];

        Assert.Equal(new[] { "Weld", "Glue" }, editor.TrajectoryList.Select(item => item.Name));
        Assert.Equal(new[] { 1.0, 4.0 }, editor.CurrentPoints.Select(point => point.X));
        Assert.Equal(new[] { 0, 1 }, editor.CurrentPoints.Select(point => point.Index));
        // Exactly one preview refresh request is expected across the list load, the refresh
        // command and the selection, so the handler counts raises instead of setting a flag.
        Assert.Equal(1, refreshed);
    }

    [Fact]
    public async Task NewCommandAddsAndSelectsTheNamedTrajectory()
    {
        var store = Harness.Store(Harness.Bound("Weld", (1, 2, 3)));
        // The typed name has spaces around it, and the asserts look up "Fresh", so the name is
        // expected to be trimmed before it is stored.
        var editor = Harness.Editor(store, new RecordingDialogs(), input: new FixedInput(" Fresh "));
        // Loading Weld first gives the editor a point, so the empty CurrentPoints afterwards shows
        // that the new trajectory replaced it.
        editor.LoadTrajectory("Weld");

        await ((IAsyncRelayCommand)editor.NewCommand).ExecuteAsync(null);

        Assert.NotNull(store.GetTrajectory("Fresh"));
        Assert.Equal("Fresh", editor.SelectedTrajectoryItem?.Name);
        Assert.Empty(editor.CurrentPoints);
    }

    [Theory]
    [InlineData("   ")]
    [InlineData("WELD")]
    public async Task NewTrajectoryWithBlankOrTakenNameWarnsAndAddsNothing(string name)
    {
        // "WELD" differs from the stored "Weld" only in case, so that case only passes if the
        // taken-name check ignores case.
        var store = Harness.Store(Harness.Bound("Weld"));
        var dialogs = new RecordingDialogs();
        var editor = Harness.Editor(store, dialogs, input: new FixedInput(name));

        Assert.False(await editor.NewTrajectoryAsync());

        Assert.Single(store.ListTrajectories());
        // Exactly one dialog is expected, and it must be the warning, so no confirm or error
        // dialog may appear as well.
        Assert.Equal(DialogServiceExtensions.Warning, Assert.Single(dialogs.Shown).Name);
    }

    [Theory]
    [InlineData(ButtonResult.OK, false)]
    [InlineData(ButtonResult.Cancel, true)]
    public async Task DeleteCommandRemovesOnlyWhenConfirmed(ButtonResult answer, bool kept)
    {
        var store = Harness.Store(Harness.Bound("Weld"), Harness.Bound("Glue"));
        // OK confirms the delete, so Weld is gone and one item is left; Cancel keeps both
        // trajectories in the store and the list.
        var editor = Harness.Editor(store, new RecordingDialogs { Answer = answer });
        editor.LoadTrajectoryList();
        editor.SelectTrajectoryByName("Weld");

        await ((IAsyncRelayCommand)editor.DeleteCommand).ExecuteAsync(null);

        Assert.Equal(kept, store.GetTrajectory("Weld") is not null);
        Assert.Equal(kept ? 2 : 1, editor.TrajectoryList.Count);
    }

    [Fact]
    public void EditDialogAddsInsertsAndDeletesPoints()
    {
        var editor = Harness.Editor(Harness.Store());
        var dialog = new TrajectoryEditDialogViewModel(editor);

        dialog.AddPoint();
        dialog.AddPoint();
        // An index of -1 is expected to insert at the front, because the point read from slot 0 on
        // the next line is still first at the end.
        dialog.InsertPoint(-1);
        var inserted = editor.CurrentPoints[0];
        dialog.DeletePoint(editor.CurrentPoints[1]);
        // A null point must be ignored: after three additions and one removal the count stays at
        // 2.
        dialog.DeletePoint(null);

        Assert.Equal(2, editor.CurrentPoints.Count);
        Assert.Same(inserted, editor.CurrentPoints[0]);
        // The survivor is the second added point, now second in the list so its Index is 1, with
        // the default velocity 100 and acceleration 1000.
        Assert.Equal((1, 100.0, 1000.0), (editor.CurrentPoints[1].Index, editor.CurrentPoints[1].Velocity, editor.CurrentPoints[1].Acceleration));
    }

    [Fact]
    public async Task ImportFromFileReadsHeaderColumnsByName()
    {
        var path = Path.GetTempFileName();
        // The comment line is skipped and the header gives the column order Z, Move Type, X, Y. A
        // blank move type becomes "PTP" and "lin" is upper-cased to "LIN".
        await File.WriteAllLinesAsync(path, new[] { "# taught on line 2", "Z;Move Type;X;Y", "3;lin;1;2", "6;;4;5.5" });
        var editor = Harness.Editor(Harness.Store());

        Assert.True(await editor.ImportPointsFromFileAsync(path));

        Assert.Equal(new[] { (0, 1.0, 2.0, 3.0, "LIN"), (1, 4.0, 5.5, 6.0, "PTP") },
            editor.CurrentPoints.Select(p => (p.Index, p.X, p.Y, p.Z, p.MoveType)));
    }

    [Fact]
    public void PositionalRowsSplitOnTabSemicolonCommaOrWhitespaceAndKeepQuotedDelimiters()
    {
        // Rows without a header are read by position as X, Y, Z, velocity, acceleration, move type
        // and remark. Missing fields take 100, 1000, "PTP" and an empty remark. The quotes around
        // "a, b" are removed while the comma inside them is kept.
        var points = TrajectoryEditorViewModel.ParseImportedPoints(new[]
        {
            "1 2   3",
            "4\t5\t6\t50",
            "7,8,9,60,500,line,\"a, b\"",
        });

        Assert.Equal(new[] { (1.0, 2.0, 3.0, 100.0, 1000.0, "PTP", ""), (4, 5, 6, 50, 1000, "PTP", ""), (7, 8, 9, 60, 500, "LINE", "a, b") },
            points.Select(p => (p.X, p.Y, p.Z, p.Velocity, p.Acceleration, p.MoveType, p.Remark)));
    }

    [Theory]
    [InlineData(ButtonResult.OK, "1,2,x")]
    [InlineData(ButtonResult.OK, "# only a comment")]
    [InlineData(ButtonResult.Cancel, "7,8,9")]
    public async Task BadNumberEmptyFileOrDeclinedReplaceKeepsThePoints(ButtonResult answer, string line)
    {
        var dialogs = new RecordingDialogs { Answer = answer };
        var editor = Harness.Editor(Harness.Store(), dialogs);
        editor.CurrentPoints.Add(new TrajectoryPointVm { X = 42 });

        // "1,2,x" has a non-number and the comment-only line yields no points, so both end in an
        // error dialog. "7,8,9" parses, but declining the replace prompt stops it.
        Assert.False(await editor.ImportPointsFromLinesAsync(new[] { line }));

        Assert.Equal(42, Assert.Single(editor.CurrentPoints).X);
        // Only the last dialog is checked, so a confirm shown before the error dialog in the OK
        // cases does not matter.
        Assert.Equal(answer == ButtonResult.OK ? DialogServiceExtensions.Error : DialogServiceExtensions.Confirm, dialogs.Shown[^1].Name);
    }

    [Fact]
    public async Task SaveUpdatesARenamedTrajectoryInPlaceAndToasts()
    {
        var original = Harness.Bound("Weld", (1, 2, 3));
        var store = Harness.Store(original);
        var toasts = new EventAggregator();
        var published = new List<ToastNotification>();
        toasts.GetEvent<ToastNotificationEvent>().Subscribe(published.Add);
        var editor = Harness.Editor(store, toast: toasts);
        editor.LoadTrajectory("Weld");
        editor.TrajectoryName = "Seam";
        // The new point is added beside Weld's loaded one, so the save must write two points.
        editor.CurrentPoints.Add(new TrajectoryPointVm { Index = 1, X = 9 });

        Assert.True(await editor.SaveCurrentTrajectoryAsync());

        var saved = Assert.Single(store.ListTrajectories());
        // The saved trajectory keeps its TrajId and axis bindings and takes the new name and point
        // count, so it was updated rather than added.
        Assert.Equal((original.TrajId, "Seam", 2, "Y1"), (saved.TrajId, saved.Name, saved.Points.Count, saved.AxisBindings["y"]));
        Assert.Equal(SDM.Core.Abstractions.ToastLevel.Success, Assert.Single(published).Level);
        // Reloading from the file shows that the rename was written to disk, not only held in
        // memory.
        store.Load();
        Assert.Equal("Seam", Assert.Single(store.ListTrajectories()).Name);
    }

    [Fact]
    public async Task SaveAddsATrajectoryUnknownUnderBothNames()
    {
        var store = Harness.Store(Harness.Bound("Weld"));
        var editor = Harness.Editor(store);
        // Nothing was loaded and no stored trajectory is called "Fresh", so the save must add it
        // after Weld instead of overwriting Weld.
        editor.TrajectoryName = "Fresh";

        Assert.True(await editor.SaveCurrentTrajectoryAsync());

        Assert.Equal(new[] { "Weld", "Fresh" }, store.ListTrajectories().Select(t => t.Name));
    }

    [Fact]
    public async Task FailedSaveRollsTheStoreBack()
    {
        var original = Harness.Bound("Weld", (1, 2, 3));
        // The file sits under directories that are never created, so the save is expected to fail
        // when it writes.
        var store = new JsonTrajectoryService(Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}", "missing", "t.json"));
        store.AddTrajectory(original);
        var dialogs = new RecordingDialogs();
        var editor = Harness.Editor(store, dialogs);
        editor.LoadTrajectory("Weld");
        editor.TrajectoryName = "Seam";

        Assert.False(await editor.SaveCurrentTrajectoryAsync());

        // Assert.Same requires the very object added earlier, still under its old name, so the
        // failed rename left nothing changed in the store.
        Assert.Same(original, Assert.Single(store.ListTrajectories()));
        Assert.Equal(DialogServiceExtensions.Error, Assert.Single(dialogs.Shown).Name);
    }

    [Fact]
    public void DryRunPlansTheCurrentPoints()
    {
        var editor = Harness.Editor(Harness.Store(Harness.Bound("Line", (0, 0, 0), (100, 0, 0))));
        editor.LoadTrajectory("Line");

        var result = editor.ComputeDryRun();

        Assert.True(result.Ready);
        // A 100 mm straight line yields 101 planned segments, a peak of 100 mm/s and an estimated
        // time of about 1.1 s.
        Assert.Equal((100.0, 101, 100.0), (Math.Round(result.TotalArcLength, 6), result.SegmentCount, Math.Round(result.MaxVelocity, 6)));
        Assert.InRange(result.EstimatedTimeSec, 1.05, 1.15);
        // Removing a point leaves only one, which is too few to plan, so Ready turns false.
        editor.CurrentPoints.RemoveAt(1);
        Assert.False(editor.ComputeDryRun().Ready);
    }
}
