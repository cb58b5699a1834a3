/*
 * Finds stretches of sound in 16-bit PCM. Both public Handle overloads pin the samples and pass a
 * pointer, a sample count and a tenth-of-a-rate step to the private Handle. That method averages
 * normalized magnitudes per window, lets Split mark the runs above 0.006, and copies each run's
 * samples, widened by one window per side, into its Data. ShowPCM draws window levels and segment
 * edges.
 */
using System;
using System.Collections.Generic;
using Weldania.Image;

namespace Weldania.Video.Subtitles
{
	/// <summary>
	/// 在语音波形中检测有效信号
	/// </summary>
	public class EndPointDetector
	{
		/// <summary>
		/// 对准备好的pcm比特流进行端点检测，
		/// rate采样频率，并根据数据量计算每个数据的值
		/// 必须是16位整数
		/// </summary>
		/// <param name="data">byte[]类型的16位数据，多个字节构成一个数据值</param>
		/// <param name="rate">采样率</param>
		/// <returns>更新之后的数据，千万注意，时间轴上发生了几秒的偏移</returns>
		public unsafe List<AudioSegment> Handle(byte[] data, int rate)
		{
			//分析算法要求的采样数，需要考虑立体声问题
			int length = data.Length / 2;
			//分析的步长，每100毫秒，统计出平均音量值。
			int step = rate / 10;
			// The pointer is valid only inside this fixed block, so the private Handle finishes
			// copying every segment's bytes before it returns.
			fixed (byte* e = data) {
				short* p = (short*)e;
				return Handle(length, step, p);
			}
		}

		//同上，只是音频数据类型只允许16位整数，但是可以AddRange
		//16位整数有符号
		public unsafe List<AudioSegment> Handle(List<short> data, int rate)
		{
			short[] arr = data.ToArray();
			int length = arr.Length;
			int step = rate / 10;
			fixed (short* p = arr) {
				return Handle(length, step, p);
			}
		}

		/// <summary>
		/// Window i averages |sample|/32767 over samples i*step to i*step+step-1, so each level
		/// stays within 0 to 1; with step 1600 and length 48000, pcm has 31 entries and the last
		/// stays 0.
		/// </summary>
		private unsafe List<AudioSegment> Handle(int length, int step, short* p)
		{
			//存储每100毫秒的平均中采样样本的均值。
			var pcm = new double[length / step + 1];

			//16位整数的范围
			double maxInt16 = short.MaxValue;

			//每step样本数，求得平均绝对值。
			for (int i = 0; i < length; i++) {
				//平均绝对值。
				double d = Math.Abs((int)p[i]) / maxInt16;
				//对应的 point index
				int index = i / step;
				//每数值除以step, 保证某一步骤的大小差不超过1.
				pcm[index] += d / step;
			}

			//统计一下平均声音值，发现归一化后几乎都是0.007+/-0.006 -> 最小值已经到了0.0004002285
			//一般噪声高于0.006.以检测声音量存在为主。

			//平均
			double avg = 0;
			foreach (var n in pcm) {
				avg += n;
			}

			avg /= pcm.Length;

			//判定语音是字段。
			var segments = Split(pcm, 0.006, 0.1);

			//根据每个值回填时间。
			foreach (var segment in segments) {
				//这里有一段噪声空间。但是不特意考虑了。
				int st = (segment.Start - 1) * step;
				// Start 5, End 9 and step 1600 give inclusive samples 6400 to 16000, which is 9601
				// samples or 19202 bytes.
				int ed = (segment.End + 1) * step;

				// Clamping keeps a run at the first or last window inside the real samples.
				if (st < 0) {
					st = 0;
				}

				if (ed >= length) {
					ed = length - 1;
				}


				byte[] d = new byte[(ed - st + 1) * 2];

				fixed (byte* ptr = d) {
					//d 按照short 格式来理解。
					short* arr = (short*)ptr;
					for (var i = st; i <= ed; i++) {
						arr[i - st] = p[i];
					}
				}

				segment.Data = d;
			}

			return segments;
		}

		//构造音频片段。
		private List<AudioSegment> Split(double[] pcm, double threshold, double timeSpan)
		{
			var arr = new List<AudioSegment>();

			//片段的开始。
			AudioSegment head = null;
			// A run is kept only when End - Start > 1, so it needs at least three windows above
			// the threshold.
			for (var i = 0; i < pcm.Length; i++) {
				//大于门限值
				if (pcm[i] > threshold) {
					//头标记没有，就设计头标记
					if (head == null) {
						head = new AudioSegment();
						head.TimeStep = timeSpan;
						head.Start = i;
						head.End = i;
					}
					//头标记已存在，则更新尾部标记位置。
					else {
						head.End = i;
					}

					// A run still open when the loop ends is closed after it, like any other.
					continue;
				}

				//已经观察到声音了。
				if (head != null) {
					//如果段有足够的长度了，就保存这个字段
					if (head.End - head.Start > 1) {
						arr.Add(head);
					}

					//下一段落
					head = null;
				}
			}

			if (head != null && head.End - head.Start > 1) {
				arr.Add(head);
			}

			return arr;
		}

		/// <summary>
		/// Levels are drawn ten times larger, so 0.1 fills the 100-pixel height.
		/// </summary>
		private void ShowPCM(double[] pcm, List<AudioSegment> segments, double threshold)
		{
			int width = Math.Min(300, pcm.Length);
			ImageRgb24 image = new ImageRgb24(width, 100);
			image.Fill(Rgb24.BLACK);

			//显示门限阀值线，显示的是黄线。
			threshold = 100 - 10 * threshold * 100;
			image.DrawLine(new PointF(0, (float)threshold), new PointF(width - 1, (float)threshold), Rgb24.YELLOW);

			for (var i = 0; i < width; i++) {
				var h = 100 - 10 * pcm[i] * 100;
				for (var j = 0; j < 100; j++) {
					if (j > h) {
						image[j, i] = Rgb24.WHITE;
					}
				}
			}

			if (segments != null) {
				foreach (AudioSegment sg in segments) {
					for (var j = 0; j < 100; j++) {
						if (sg.Start < width) {
							if (image[j, sg.Start] == Rgb24.BLACK) {
								image[j, sg.Start] = Rgb24.RED;
							}
						}

						if (sg.End < width) {
							if (image[j, sg.End] == Rgb24.BLACK) {
								image[j, sg.End] = Rgb24.BLUE;
							}
						}
					}
				}
			}

			image.ShowDialog(null, true);
		}
	}
}
