/*
 * Holds three little-endian bytes, V0 lowest; GetVal joins them into an int, sign-extending when
 * V2's top bit is set.
 */
namespace Weldania.Video.Subtitles
{
	//这种方案好似不咋地
	public struct Int24
	{
		public const int MaxValue = 8388608;
		public byte V0;
		public byte V1;
		public byte V2;

		public int GetVal()
		{
			if ((V2 & 0x80) != 0) {
				return unchecked((int)(0xff000000 | ((uint)V2 << 16) | ((uint)V1 << 8) | (uint)V0));
			}

			return unchecked((int)(((uint)V2 << 16) | ((uint)V1 << 8) | (uint)V0));
		}
	}
}
