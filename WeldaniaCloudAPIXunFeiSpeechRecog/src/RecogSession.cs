/*
 * Sends 16 kHz, 16-bit PCM audio to the XunFei speech service through the native msc library and
 * returns the recognized text. The constructor builds a config string from an app id, and Login
 * passes it to MSPLogin. Recog opens a session and writes the audio in chunks from the pinned
 * caller array, appending any text returned between writes. It then marks the audio finished and
 * polls for the remaining text before ending the session.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Weldania.CloudAPI.XunFei.SpeechRecog
{
	public class RecogSession
	{
		public const string DllPath = "msc.dll";
		private string _config;
		/// <summary>
		/// Passed unchanged to QISRSessionBegin on every Recog call.
		/// </summary>
		private string _recogParams = "sub=iat,auf=audio/L16;rate=16000,aue=speex-wb,ent=sms16k,rst=plain,rse=gb2312";

		[DllImport(DllPath, EntryPoint = "QISRSessionBegin")]
		public static extern unsafe byte* QISRSessionBegin([MarshalAs(UnmanagedType.LPStr)] string grammarList, [MarshalAs(UnmanagedType.LPStr)] string recogParams, int* errorCode);
		[DllImport(DllPath, EntryPoint = "QISRAudioWrite")]
		public static extern unsafe int QISRAudioWrite(byte* sessionID, byte* waveData, uint waveLen, int audioStatus, int* epStatus, int* recogStatus);
		[DllImport(DllPath, EntryPoint = "QISRGetResult")]
		public static extern unsafe byte* QISRGetResult(byte* sessionID, int* rsltStatus, int waitTime, int* errorCode);
		[DllImport(DllPath, EntryPoint = "QISRSessionEnd")]
		public static extern unsafe int QISRSessionEnd(byte* sessionID, byte* hints);
		[DllImport(DllPath, EntryPoint = "MSPLogin")]
		public static extern unsafe int MSPLogin(byte* usr, byte* pwd, [MarshalAs(UnmanagedType.LPStr)]string recogParams);
		[DllImport(DllPath, EntryPoint = "MSPLogout")]
		public static extern int MSPLogout();

		public RecogSession(string appId)
		{
			_config = "appid = " + appId + ", work_dir =   .  ";
		}

		public unsafe void Login()
		{
			// Both user and password pointers are null, and any nonzero return becomes an
			// exception.
			int res = MSPLogin(null, null, _config);

			if (res != 0)
			{
				throw new Exception("登录讯飞云失败，错误码:" + res);
			}
		}

		/// <summary>
		/// 通知讯飞云注销
		/// </summary>
		public void Logout()
		{
			MSPLogout();
		}

		/// <summary>
		/// 语音识别
		/// </summary>
		/// <param name="pcmData">16k,16bit采样的PCM音频数据.</param>
		/// <returns>识别结果</returns>
		public unsafe string Recog(byte[] pcmData)
		{
			byte* sessionId = null;

			string result = string.Empty;

			//识别的音频状态
			int waveStatus = (int)AudioSampleStatus.MSP_AUDIO_SAMPLE_CONTINUE;

			//识别的端点状态
			int epStatus = 0;

			//识别的结果状态
			int recogStatus = 0;

			long waveDataPos = 0; //识别的音频数据buffer起始位置
			long audioCount = 0; //识别的音频较大小

			//错误码
			int errorCode = 10;

			//开始一次语音识别
			sessionId = QISRSessionBegin(null, _recogParams, &errorCode);

			audioCount = pcmData.Length;

			unsafe
			{
				fixed (byte* p = pcmData)
				{
					//判断音频是否已经结束
					while (true)
					{
						// At 16 kHz and 16 bits, 6400 bytes is 200 ms of audio. For 20000 bytes
						// the writes are 6400 (FIRST), then 6400, then the final 7200, because
						// 7200 is below 12800. The next pass has zero bytes left and exits.
						uint writeAudioCount = 6400;

						waveStatus = (int)AudioSampleStatus.MSP_AUDIO_SAMPLE_CONTINUE;

						//剩余音频不足两块时，一次全部写入
						if (audioCount < 6400 * 2)
						{
							writeAudioCount = (uint)audioCount;
						}

						// Only the first pass has offset zero, so only one chunk is flagged FIRST.
						if (waveDataPos == 0)
						{
							waveStatus = (int)AudioSampleStatus.MSP_AUDIO_SAMPLE_FIRST;//表示第一块音频数据
						}

						int ret;
						//写音频
						if (writeAudioCount > 0)
						{
							ret = QISRAudioWrite(sessionId, p + waveDataPos, writeAudioCount, waveStatus, &epStatus, &recogStatus);

							if (ret != 0)
							{
								break;
							}
						}
						else
						{
							// Reached once all audio is written; an empty array reaches it on the
							// first pass.
							break;
						}

						//换算数据位置及长度
						waveDataPos += writeAudioCount;

						audioCount -= writeAudioCount;

						//已有识别结果时取出
						if (recogStatus == 0)
						{
							byte* rslt;

							rslt = QISRGetResult(sessionId, &recogStatus, 0, &errorCode);

							if (rslt != null)
							{
								string r = System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)rslt);
								if (r != null)
								{
									result = result + r;
								}
							}
						}

						//检测到语音结束
						if (epStatus == 3)
						{
							break;
						}

						//等待150ms后继续写入
						System.Threading.Thread.Sleep(150);
					}
				}
			}

			//写入done的状态，告诉服务器音频已经写完

			QISRAudioWrite(sessionId, null, 0, (int)AudioSampleStatus.MSP_AUDIO_SAMPLE_LAST, &epStatus, &recogStatus);

			// errorCode starts at 10, so if the session call leaves it nonzero, this loop is
			// skipped.
			while (recogStatus != 5 && errorCode == 0)
			{
				//获取最后结果
				byte* rslt = QISRGetResult(sessionId, &recogStatus, 0, &errorCode);
				if (rslt != null)
				{
					string r = Marshal.PtrToStringAnsi((IntPtr)rslt) ?? string.Empty;
					result += r;
				}
				Thread.Sleep(150);
			}

			//业务结束
			QISRSessionEnd(sessionId, null);

			return result;

		}

		public string Recog(string waveFilePath)
		{
			// The whole file's bytes are passed as PCM without being parsed.
			byte[] data = File.ReadAllBytes(waveFilePath);
			return Recog(data);
		}
	}
}
