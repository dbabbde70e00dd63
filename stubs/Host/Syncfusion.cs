// Stand-in for Syncfusion's SfDataGrid (a paid package, not served here): WPF's DataGrid does the
// grid's work, with the few Syncfusion members that the edit dialog calls.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Grid")]

namespace Syncfusion.UI.Xaml.Grid
{
    public class SfDataGrid : DataGrid
    {
        public SfDataGrid()
        {
            SelectionController = new GridSelectionController(this);
            CellEditEnding += (_, _) => CurrentCellEndEdit?.Invoke(this, new CurrentCellEndEditEventArgs());
        }

        public GridSelectionController SelectionController { get; }

        public event EventHandler<CurrentCellEndEditEventArgs>? CurrentCellEndEdit;

        public void ScrollInView(RowColumnIndex index)
        {
            if (index.RowIndex >= 0 && index.RowIndex < Items.Count)
            {
                ScrollIntoView(Items[index.RowIndex]);
            }
        }
    }

    public sealed class GridSelectionController
    {
        internal GridSelectionController(SfDataGrid grid)
        {
            CurrentCellManager = new CurrentCellManager(grid);
        }

        public CurrentCellManager CurrentCellManager { get; }
    }

    public sealed class CurrentCellManager
    {
        private readonly SfDataGrid _grid;

        internal CurrentCellManager(SfDataGrid grid)
        {
            _grid = grid;
        }

        /// <summary>Ends the open cell edit, committing it when <paramref name="canCommit"/> is true.</summary>
        public bool EndEdit(bool canCommit)
            => canCommit ? _grid.CommitEdit(DataGridEditingUnit.Row, true) : _grid.CancelEdit(DataGridEditingUnit.Row);
    }

    public sealed class CurrentCellEndEditEventArgs : EventArgs
    {
    }

    public readonly record struct RowColumnIndex(int RowIndex, int ColumnIndex);

    public static class GridIndexResolver
    {
        public static int ResolveToRowIndex(SfDataGrid grid, object record) => grid.Items.IndexOf(record);
    }
}
