using System;
using System.Collections.Generic;
using FFmpegSharp;
using Weldania.Utils;
using Weldania.Image;

namespace Weldania.Video.Subtitles.Hidden
{
	/// <summary>
	/// 音频采样处理器
	/// </summary>
	public struct __AudioSampling
	{
		//采样10次， 指定返回长度的音频采样值：0.0~1.0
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

			// Any sample size is read as its top 16 bits, so levels are magnitudes over 32767.
			int bytes = ads.SampleSize / 8;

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
						sampleSum += Math.Abs((int)Top16(p, bytes));
						sampleCount++;

						// Each window takes exactly k values, as in the buffer overload.
						if (sampleCount >= k) {
							samples.Add((float)sampleSum / (k * short.MaxValue));

							sampleCount = 0;
							sampleSum = 0;

							c++;
						}

						p += bytes;
					}
				}
			}

			//最后一次误差的处理。
			if (sampleCount > 0) {
				// The trailing partial window is divided by its own count.
				samples.Add((float)sampleSum / (sampleCount * short.MaxValue));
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

		/// <summary>
		/// 采样10次个数据，需要全部样品
		/// </summary>
		public unsafe void TakeSamples(byte[] buff, List<float> samples, int sampleRate, int sampleSize, int channels, int samplingRate = 10)
		{
			//均值计算
			int sampleCount = 0;
			//均值计算
			int sampleSum = 0;
			//均值计算
			int k = sampleRate * channels / samplingRate;
			int bytes = sampleSize / 8;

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
					sampleSum += Math.Abs((int)Top16(p, bytes));
					sampleCount++;

					// Windows close at exactly k values here.
					if (sampleCount >= k) {
						samples.Add((float)sampleSum / (k * short.MaxValue));

						sampleCount = 0;
						sampleSum = 0;

						c++;
					}

					p += bytes;
				}

				//如果没有采集足够样品，则需要补全。
				if (c < samplingRate) {
					// Padding repeats the partial sum divided by a full k.
					for (var j = c; j < samplingRate; j++) {
						//用剩余的累计值补全。
						samples.Add((float)sampleSum / (k * short.MaxValue));
					}
				}
			}
		}

		//读取指定的采样率的伪pcm数据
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
				int bytes = ads.SampleSize / 8;
				var segment = ads.Channels * bytes;

				while (true) {
					count = ads.Read(buff, 0, buff.Length);

					if (count <= 0) break;


					// The pointer steps over a whole frame of Channels samples, keeping the first.
					byte* arr = pData + count;
					byte* arr_d = pData;

					while (arr_d < arr) {
						sh = Top16(arr_d, bytes);
						pcm.Add(sh);
						arr_d += segment;
					}
				}
			}

			//如果没有数据，则返回空位
			if (pcm.Count == 0) {
				// An empty stream returns null.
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

		/// <summary>
		/// The top 16 bits of a little-endian sample of the given bytes; 8-bit samples centre on 128.
		/// </summary>
		private static unsafe short Top16(byte* sample, int bytes)
		{
			return bytes == 1 ? (short)((*sample - 128) << 8) : (short)(sample[bytes - 1] << 8 | sample[bytes - 2]);
		}
	}
}
