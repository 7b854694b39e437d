/*
 * Code-behind for the Modbus master view; releasing the poll delay slider runs the view model's
 * poll command.
 */
using ModbusTool.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ModbusTool.Views
{
    /// <summary>
    /// Modbus master view.
    /// </summary>
    public partial class ModbusMasterView : UserControl
    {
        // Constructor.
        public ModbusMasterView()
        {
            InitializeComponent();
        }

        // Poll delay slider mouse up.
        private void Slider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ModbusMasterViewModel? vm = (this.DataContext as ModbusMasterViewModel);
            // Does nothing when the DataContext is not a ModbusMasterViewModel; otherwise passes
            // true as the command parameter.
            vm?.PollCommand.Execute(true);
        }
    }
}
