using System;
using System.Collections.Generic;
using FFmpegSharp;

namespace Weldania.Video.Subtitles
{
	/// <summary>
	/// Same windowing for unsigned 8-bit samples, taken around 128 and normalized by 127, so silence
	/// gives levels near zero.
	/// </summary>
	public struct AudioSampleingU8
	{
		public unsafe void TakeSamples(AudioDecoderStream ads, List<float> samples, int samplingRate = 10)
		{
			//缓存大小，需要调试，非特定，似乎正在rate/5.
			var buff = new byte[ads.UncompressedBytesPerSecond];

			//均值计算
			int sampleCount = 0;
			//均值计算
			int sampleSum = 0;
			//均值计算
			int k = ads.SampleRate * ads.Channels / samplingRate;

			//采样计数器。
			// Counts the windows of the whole stream, as the buffer overload counts those of its
			// buffer.
			int c = 0;

			fixed (byte* pData = buff) {
				while (true) {
					//采样工作
					int count = ads.Read(buff, 0, buff.Length);

					//点指针
					byte* p = pData;

					//过滤掉采样内容
					count = count * 8 / ads.SampleSize;

					if (count == 0) {
						break;
					}

					//采样1/10 秒的内容
					for (int i = 0; i < count; i++) {
						// Unsigned 8-bit centres on 128, as in TakePCM.
						sampleSum += Math.Abs(*p - 128);
						sampleCount++;

						// Each window takes exactly k values, as in the buffer overload.
						if (sampleCount >= k) {
							samples.Add((float)sampleSum / (k * sbyte.MaxValue));

							sampleCount = 0;
							sampleSum = 0;

							c++;
						}

						p++;
					}
				}
			}

			//最后一次误差的处理。
			if (sampleCount > 0) {
				// The trailing partial window is divided by its own count.
				samples.Add((float)sampleSum / (sampleCount * sbyte.MaxValue));
				c++;
			}

			//如果没有采集足够样品，则需要补全。
			if (c < samplingRate) {
				// Only a stream shorter than samplingRate windows is padded, with zero levels after
				// its partial window, as the buffer overload pads a short buffer.
				for (var j = c; j < samplingRate; j++) {
					//没有声音就采样0.
					samples.Add(0);
				}
			}
		}

		public unsafe void TakeSamples(byte[] buff, List<float> samples, int sampleRate, int sampleSize, int channels, int samplingRate = 10)
		{
			//均值计算
			int sampleCount = 0;
			//均值计算
			int sampleSum = 0;
			//均值计算
			int k = sampleRate * channels / samplingRate;

			fixed (byte* pData = buff) {
				//整体数据
				int count = buff.Length;

				//采样计数器，将小于采集的1/10秒数据补全。
				int c = 0;
				//点指针
				byte* p = pData;

				//过滤掉采样内容
				count = count * 8 / sampleSize;

				//采样1/10 秒的内容
				for (int i = 0; i < count; i++) {
					sampleSum += Math.Abs(*p - 128);
					sampleCount++;

					// Windows close at exactly k values here.
					if (sampleCount >= k) {
						samples.Add((float)sampleSum / (k * sbyte.MaxValue));

						sampleCount = 0;
						sampleSum = 0;

						c++;
					}

					p++;
				}

				//如果没有采集足够样品，则需要补全。
				if (c < samplingRate) {
					// Padding repeats the partial sum over a full k.
					for (var j = c; j < samplingRate; j++) {
						//用剩余的累计值补全。
						samples.Add((float)sampleSum / (k * sbyte.MaxValue));
					}
				}
			}
		}

		public unsafe byte[] TakePCM(AudioDecoderStream ads, int sampleRate)
		{
			List<short> pcm = new List<short>();

			//缓存大小，需要调试，非特定，似乎正在rate/5.
			var buff = new byte[ads.UncompressedBytesPerSecond];

			short sh = 0;

			fixed (byte* pData = buff) {
				//采样工作
				int count;

				//是否是双声道。
				var segment = ads.Channels;

				while (true) {
					count = ads.Read(buff, 0, buff.Length);

					if (count <= 0) break;


					// Stepping by Channels bytes keeps the first channel of interleaved 8-bit
					// data.
					byte* arr = pData + count;
					byte* arr_d = pData;

					while (arr_d < arr) {
						// Unsigned 8-bit centres on 128; moved to signed and scaled to 16 bits.
						sh = (short)((*arr_d - 128) << 8);
						pcm.Add(sh);
						arr_d += segment;
					}
				}
			}

			//如果没有数据，则返回空位
			if (pcm.Count == 0) {
				return null;
			}

			var srcSampleRate = ads.SampleRate;

			//源采样率和目标采样率进行比
			var divide = (double)srcSampleRate / sampleRate;

			//提取指定采样率的伪pcm数据。
			//对这个数解析rate
			int len = (int)(pcm.Count * ((double)sampleRate / srcSampleRate));
			var output = new List<short>(len);
			for (var i = 0; i < len; i++) {
				//再次score进行均分共享。
				var index = (int)Math.Round(i * divide);
				if (index > pcm.Count - 1) {
					index = pcm.Count - 1;
				}

				output.Add(pcm[index]);
			}

			byte[] data = new byte[output.Count * 2];
			fixed (byte* buffer = data) {
				short* arr = (short*)buffer;
				for (var i = 0; i < output.Count; i++) {
					arr[i] = output[i];
				}
			}

			return data;
		}
	}
}
