/*
 * Keeps the per-byte DataItems of one register block in a bindable collection. Populate builds the
 * items; the other methods fan received data out to every item, or gather the native items back
 * into a write buffer.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;

namespace ModbusTool.Models
{
	public class DataItemList : ObservableCollection<DataItem>
	{
		public void SetData(ushort startAddress, byte[] data, byte registerSize)
		{
			try
			{
				// An exception from one item is logged and stops the loop, so later items keep
				// their old values.
				foreach (var dataItem in this)
				{
					dataItem.SetData(startAddress, data, registerSize);
				}
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex.Message);
			}
		}

		public void SetCoilData(ushort startAddress, bool[] data)
		{
			try
			{
				foreach (var dataItem in this)
				{
					dataItem.SetCoilData(startAddress, data);
				}
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex.Message);
			}
		}

		public byte[] GetNativeData(ushort startAddress, ushort length, byte registerSize)
		{
			int bytesPerRegister = registerSize / 8;

			// For example, length 10 with 16-bit registers gives a 20-byte buffer.
			byte[] dataOut = new byte[length * bytesPerRegister];

			try
			{
				foreach (var dataItem in this)
				{
					// Get only native values
					if (dataItem.IsNativeValue)
					{
						byte[] bytes = dataItem.GetData();

						// With start 100 and 16-bit registers, a float at address 104 lands at
						// offset (104 − 100) × 2 = 8, allowed because 8 ≤ 20 − 4.
						if (bytes != null && (Convert.ToInt32(dataItem.Address) - startAddress >= 0) && ((Convert.ToInt32(dataItem.Address) - startAddress) * bytesPerRegister <= dataOut.Length - bytes.Length))
						{
							Array.Copy(bytes, 0, dataOut, (Convert.ToInt32(dataItem.Address) * bytesPerRegister) - (startAddress * bytesPerRegister), bytes.Length);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// A value that does not convert fails the whole write, rather than sending zeros
				// in its place.
				Debug.WriteLine(ex.Message);
				throw new IOException(ex.Message, ex);
			}

			return dataOut;
		}

		public bool[] GetCoilData(ushort startAddress, ushort length)
		{
			bool[] dataOut = new bool[length];

			try
			{
				foreach (var dataItem in this)
				{
					// Get only native values
					if (dataItem.IsNativeValue)
					{
						// Values map as follows: null gives false; "True" or "False" parse as
						// such; "0" gives false; anything else, such as "1", gives true. Errors
						// are logged and leave the rest of the array false.
						if ((Convert.ToInt32(dataItem.Address) - startAddress >= 0) && ((Convert.ToInt32(dataItem.Address) - startAddress) <= dataOut.Length - 1))
						{
							if (dataItem.Value == null)
							{
								dataOut[Convert.ToInt32(dataItem.Address) - startAddress] = false;
							}
							else if (dataItem.Value != null && bool.TryParse(dataItem.Value.ToString(), out bool bVal))
							{
								dataOut[Convert.ToInt32(dataItem.Address) - startAddress] = bVal;
							}
							else
							{
								if (!string.IsNullOrEmpty(dataItem.Value.ToString()) && dataItem.Value.ToString() == "0")
								{
									dataOut[Convert.ToInt32(dataItem.Address) - startAddress] = false;
								}
								else
								{
									dataOut[Convert.ToInt32(dataItem.Address) - startAddress] = true;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex.Message);
			}

			return dataOut;
		}

		public void Populate(string startAddress, string registerLength, EDataType dataType, byte registerSize, int byteOrder)
		{
			Clear();

			int nativeByteLength = 1;

			switch (dataType)
			{
				case EDataType.Bit:
					nativeByteLength = 1;
					break;
				case EDataType.Short:
					nativeByteLength = 2;
					break;
				case EDataType.Integer:
					nativeByteLength = 4;
					break;
				case EDataType.Float:
					nativeByteLength = 4;
					break;
				case EDataType.Double:
					nativeByteLength = 8;
					break;
			}

			// Convert.ToUInt16 throws on non-numeric text, outside any try, so callers see the
			// error.
			int startAddressOffset = Convert.ToUInt16(startAddress) * (registerSize / 8);

			for (int counter = startAddressOffset; counter < startAddressOffset + (Convert.ToUInt16(registerLength) * (registerSize / 8)); counter++)
			{
				DataItem dataItem = new DataItem(dataType, byteOrder);
				dataItem.ByteAddress = counter;

				// Alignment is taken on the absolute byte address. For example, start "10", length
				// "4", 16-bit registers and Float give bytes 20 to 27, with native items at 20 and
				// 24, which get addresses 10 and 12.
				dataItem.IsNativeValue = (counter % nativeByteLength) == 0;

				if (dataItem.IsNativeValue)
				{
					dataItem.Address = counter / (registerSize / 8);
				}

				Add(dataItem);
			}
		}
	}
}
