using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PelbeTec.App.Services;
using PelbeTec.App.ViewModels;
using PelbeTec.Core.Models;

namespace PelbeTec.App.Views
{
    public partial class TestStructureEditorWindow : Window
    {
        public TestStructureEditorWindow()
        {
            InitializeComponent();
            // DataContext is read at event time, not captured here, because the parameterless
            // constructor runs before the other constructor assigns the view model.
            Opened += (_, _) =>
            {
                // Toasts are attached on Opened rather than in the constructor, so they bind to a
                // window that is already shown.
                ToastService.AttachTo(this);
                (DataContext as TestStructureEditorViewModel)?.HandleWindowOpened();
            };
            Closed += (_, _) =>
            {
                (DataContext as TestStructureEditorViewModel)?.HandleWindowClosed();
            };
        }

        public TestStructureEditorWindow(TestStructureEditorViewModel vm)
            : this()
        {
            DataContext = vm;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void OnGridCellEditEnded(object sender, DataGridCellEditEndedEventArgs e)
        {
            if (DataContext is TestStructureEditorViewModel vm)
            {
                // Revalidation runs after each committed cell edit, because grid edits change the
                // model without going through a view model command.
                vm.RefreshValidation();
            }
        }

        // ---- Helper para localizar el VM desde handlers de botones ----
        private TestStructureEditorViewModel? Vm => DataContext as TestStructureEditorViewModel;

        // ---- Handlers Subir / Bajar / Eliminar para Estructura ----
        private void OnSectionRowUp(object sender, RoutedEventArgs e)
        {
            var vm = Vm;
            // The button's DataContext is the grid row item; a click from anything other than a
            // StructureDetail row is ignored.
            var row = (sender as Control)?.DataContext as StructureDetail;
            if (vm is null || row is null) return;

            // The command acts on the selected row rather than a parameter, so the clicked row
            // must become SelectedDetail before the command runs; otherwise a different,
            // previously selected section would move.
            vm.SelectedDetail = row;
            vm.MoveDetailUpCommand.Execute(null);
        }

        private void OnSectionRowDown(object sender, RoutedEventArgs e)
        {
            var vm = Vm;
            var row = (sender as Control)?.DataContext as StructureDetail;
            if (vm is null || row is null) return;

            vm.SelectedDetail = row;
            vm.MoveDetailDownCommand.Execute(null);
        }

        private void OnSectionRowRemove(object sender, RoutedEventArgs e)
        {
            var vm = Vm;
            var row = (sender as Control)?.DataContext as StructureDetail;
            if (vm is null || row is null) return;

            vm.SelectedDetail = row;
            // Unlike the other row commands, this passes the window itself as the command
            // parameter.
            vm.RemoveDetailCommand.Execute(this);
        }

        // ---- Handlers Subir / Bajar / Eliminar para Asignaciones ----
        private void OnAllocationRowUp(object sender, RoutedEventArgs e)
        {
            var vm = Vm;
            var row = (sender as Control)?.DataContext as AllocationRow;
            if (vm is null || row is null) return;

            // As with sections, the clicked row must be selected before the command runs, since
            // the command works on SelectedAllocation.
            vm.SelectedAllocation = row;
            vm.MoveAllocationUpCommand.Execute(null);
        }

        private void OnAllocationRowDown(object sender, RoutedEventArgs e)
        {
            var vm = Vm;
            var row = (sender as Control)?.DataContext as AllocationRow;
            if (vm is null || row is null) return;

            vm.SelectedAllocation = row;
            vm.MoveAllocationDownCommand.Execute(null);
        }

        private void OnAllocationRowRemove(object sender, RoutedEventArgs e)
        {
            var vm = Vm;
            var row = (sender as Control)?.DataContext as AllocationRow;
            if (vm is null || row is null) return;

            vm.SelectedAllocation = row;
            vm.RemoveAllocationCommand.Execute(null);
        }
    }
}
