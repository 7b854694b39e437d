/*
 * Main window binds to a new MainViewModel, sends log output to its rich text box and disposes the
 * view model on closing. The text box keeps following new lines only while the user stays scrolled
 * to the bottom.
 */
using ModbusTool.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ModbusTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainViewModel MainViewModel { get; private set; }

        public MainWindow()
        {
            InitializeComponent();
            MainViewModel = new MainViewModel();
            DataContext = MainViewModel;

            // Needs InitializeComponent first, which creates TextBox.
            Log.InitWpfLogger(TextBox);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            MainViewModel.Dispose();
        }

        private void OnButtonPinClick(object sender, RoutedEventArgs e)
        {
            Topmost = ((ToggleButton)sender).IsChecked.GetValueOrDefault();
        }

        private void TextBox_OnTextChanged(object sender, RoutedEventArgs e)
        {
            var textBox = sender as RichTextBox;
            if (textBox == null)
            {
                return;
            }

            // Offset 300 plus viewport 200 equals extent 500, so it follows; offset 100 keeps the
            // user's position.
            if (textBox.VerticalOffset+textBox.ViewportHeight==textBox.ExtentHeight|| textBox.ExtentHeight<textBox.ViewportHeight)
            {
                textBox.ScrollToEnd();
            }
        }
    }
}
