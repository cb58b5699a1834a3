using Weldania.Image;

namespace Weldania.Video.Subtitles
{
	/// <summary>
	/// Start and End are indices into the loudness array, so seconds come from multiplying by
	/// TimeStep.
	/// </summary>
	public class AudioSegment
	{
		//片段起始
		public int Start;

		//片段结束部。
		public int End;

		//时间步长
		public double TimeStep;

		//原始数据，要回填的内容
		//使用wav格式， pcm数据，单声道或者双声道，16位整数数据
		public byte[] Data;

		//起始和结束位置。
		public double StartSeconds
		{
			get { return Start * TimeStep; }
		}

		//转换成时间数据。
		public double EndSeconds
		{
			get { return End * TimeStep; }
		}
	}
}
