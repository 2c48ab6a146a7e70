namespace MHCoderLite
{
	/// <summary>
	/// CRC-16/XMODEM (polynomial 0x1021, most significant bit first) of the bytes added since Value was set.
	/// </summary>
	public class CRC16
	{
		public ushort Value { get; set; }

		public void AddValue(byte data)
		{
			Value ^= (ushort)(data << 8);
			for (int bit = 0; bit < 8; bit++)
			{
				Value = (0 != (Value & 0x8000)) ? (ushort)((Value << 1) ^ 0x1021) : (ushort)(Value << 1);
			}
		}
	}
}
