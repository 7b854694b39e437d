/*
 * Holds one byte of a register block, read or written over Modbus, together with the value that
 * starts at that byte. SetData takes a block of register bytes, stores this item's byte and its
 * bit pattern, then decodes the value from the following RawDataSize bytes in each of the four
 * byte orders. It publishes the order chosen at construction as Value. GetData runs the other way,
 * encoding Value back into bytes in that same order. Every setter raises PropertyChanged only when
 * the value really changes, so bound views refresh without redundant events.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using ModbusTool.Properties;

namespace ModbusTool.Models
{
	public class DataItem : INotifyPropertyChanged
	{
		/// <summary>
		/// Byte order given as a four-digit code (1234, 4321, 3412 or 2143); any other code leaves
		/// Value untouched by SetData and GetData unreordered.
		/// </summary>
		private readonly int mValueByteOrder;

		private int?   mAddress;
		/// <summary>
		/// Scratch buffer sized once to RawDataSize, so it is empty for types GetDataSize does not
		/// know.
		/// </summary>
		private readonly byte[] mRawdata;
		private int    mByteAddress;
		private byte   mByteValue;
		private string mBitsValue;
		private bool   mIsNativeValue;
		private object mValue    ;
		private object mValue1234;
		private object mValue4321;
		private object mValue2143;
		private object mValue3412;
		
		public bool IsNativeValue
		{
			get => mIsNativeValue;
			set
			{
				if (value == mIsNativeValue) return;
				mIsNativeValue = value;
				OnPropertyChanged();
			}
		}

		public byte ByteValue
		{
			get => mByteValue;
			set
			{
				if (value == mByteValue) return;
				mByteValue = value;
				OnPropertyChanged();
			}
		}

		public string BitsValue
		{
			get => mBitsValue;
			set
			{
				if (value == mBitsValue) return;
				mBitsValue = value;
				OnPropertyChanged();
			}
		}

		public int ByteAddress
		{
			get => mByteAddress;
			set
			{
				if (value == mByteAddress) return;
				mByteAddress = value;
				OnPropertyChanged();
			}
		}

		public EDataType DataType { get; private set; }
		public int? Address
		{
			get => mAddress;
			// A null address passes this check, because a lifted comparison with null is false;
			// only negative numbers throw.
			set	{
				if (value < 0)
				{
					throw new ArgumentException("Value cannot smaller than 0");
				}
				mAddress = value;
			}
		}

		public int RawDataSize { get; }
		
		public object Value
		{
			get => mValue;
			set {
				// Equals compares boxed values by content, so setting the same number again raises
				// no event.
				if (Equals(value, mValue)) return;
				mValue = value;
				OnPropertyChanged();
			}
		}
		public object Value1234
		{
			get => mValue1234;
			set
			{
				if (Equals(value, mValue1234)) return;
				mValue1234 = value;
				OnPropertyChanged();
			}
		}
		public object Value4321
		{
			get => mValue4321;
			set
			{
				if (Equals(value, mValue4321)) return;
				mValue4321 = value;
				OnPropertyChanged();
			}
		}
		public object Value2143
		{
			get => mValue2143;
			set
			{
				if (Equals(value, mValue2143)) return;
				mValue2143 = value;
				OnPropertyChanged();
			}
		}
		public object Value3412
		{
			get => mValue3412;
			set
			{
				if (Equals(value, mValue3412)) return;
				mValue3412 = value;
				OnPropertyChanged();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public DataItem(EDataType dataType, int byteOrder)
		{
			DataType = dataType;
			// DataType must be assigned first, since GetDataSize reads it to pick the buffer size.
			RawDataSize = GetDataSize();
			mRawdata = new byte[RawDataSize];
			mValueByteOrder = byteOrder;
		}

		/// <summary>
		/// Returns the value width in bytes; unknown types give 0.
		/// </summary>
		public int GetDataSize()
		{
			switch (DataType)
			{
				case EDataType.Bit:
					return 1;
				case EDataType.Short:
					return 2;
				case EDataType.Integer:
					return 4;
				case EDataType.Float:
					return 4;
				case EDataType.Double:
					return 8;
				default:
					return 0;
			}
		}

		public void SetData(ushort startAddress, byte[] data, byte registerSize)
		{
			// Rescales the start to the byte address of the block's first byte, as Populate counts
			// ByteAddress. For example, start 10 with 16-bit registers gives byte 20.
			startAddress = (ushort)((startAddress * registerSize) / 8);
			
			// The offset of this item within the block must lie in [0, data.Length). For example,
			// ByteAddress 23 with a block starting at byte 20 reads data[3].
			if (ByteAddress - startAddress < data.Length)
			{
				if (ByteAddress - startAddress < 0)
				{
					return;
				}
				
				ByteValue    = data[ByteAddress - startAddress];
				BitsValue    = ByteToBitsString(ByteValue);

				// ByteValue and BitsValue are updated even when the full value would run past the
				// block end; only the multi-byte decoding is skipped. With 10 bytes from byte 20,
				// a float at byte 27 needs 27 + 4 − 20 = 11 > 10, so it stops here.
				if (ByteAddress + RawDataSize - startAddress > data.Length)
				{
					return;
				}

				Array.Copy(data, ByteAddress - startAddress, mRawdata, 0, mRawdata.Length);

				switch (DataType)
				{
					case EDataType.Float:
						// ToArray hands each conversion a fresh copy, so reordering never disturbs
						// mRawdata or the other decodings.
						Value1234 = BitConverter.ToSingle(mRawdata.ToArray(), 0);                                                           // 1 2 3 4
						Value4321 = BitConverter.ToSingle(mRawdata.ToArray().ByteOrder4321(), 0);                                           // 4 3 2 1
						Value3412 = BitConverter.ToSingle(mRawdata.ToArray().ByteOrder3412(), 0);                                           // 3 4 1 2
						Value2143 = BitConverter.ToSingle(mRawdata.ToArray().ByteOrder2143(), 0);                                           // 2 1 4 3
						break;
					case EDataType.Short:
						Value1234 = BitConverter.ToInt16(mRawdata.ToArray(), 0);                                                            // 1 2
						Value4321 = BitConverter.ToInt16(mRawdata.ToArray().Reverse().ToArray(), 0);                                        // 2 1
						Value3412 = BitConverter.ToInt16(mRawdata.ToArray(), 0);                                                            // 1 2
						Value2143 = BitConverter.ToInt16(mRawdata.ToArray().Reverse().ToArray(), 0);                                        // 2 1
						break;
					case EDataType.Double:
					{
						Value1234 = BitConverter.ToDouble(mRawdata.ToArray(), 0);                                                           // 1 2 3 4 5 6 7 8
						// Reversing all eight bytes gives the 8 7 6 5 4 3 2 1 order.
						Value4321 = BitConverter.ToDouble(mRawdata.ToArray().Reverse().ToArray(), 0);                                       // 8 7 6 5 4 3 2 1
						Value3412 = BitConverter.ToDouble(mRawdata.ToArray().ByteOrder2143()
							.ByteOrder2143(4).Reverse().ToArray(), 0);
						Value2143 = BitConverter.ToDouble(mRawdata.ToArray().ByteOrder2143()
							.ByteOrder2143(4), 0);                                                                                          // 2 1 4 3 6 5 8 7
						break;
					}
					case EDataType.Integer:
						Value1234 = BitConverter.ToInt32(mRawdata.ToArray(), 0);                                                            // 1 2 3 4
						Value4321 = BitConverter.ToInt32(mRawdata.ToArray().ByteOrder4321(), 0);                                            // 4 3 2 1
						Value3412 = BitConverter.ToInt32(mRawdata.ToArray().ByteOrder3412(), 0);                                            // 3 4 1 2
						Value2143 = BitConverter.ToInt32(mRawdata.ToArray().ByteOrder2143(), 0);                                            // 2 1 4 3
						break;
				}

				// Bit items reach this switch without any decoded value, so for them only
				// ByteValue and BitsValue change.
				switch (mValueByteOrder) 
				{
					case 1234:
						Value = Value1234;
						return;
					case 4321:
						Value = Value4321;
						return;
					case 3412:
						Value = Value3412;
						return;
					case 2143:
						Value = Value2143;
						return;
				}
			}
		}

		/// <summary>
		/// Unlike SetData, the start address is not rescaled, so ByteAddress is used directly as an
		/// index into the coil array.
		/// </summary>
		public void SetCoilData(ushort startAddress, bool[] data)
		{
			if (ByteAddress - startAddress < data.Length)
			{
				if (ByteAddress - startAddress < 0)
				{
					return;
				}

				Value = data[ByteAddress - startAddress];
			}
		}

		/// <summary>
		/// Convert accepts any convertible Value, such as a numeric string typed by the user; text
		/// that does not parse throws. Bit and unknown types return an empty array.
		/// </summary>
		public byte[] GetData()
		{
			switch (DataType)
			{
				case EDataType.Float:
				{
					byte[] bytes = BitConverter.GetBytes(Convert.ToSingle(Value));

					switch (mValueByteOrder)
					{
						case 1234: break;
						case 4321: bytes.ByteOrder4321(); break;
						case 3412: bytes.ByteOrder3412(); break;
						case 2143: bytes.ByteOrder2143(); break;
					}
					return bytes;
				}
				case EDataType.Short:
				{
					byte[] bytes = BitConverter.GetBytes(Convert.ToInt16(Value));

					// As in SetData, 3412 keeps the two bytes as 1234 does, and 4321 and 2143
					// reverse them.
					switch (mValueByteOrder)
					{
						case 1234: break;
						case 4321: Array.Reverse(bytes, 0, 2); break;
						case 3412: break;
						case 2143: Array.Reverse(bytes, 0, 2); break;
					}
					return bytes;
				}
				case EDataType.Double:
				{
					byte[] bytes = BitConverter.GetBytes(Convert.ToDouble(Value));

					switch (mValueByteOrder)
					{
						case 1234: break;
						case 4321: Array.Reverse(bytes, 0, 8); break;
						case 3412:
						{
							bytes.ByteOrder2143();
							bytes.ByteOrder2143(4);
							Array.Reverse(bytes, 0, 8);
							break;
						}
						case 2143:
						{
							bytes.ByteOrder2143();
							bytes.ByteOrder2143(4);
							break;
						}
					}
					return bytes;
				}
				case EDataType.Integer:
				{
					byte[] bytes = BitConverter.GetBytes(Convert.ToInt32(Value));

					switch (mValueByteOrder)
					{
						case 1234: break;
						case 4321: bytes.ByteOrder4321(); break;
						case 3412: bytes.ByteOrder3412(); break;
						case 2143: bytes.ByteOrder2143(); break;
					}
					return bytes;
				}
			}
			return Array.Empty<byte>();
		}

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Formats a byte as two 4-bit groups, for example 0xA5 gives "1010 0101".
		/// </summary>
		private string ByteToBitsString(byte byteIn)
		{
			string highNibble = Convert.ToString(byteIn >> 4, 2).PadLeft(4, '0');
			string lowNibble = Convert.ToString(byteIn & 0xf, 2).PadLeft(4, '0');
			return highNibble + " " + lowNibble;
		}

		public override string ToString()
		{
			// The "Native" suffix marks items where a value starts.
			return mIsNativeValue
				? $"Addr: {Address} Val: {Value} {DataType} Raw addr: {ByteAddress} BVal: {ByteValue} Native"
				: $"Addr: {Address} Val: {Value} {DataType} Raw addr: {ByteAddress} BVal: {ByteValue}";
		}
	}
}
