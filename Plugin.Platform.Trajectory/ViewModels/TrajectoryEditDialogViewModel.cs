/*
 * Gives an edit dialog point-editing operations on a TrajectoryEditorViewModel. Add, insert and
 * delete act directly on the editor's CurrentPoints collection, so every change is shared with the
 * editor and with anything observing that collection. Import, teach, camera teach and save are
 * passed unchanged to the editor's own methods.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Plugin.Platform.Trajectory.ViewModels;

public sealed class TrajectoryEditDialogViewModel
{
    private readonly TrajectoryEditorViewModel _editor;

    public TrajectoryEditDialogViewModel(TrajectoryEditorViewModel editor)
    {
        _editor = editor ?? throw new ArgumentNullException(nameof(editor));
    }

    public ObservableCollection<TrajectoryPointVm> CurrentPoints => _editor.CurrentPoints;

    public void AddPoint()
    {
        CurrentPoints.Add(new TrajectoryPointVm
        {
            Index = CurrentPoints.Count,
            Velocity = 100.0,
            Acceleration = 1000.0,
        });
    }

    public void InsertPoint(int index)
    {
        // Only negative indices are clamped to 0, and an index above Count makes Insert throw
        // ArgumentOutOfRangeException. As in AddPoint, a new point gets velocity 100 and
        // acceleration 1000.
        if (index < 0)
        {
            index = 0;
        }
        CurrentPoints.Insert(index, new TrajectoryPointVm
        {
            Velocity = 100.0,
            Acceleration = 1000.0,
        });
    }

    public void DeletePoint(TrajectoryPointVm? point)
    {
        if (point == null)
        {
            return;
        }
        CurrentPoints.Remove(point);
    }

    public Task<bool> ImportFileAsync() => _editor.ImportPointsFromFileAsync();

    public Task TeachAsync() => _editor.TeachAsync();

    public Task<bool> CameraTeachAsync() => _editor.AddCameraTeachPointAsync();

    public Task<bool> SaveAsync() => _editor.SaveCurrentTrajectoryAsync();
}
