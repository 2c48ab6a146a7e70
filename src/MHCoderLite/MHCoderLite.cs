namespace MHCoderLite
{
	public class MHCoderLite
	{
		/// <summary>
		/// Length of an MD2 block and digest; an image file carries its digest in its second-to-last block.
		/// </summary>
		public const int BLOCK_SIZE = 16;

		/// <summary>
		/// The image sizes the program recognises, in bytes, one per image kind:
		/// 0 p900; 1, 3, 4 and 6 p400; 2 NM2460; 5 p2400.
		/// </summary>
		public static readonly int[] MAX_DATA_SIZE = new int[] { 2048, 2304, 2560, 2816, 3072, 3328, 3584 };
	}
}
