namespace Weldania.CloudAPI.XunFei.SpeechRecog
{
	/// <summary>
	/// 音频状态
	/// </summary>
	public enum AudioSampleStatus : int
	{
		/// <summary>
		/// 初始化
		/// </summary>
		MSP_AUDIO_SAMPLE_INIT = 0x00,

		/// <summary>
		/// 第一块
		/// </summary>
		MSP_AUDIO_SAMPLE_FIRST = 0x01,

		/// <summary>
		/// 继续
		/// </summary>
		MSP_AUDIO_SAMPLE_CONTINUE = 0x02,

		/// <summary>
		/// 最后一块
		/// </summary>
		MSP_AUDIO_SAMPLE_LAST = 0x04
	}

	/// <summary>
	/// 文语转换flag
	/// </summary>
	public enum TTSFlag : int
	{
		/// <summary>
		/// 后面还有数据
		/// </summary>
		MSP_TTS_FLAG_STILL_HAVE_DATA = 0x01,

		/// <summary>
		/// 数据到末尾
		/// </summary>
		MSP_TTS_FLAG_DATA_END = 0x02,

		/// <summary>
		/// 被用户标记取消
		/// </summary>
		MSP_TTS_FLAG_CMD_CANCELED = 0x04
	}
}
