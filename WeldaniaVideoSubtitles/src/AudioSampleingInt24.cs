using System;
using System.Collections.Generic;
using FFmpegSharp;

namespace Weldania.Video.Subtitles
{
	/// <summary>
	/// Same windowing as the 16-bit version, reading three-byte samples and normalizing by 8388608.
	/// </summary>
	public struct AudioSampleingInt24
	{
		public unsafe void TakeSamples(AudioDecoderStream ads, List<float> samples, int samplingRate = 10)
		{
			//缓存大小，需要调试，非特定，似乎正在rate/5.
			var buff = new byte[ads.UncompressedBytesPerSecond];

			//均值计算
			int sampleCount = 0;
			//均值计算
			long sampleSum = 0;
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
					Int24* p = (Int24*)pData;

					//过滤掉采样内容
					count = count * 8 / ads.SampleSize;

					if (count == 0) {
						break;
					}

					//采样1/10 秒的内容
					for (int i = 0; i < count; i++) {
						sampleSum += Math.Abs(p->GetVal());
						sampleCount++;

						// Each window takes exactly k values, as in the buffer overload.
						if (sampleCount >= k) {
							samples.Add((float)sampleSum / ((float)k * Int24.MaxValue));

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
				// The final partial window is divided by its own count.
				samples.Add((float)sampleSum / ((float)sampleCount * Int24.MaxValue));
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
			long sampleSum = 0;
			//均值计算
			int k = sampleRate * channels / samplingRate;

			fixed (byte* pData = buff) {
				//整体数据
				int count = buff.Length;

				//采样计数器，将小于采集的1/10秒数据补全。
				int c = 0;
				//点指针
				Int24* p = (Int24*)pData;

				//过滤掉采样内容
				count = count * 8 / sampleSize;

				//采样1/10 秒的内容
				for (int i = 0; i < count; i++) {
					sampleSum += Math.Abs(p->GetVal());
					sampleCount++;

					// Windows close at exactly k values in this overload.
					if (sampleCount >= k) {
						samples.Add((float)sampleSum / ((float)k * Int24.MaxValue));

						sampleCount = 0;
						sampleSum = 0;

						c++;
					}

					p++;
				}

				//如果没有采集足够样品，则需要补全。
				if (c < samplingRate) {
					// Padding repeats the current partial sum over a full k.
					for (var j = c; j < samplingRate; j++) {
						//用剩余的累计值补全。
						samples.Add((float)sampleSum / ((float)k * Int24.MaxValue));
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


					// The walk moves by Channels three-byte values per step, keeping the first
					// channel.
					Int24* arr = (Int24*)(pData + count);
					Int24* arr_d = (Int24*)pData;

					while (arr_d < arr) {
						// The top 16 of the 24 bits give the 16-bit PCM value.
						sh = (short)(arr_d->GetVal() >> 8);
						pcm.Add(sh);
						arr_d += segment;
					}
				}
			}

			//如果没有数据，则返回空位
			if (pcm.Count == 0) {
				// Null signals that nothing was decoded.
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
