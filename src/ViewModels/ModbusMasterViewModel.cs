/*
 * Holds the settings of one Modbus master read or write block, checks the values typed into them,
 * and runs the connection that serves the block. Each property setter that touches the block
 * writes into the one CommBlockConfiguration inside mConfiguration and refills DataItems from
 * StartAddress, RegisterLength, SelectedDataType, SelectedRegSize and the builder's byte order. A
 * connect makes a new CommManager over that same configuration and DataItems, and its events copy
 * counters, errors and state back into bound properties. The constructor loads saved settings and
 * must set the function before the register length. Dispose writes the current values back to the
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using ModbusTool.Communication;
using ModbusTool.License;
using ModbusTool.Models;
using ModbusTool.Views;
using Application = System.Windows.Application;

namespace ModbusTool.ViewModels
{
	public class ModbusMasterViewModel : ViewModelBase, IDisposable
	{
		#region members

		private string mStartAddress;
		/// <summary>
		/// The one configuration shared with ConnectionBuilder and with every CommManager made on
		/// connect, so edits made in the builder reach the next connection.
		/// </summary>
		private readonly CommunicationConfiguration mConfiguration;
		private CommManager mCommManager;
		private string mRegisterLength;
		private string mDeviceAddress;

		private ICommand mConnectCommand;
		private ICommand mDisconnectCommand;
		private ICommand mPollCommand;
		private ICommand mConnectionBuilderCommand;
		/// <summary>
		/// The only block in mConfiguration.CommBlocks. Setters write their values into it as
		/// strings.
		/// </summary>
		private readonly CommBlockConfiguration mCommBlockConfiguration;
		private DataItemList mDataItems;

		private List<EDataType> mDataTypes;
		private EDataType mSelectedDataType;
		private List<byte> mRegisterSizes;
		private byte mSelectedRegSize;

		private int mTxCount;
		private int mRxCount;
		private int mErrCount;
		private string mLastErrorMessage;
		private bool mHasCommError;

		private EConnectionState mConnectionState;

		private ModbusFunction mSelectedModbusFunction;
		private int mPollRate;

		private bool mRegisterMode;
		private bool mViewNativeOnly;
		private bool mCanViewNative;
		private bool mShowAllOrderValues;
		private bool mCanShowAllOrderValues;
		private bool mShowLog;
		private bool mInReadMode;
		
		private bool mCanChangeRegisterLength;

		public bool ViewNativeOnly
		{
			get => mViewNativeOnly;
			set
			{
				if (value == mViewNativeOnly) return;
				mViewNativeOnly = value;
				OnPropertyChanged();
			}
		}
		public bool CanViewNative
		{
			get => mCanViewNative;
			set
			{
				if (value == mCanViewNative) return;
				mCanViewNative = value;
				OnPropertyChanged();
			}
		}
		public bool ShowAllOrderValues
		{
			get => mShowAllOrderValues;
			set
			{
				if (value == mShowAllOrderValues) return;
				mShowAllOrderValues = value;
				OnPropertyChanged();
			}
		}

		public bool CanShowAllOrderValues
		{
			get => mCanShowAllOrderValues;
			set
			{
				if (value == mCanShowAllOrderValues) return;
				mCanShowAllOrderValues = value;
				OnPropertyChanged();
			}
		}
		public bool ShowLog
		{
			get => mShowLog;
			set
			{
				if (value == mShowLog) return;
				mShowLog = value;
				OnPropertyChanged();
			}
		}

		public bool RegisterMode
		{
			get => mRegisterMode;
			set
			{
				if (value == mRegisterMode) return;
				mRegisterMode = value;
				OnPropertyChanged();
			}
		}

		public int PollRate
		{
			get => mPollRate;
			set
			{
				if (value == mPollRate) return;
				mPollRate = value;
				OnPropertyChanged();
				// The poll rate is copied into the block without any range check.
				if (mCommBlockConfiguration != null) mCommBlockConfiguration.PollRate = value;
			}
		}
		public string DeviceAddress
		{
			get => mDeviceAddress;
			set
			{
				if (value == mDeviceAddress) return;
				// Text that is not an integer in 0..247 is dropped: the field keeps its old value
				// and no change notification is raised.
				if (!IsValueInRange(value, 0, 247)) return;

				mDeviceAddress = value;
				OnPropertyChanged();
				if (mCommBlockConfiguration != null) mCommBlockConfiguration.DeviceAddress = value;
			}
		}
		public string StartAddress
		{
			get => mStartAddress;
			set
			{
				if (value == mStartAddress) return;
				// The same check as DeviceAddress, here over the full 0..65535 register address
				// range.
				if (!IsValueInRange(value, 0, ushort.MaxValue)) return;

				mStartAddress = value;
				OnPropertyChanged();
				if (mCommBlockConfiguration == null) return;

				mCommBlockConfiguration.StartAddress = value;
				DataItems.Populate(StartAddress,RegisterLength,SelectedDataType, SelectedRegSize, ConnectionBuilder.SelectedByteOrder);
			}
		}
		public string RegisterLength
		{
			get => mRegisterLength;
			set
			{
				if (value == mRegisterLength) return;
				// The bound uses integer division by the current size: 2000/16 = 125, 2000/32 =
				// 62, 2000/8 = 250. The saved register size must therefore be in place before a
				// saved length is checked against it.
				if (!IsValueInRange(value, 0, 2000 / SelectedRegSize)) return;

				mRegisterLength = value;
				OnPropertyChanged();
				if (mCommBlockConfiguration == null) return;

				// The block stores the value from CalculateBlockLength, which combines the count,
				// the register size and the function code, not the raw count typed in.
				mCommBlockConfiguration.Length = ModbusMasterController.CalculateBlockLength(Convert.ToInt16(mRegisterLength), SelectedRegSize, SelectedModbusFunction.Function).ToString();
				DataItems.Populate(StartAddress,RegisterLength,SelectedDataType, SelectedRegSize, ConnectionBuilder.SelectedByteOrder);
			}
		}

		public byte SelectedRegSize
		{
			get => mSelectedRegSize;
			set
			{
				if (value == mSelectedRegSize) return;
				mSelectedRegSize = value;
				OnPropertyChanged();
				if (mCommBlockConfiguration == null) return;

				// Example: a length of 100 at size 16, switched to 32, gives a bound of 62.
				// RegisterLength becomes "62", and its setter recomputes Length and refills the
				// items; the lines below then do this again with the final values.
				mCommBlockConfiguration.RegisterSize = SelectedRegSize;
				// A count the smaller size does not allow is cut to its upper bound.
				if (Convert.ToInt16(mRegisterLength) > 2000 / SelectedRegSize) RegisterLength = (2000 / SelectedRegSize).ToString();
				mCommBlockConfiguration.Length = ModbusMasterController.CalculateBlockLength(Convert.ToInt16(mRegisterLength),SelectedRegSize, SelectedModbusFunction.Function).ToString();
				DataItems.Populate(StartAddress,RegisterLength,SelectedDataType, SelectedRegSize, ConnectionBuilder.SelectedByteOrder);
			}
		}
		public EDataType SelectedDataType
		{
			get => mSelectedDataType;
			set
			{
				if (value == mSelectedDataType) return;
				mSelectedDataType = value;
				OnPropertyChanged();
				if (mCommBlockConfiguration == null) return;

				// The data type only changes how the items are decoded, so the block length stays
				// as it is.
				DataItems.Populate( StartAddress,RegisterLength,SelectedDataType, SelectedRegSize,ConnectionBuilder.SelectedByteOrder);
			}
		}
		
		public ModbusFunction SelectedModbusFunction
		{
			get => mSelectedModbusFunction;
			set
			{
				if (Equals(value, mSelectedModbusFunction)) return;

				mSelectedModbusFunction = value;
				OnPropertyChanged();
				// A null function leaves every dependent flag and the block unchanged.
				if (mSelectedModbusFunction == null) return;

				// Coil functions force 8-bit Bit items. Register functions move off 8-bit and Bit
				// to 16-bit Short, but keep any other size and type the user chose.
				RegisterMode = !mSelectedModbusFunction.IsCoilFunction;
				if (RegisterMode)
				{
					if (SelectedRegSize == 8) SelectedRegSize = 16;
					if(SelectedDataType == EDataType.Bit) SelectedDataType = EDataType.Short;
				}
				else
				{
					SelectedRegSize = 8;
					SelectedDataType = EDataType.Bit;
					ViewNativeOnly = true;
					ShowAllOrderValues = false;
				}

				InReadMode = !mSelectedModbusFunction.IsWriteFunction;

				// Write and coil functions show native values only and hide the byte-order
				// variants. Register reads enable both choices again but leave the current
				// selections as they are.
				if (mSelectedModbusFunction.IsWriteFunction || mSelectedModbusFunction.IsCoilFunction)
				{
					CanViewNative = false;
					ViewNativeOnly = true;
					ShowAllOrderValues = false;
					CanShowAllOrderValues = false;
				}
				else
				{
					CanViewNative = true;
					CanShowAllOrderValues = true;
				}

				// Single-write functions fix the count at 1. The value goes through the
				// RegisterLength setter, so the block length is recomputed.
				if (mSelectedModbusFunction.IsSingleWriteFunction)
				{
					RegisterLength = "1";
					CanChangeRegisterLength = false;
				}
				else
				{
					CanChangeRegisterLength = true;
				}
				
				if (mCommBlockConfiguration == null) return;

				mCommBlockConfiguration.Function = mSelectedModbusFunction.Function.ToString();
				// The block length depends on the function code, so it is computed again whenever
				// the function changes.
				mCommBlockConfiguration.Length = ModbusMasterController
					.CalculateBlockLength(Convert.ToInt16(mRegisterLength), SelectedRegSize, SelectedModbusFunction.Function).ToString();
			}
		}

		public bool CanChangeRegisterLength
		{
			get => mCanChangeRegisterLength;
			set
			{
				if (value == mCanChangeRegisterLength) return;
				mCanChangeRegisterLength = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// A new list is built on each read: serial connections get every function, and other
		/// connection types leave out code 8. Views must be told after the connection type changes.
		/// </summary>
		public List<ModbusFunction> ModbusFunctions
		{
			get
			{
				return ConnectionBuilder.Connection.ConnectionType == EConnectionType.Serial ? 
						ModbusMasterController.ModbusFunctions : ModbusMasterController.ModbusFunctions.Where(f => f.Function != 8).ToList();
			}
		}
		public DataItemList DataItems
		{
			get => mDataItems;
			set
			{
				if (Equals(value, mDataItems)) return;
				mDataItems = value;
				OnPropertyChanged();
			}
		}
		public List<byte> RegisterSizes
		{
			get => mRegisterSizes;
			set
			{
				if (Equals(value, mRegisterSizes)) return;
				mRegisterSizes = value;
				OnPropertyChanged();
			}
		}
		public List<EDataType> DataTypes
		{
			get => mDataTypes;
			set
			{
				if (Equals(value, mDataTypes)) return;
				mDataTypes = value;
				OnPropertyChanged();
			}

		}
		public int TxCount
		{
			get => mTxCount;
			set
			{
				if (value == mTxCount) return;
				mTxCount = value;
				OnPropertyChanged();
			}
		}
		public int RxCount
		{
			get => mRxCount;
			set
			{
				if (value == mRxCount) return;
				mRxCount = value;
				OnPropertyChanged();
			}
		}
		public int ErrCount
		{
			get => mErrCount;
			set
			{
				if (value == mErrCount) return;
				mErrCount = value;
				OnPropertyChanged();
			}
		}

		public string LastErrorMessage
		{
			get => mLastErrorMessage;
			set
			{
				if (value == mLastErrorMessage) return;
				mLastErrorMessage = value;
				// HasCommError follows the message: a null or empty message clears it.
				HasCommError = !string.IsNullOrEmpty(mLastErrorMessage);
				OnPropertyChanged();
			}
		}
		public bool HasCommError
		{
			get => mHasCommError;
			set
			{
				if (value == mHasCommError) return;
				mHasCommError = value;
				OnPropertyChanged();
			}
		}

		public bool InReadMode
		{
			get => mInReadMode;
			set
			{
				if (value == mInReadMode) return;
				mInReadMode = value;
				OnPropertyChanged();
			}
		}
		public EConnectionState ConnectionState
		{
			get => mConnectionState;
			set
			{
				if (value == mConnectionState) return;
				mConnectionState = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Each command is created on first access and then cached, so the SetExecuteState casts
		/// below act on the same instances the view is bound to.
		/// </summary>
		public ICommand ConnectCommand => mConnectCommand ?? (mConnectCommand = new CommandHandler(OnConnectCmd, true));
		public ICommand DisconnectCommand => mDisconnectCommand ?? (mDisconnectCommand = new CommandHandler(OnDisconnectCmd, false));
		public ICommand PollCommand => mPollCommand ?? (mPollCommand = new CommandHandler(OnPollCommand, true));
		public ICommand ConnectionBuilderCommand => mConnectionBuilderCommand ?? (mConnectionBuilderCommand = new CommandHandler(OnConnectionBuilderCommand, true));

		public ConnectionBuilderViewModel ConnectionBuilder { get; private set; }

		#endregion members

		#region constructor/destructor

		public ModbusMasterViewModel()
		{
			// Saved settings are read once here and serve only as initial values.
			var settings = new ModbusToolSettings();
			settings.Load();

			DataItems = new DataItemList();

			mConfiguration = new CommunicationConfiguration()
			                 {
			                     Connection = settings.ConnectionSettings
			                 };
			ConnectionBuilder = new ConnectionBuilderViewModel(mConfiguration);
			
			mConfiguration.Protocol = EProtocol.ModbusMaster;
			mConfiguration.TimeOut = 1000;
			
			mCommBlockConfiguration = new CommBlockConfiguration()
			                          {
			                              Function = "03"
			                          };
			// The block is registered before any setter runs, so the null checks in the setters
			// pass from here on.
			mConfiguration.CommBlocks.Add(mCommBlockConfiguration);


			mRegisterSizes = new List<byte>
			                 {
			                     16, 32
			                 };
			// The size and the data type are set on the fields directly, so no notification or
			// refill happens yet.
			mSelectedRegSize = 16;
			
			mDataTypes = new List<EDataType>
			             {
			                 EDataType.Double, EDataType.Float, EDataType.Integer, EDataType.Short
			             };
			mSelectedDataType = settings.SelectedDataType;

			// These go through the setters, so saved values out of range are dropped and the
			// fields stay null.
			DeviceAddress = settings.SelectedDeviceAddress;
			StartAddress = settings.SelectedStartAddress;

			ConnectionState = EConnectionState.Idle;

			// The function is set before the register length because that setter reads
			// SelectedModbusFunction to compute the block length. Function code 3 stands in if the
			// saved code is not offered for the current connection type.
			SelectedModbusFunction = ModbusFunctions.FirstOrDefault(f => f.Function == settings.SelectedModbusFunctionCode)
				?? ModbusFunctions.FirstOrDefault(f => f.Function == 3);
			// The saved length is checked against the size set so far: 16, or 8 if the function
			// chosen above works on coils.
			RegisterLength = settings.SelectedRegisterLength;
			SelectedRegSize = settings.SelectedRegSize;
			PollRate = settings.SelectedPollRate;
			ViewNativeOnly = settings.SelectedViewNative;
			ShowAllOrderValues = settings.SelectedShowAllOrderValues;

			//start license thread to make sure license didn't expire
			System.Threading.Tasks.Task.Factory.StartNew(LicenseThread);
		}
		/// <summary>
		/// Runs on a pool thread. While the key is invalid, it disconnects and shows a modal
		/// license window on the UI thread; Invoke waits until the window closes. It then sleeps
		/// 6000*100 = 600000 ms before checking again. Once the key is valid the loop ends and no
		/// further checks are made.
		/// </summary>
		private void LicenseThread()
		{
			var license = new License.License();
			while (!license.IsKeyValid())
			{
				Application.Current.Dispatcher?.Invoke((() =>
				                                        {
				                                            DisconnectCommand.Execute(null);
				                                            var licenseView = new LicenseView();
				                                            licenseView.Topmost = true;
				                                            licenseView.ShowDialog();
				                                        }));
				System.Threading.Thread.Sleep(6000 * 100);
			}
		}

		#endregion constructor/destructor

		#region private methods
		private void OnConnectCmd(object parameter)
		{
			// The counters start from zero because the new manager starts its own counts from
			// zero.
			TxCount = 0;
			RxCount = 0;
			ErrCount = 0;
			LastErrorMessage = string.Empty;

			// A fresh manager is made on each connect, after the last one is stopped: a TCP link
			// that dropped on its own goes on reconnecting. The handlers copy its counters rather
			// than counting here, so the shown numbers always equal the manager's.
			mCommManager?.Stop();
			mCommManager = new CommManager(mConfiguration, DataItems);
			mCommManager.TxSend += (sender, args) => TxCount = mCommManager.TxCount;
			mCommManager.RxReceived += (sender, args) =>
			{
				// A good reply clears any earlier error text, which also clears HasCommError.
				LastErrorMessage = string.Empty;
				RxCount = mCommManager.RxCount;
			};
			mCommManager.ErrorOccurred += (sender, args) =>
			{
				ErrCount = mCommManager.ErrCount;
				LastErrorMessage = mCommManager.LastErrorMessage;
			};

			mCommManager.ConnectionStateChanged += (sender, args) =>
			{
				ConnectionState = mCommManager.ConnectionState;
				// A link that drops by itself turns Connect back on and Disconnect off, just as
				// the Disconnect command does.
				if (mCommManager.ConnectionState == EConnectionState.Disconnected)
				{
					((CommandHandler)ConnectCommand).SetExecuteState(true);
					((CommandHandler)DisconnectCommand).SetExecuteState(false);
				}
			};

			((CommandHandler)ConnectCommand).SetExecuteState(false);
			((CommandHandler)DisconnectCommand).SetExecuteState(true);

			// Start runs only after every handler is attached, so the first events are not missed.
			mCommManager.Start();
		}

		private void OnDisconnectCmd(object parameter)
		{
			// This does nothing if there has never been a connection. The stopped manager is kept,
			// so Poll still reaches it.
			if (mCommManager == null) return;

			mCommManager.Stop();
			
			((CommandHandler)ConnectCommand).SetExecuteState(true);
			((CommandHandler)DisconnectCommand).SetExecuteState(false);

			LastErrorMessage = string.Empty;
		}
		private void OnPollCommand(object obj)
		{
			// Poll does nothing until the first connect.
			if (mCommManager == null) return;
			mCommManager.Poll();
		}
		private void OnConnectionBuilderCommand(object obj)
		{
			// The window is modal, so the code below runs only after the builder is closed.
			var view = new ConnectionBuilderWindow(ConnectionBuilder);
			view.ShowDialog();

			// The connection type may have changed, which changes the offered functions.
			OnPropertyChanged(nameof(ModbusFunctions));

			if (SelectedModbusFunction == null)
			{
				SelectedModbusFunction = ModbusFunctions.FirstOrDefault(f =>f.Function == 3);
			}

			// The items are refilled because the byte order may have changed in the builder. The
			// link is then dropped so that the next connect uses the new settings.
			DataItems.Populate(StartAddress, RegisterLength, SelectedDataType, SelectedRegSize, ConnectionBuilder.SelectedByteOrder);
			OnDisconnectCmd(null);
		}

		private bool IsValueInRange(object value, int min, int max)
		{
			int result;
			// The value is turned into text and parsed. Empty, non-numeric or overflowing text
			// fails. Both bounds are inclusive, so with 0..247, "247" passes and "248" fails.
			if (int.TryParse(value.ToString(), out result))
			{
				if (result >= min && result <= max)
				{
					return true;
				}
			}
			return false;
		}

		#endregion

		#region Dispose, etc..

		public void Dispose()
		{
			var settings = new ModbusToolSettings();
			// Save reads the current property values from this view model.
			settings.Save(this);
		}
		#endregion
	}
}
