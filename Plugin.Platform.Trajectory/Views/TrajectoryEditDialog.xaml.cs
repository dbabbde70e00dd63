/*
 * Code-behind for the trajectory point edit window. It wraps the editor view model in a dialog
 * view model and binds the point grid to that model's CurrentPoints. Most commands first commit
 * any pending grid cell edit and then delegate to the dialog view model. Every change to the point
 * collection renumbers the points, calls the pointsChanged callback and, for an append, scrolls to
 * the new last row. The saved callback runs only after a successful save.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Plugin.Platform.Trajectory.ViewModels;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Mvvm;
using Syncfusion.UI.Xaml.Grid;
using RelayCommand = SDM.UI.Foundation.Mvvm.RelayCommand;

namespace Plugin.Platform.Trajectory.Views;

public partial class TrajectoryEditDialog : ThemedWindow
{
    private readonly TrajectoryEditDialogViewModel _vm;
    private readonly Action _pointsChanged;
    private readonly Action _saved;

    public ICommand ImportFileCommand { get; }
    public ICommand AddPointCommand { get; }
    public ICommand InsertPointCommand { get; }
    public ICommand DeletePointCommand { get; }
    public ICommand TeachCommand { get; }
    public ICommand CameraTeachCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CloseCommand { get; }

    public TrajectoryEditDialog(
        TrajectoryEditorViewModel viewModel,
        Action pointsChanged,
        Action saved)
    {
        // Each window builds its own dialog view model around the shared editor view model.
        _vm = new TrajectoryEditDialogViewModel(viewModel);
        _pointsChanged = pointsChanged;
        _saved = saved;

        ImportFileCommand = new AsyncRelayCommand(ImportFileAsync);
        AddPointCommand = new RelayCommand(AddPoint);
        InsertPointCommand = new RelayCommand(InsertPoint);
        DeletePointCommand = new RelayCommand(DeletePoint);
        TeachCommand = new AsyncRelayCommand(_vm.TeachAsync);
        CameraTeachCommand = new AsyncRelayCommand(CameraTeachAsync);
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        CloseCommand = new RelayCommand(Close);
        InitializeComponent();

        DataContext = _vm;
        dgPoints.ItemsSource = _vm.CurrentPoints;
        _vm.CurrentPoints.CollectionChanged += CurrentPoints_CollectionChanged;
        // Detaches the collection handler when the window closes.
        Closed += (_, _) => _vm.CurrentPoints.CollectionChanged -= CurrentPoints_CollectionChanged;
    }

    private void CurrentPoints_CollectionChanged(
        object? sender,
        NotifyCollectionChangedEventArgs e)
    {
        // Renumbering runs before the callback, so the callback sees consistent indices. For
        // example, deleting the middle of three points leaves indices 0 and 2, which become 0 and
        // 1.
        ReindexPoints();
        _pointsChanged();

        // Scrolls only for an append. With five points after an add, NewStartingIndex 4 equals
        // Count - 1 and the grid scrolls; an insert at index 2 does not.
        if (e.Action == NotifyCollectionChangedAction.Add &&
            e.NewStartingIndex == _vm.CurrentPoints.Count - 1)
        {
            ScrollToLastPoint();
        }
    }

    private async Task ImportFileAsync()
    {
        // Commits a value still being typed in a cell so the view model sees it before the action
        // runs.
        CommitGridEdit();
        await _vm.ImportFileAsync();
    }

    private void AddPoint()
    {
        CommitGridEdit();
        _vm.AddPoint();
    }

    private void InsertPoint()
    {
        CommitGridEdit();
        // SelectedIndex is -1 when no row is selected and is passed through unchanged.
        _vm.InsertPoint(dgPoints.SelectedIndex);
    }

    private void DeletePoint()
    {
        CommitGridEdit();
        // The cast yields null when no row is selected.
        _vm.DeletePoint(dgPoints.SelectedItem as TrajectoryPointVm);
    }

    private async Task CameraTeachAsync()
    {
        CommitGridEdit();
        await _vm.CameraTeachAsync();
    }

    private async Task SaveAsync()
    {
        CommitGridEdit();

        // The saved callback fires only when SaveAsync reports success.
        if (await _vm.SaveAsync())
            _saved();
    }

    private void CommitGridEdit()
    {
        // Commits the current cell edit only when the grid has a selection controller.
        dgPoints.SelectionController?.CurrentCellManager.EndEdit(true);
    }

    private void dgPoints_CurrentCellEndEdit(object? sender, CurrentCellEndEditEventArgs e)
    {
        // Queued at Background priority, so pointsChanged runs after this end-edit handler returns
        // and after higher-priority dispatcher work is done.
        Dispatcher.BeginInvoke(_pointsChanged, DispatcherPriority.Background);
    }

    private void ReindexPoints()
    {
        for (int index = 0; index < _vm.CurrentPoints.Count; index++)
            _vm.CurrentPoints[index].Index = index;
    }

    private void ScrollToLastPoint()
    {
        // Guards against indexing an empty list with ^1.
        if (_vm.CurrentPoints.Count <= 0) return;

        // Maps the last item to its grid row index, because grid row numbers can differ from item
        // positions in the collection.
        int rowIndex = GridIndexResolver.ResolveToRowIndex(
            dgPoints,
            _vm.CurrentPoints[^1]);
        dgPoints.ScrollInView(new(rowIndex, 0));
    }
}
