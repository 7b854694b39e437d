/*
 * Root view model for the main window: it creates the Modbus master view model, sets a window
 * title carrying the executing assembly's version, and passes disposal on to the master view
 * model.
 */
using ModbusTool.Communication;
using ModbusTool.License;
using System;

namespace ModbusTool.ViewModels
{
    public class MainViewModel : ViewModelBase, IDisposable
    {
        // Modbus master viewmodel.
        public ModbusMasterViewModel ModbusMasterViewModel { get; set; }

        // Title.
        private string mTitle;
        public string Title
        {
            get => mTitle;
            set
            {
                // No equality check, so every assignment raises a change notification.
                mTitle = value;
                OnPropertyChanged("Title");
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public MainViewModel()
        {
            this.ModbusMasterViewModel = new ModbusMasterViewModel();

            // startup title.
            Title = $"ModbusTool (V{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version})";
            
        }

        // Dispose.
        public void Dispose()
        {
            this.ModbusMasterViewModel.Dispose();
        }
    }
}
