using ModbusTool.Communication;
using ModbusTool.ViewModels;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace ModbusTool.Views
{
    /// <summary>
    /// Interaction logic for ConnectionBuilderWindow.xaml
    /// </summary>
    public partial class ConnectionBuilderWindow : Window
    {
        // original connections
        private readonly ConnectionBuilderViewModel mOrgBuilderViewModel;

        // Constructor.
        public ConnectionBuilderWindow(ConnectionBuilderViewModel connectionBuilder)
        {
            InitializeComponent();

            // The window edits a clone with a Connection of its own, so Cancel leaves
            // connectionBuilder unchanged.
            DataContext = connectionBuilder.Clone();
            mOrgBuilderViewModel = connectionBuilder;
        }

        // OK Button Click
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // OK hands the edited connection string to the original through Apply. Cancel only
            // closes.
            mOrgBuilderViewModel.Apply((ConnectionBuilderViewModel)DataContext);
            Close();
        }

        // Cancel Button Click
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
