// Stand-in for UnityEngine.Networking's web requests: file:// URIs only, with a PCM WAV decoder for audio clips.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
	public partial class UnityWebRequest : IDisposable
	{
		public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
		readonly string url;
		/// <summary>
		/// timeout is never read in this stub, while Unity aborts a request that runs longer than
		/// this many seconds.
		/// </summary>
		public int timeout;
		public Result result { get; private set; }
		public string error { get; private set; }
		public DownloadHandler downloadHandler { get; }

		internal UnityWebRequest(string url, DownloadHandler handler)
		{
			this.url = url;
			downloadHandler = handler;
		}
		public void Dispose() { }

		// The file is read and decoded at once; the operation reports done, so a coroutine resumes on the next frame.
		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			try
			{
				var uri = new Uri(url);
				if (!uri.IsFile) Fail(Result.ConnectionError, "Cannot connect to destination host");
				else if (!File.Exists(uri.LocalPath)) Fail(Result.ConnectionError, "Cannot connect to destination host");
				else
				{
					error = downloadHandler.Receive(File.ReadAllBytes(uri.LocalPath));
					result = error == null ? Result.Success : Result.DataProcessingError;
				}
			}
			catch (UriFormatException)
			{
				Fail(Result.ConnectionError, "Cannot resolve destination host");
			}
			return new UnityWebRequestAsyncOperation { isDone = true };
		}
		void Fail(Result r, string message)
		{
			result = r;
			error = message;
		}
	}

	public partial class UnityWebRequestAsyncOperation : AsyncOperation { }

	public partial class DownloadHandler
	{
		internal virtual string Receive(byte[] bytes) => null;
	}

	public partial class DownloadHandlerAudioClip : DownloadHandler
	{
		readonly AudioType type;
		AudioClip clip;
		/// <summary>
		/// streamAudio is never read here; the clip is always decoded whole, as if streaming were
		/// off.
		/// </summary>
		public bool streamAudio;
		public DownloadHandlerAudioClip(string uri, AudioType audioType) => type = audioType;
		public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;

		internal override string Receive(byte[] bytes)
		{
			if (type != AudioType.WAV && type != AudioType.UNKNOWN) return "Error: Cannot create FMOD::Sound instance for clip (FMOD error: Unsupported file or audio format. )";
			clip = ReadWav(bytes);
			return clip ? null : "Error: Cannot create FMOD::Sound instance for clip (FMOD error: Unsupported file or audio format. )";
		}

		// RIFF/WAVE with PCM 8/16/24/32-bit integer or 32-bit float samples; anything else gives null.
		static AudioClip ReadWav(byte[] b)
		{
			if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
			int format = 0, channels = 0, rate = 0, bits = 0;
			for (int at = 12; at + 8 <= b.Length;)
			{
				string id = Encoding.ASCII.GetString(b, at, 4);
				int size = BitConverter.ToInt32(b, at + 4), body = at + 8;
				if (size < 0 || body + size > b.Length) size = b.Length - body;
				if (id == "fmt " && size >= 16)
				{
					format = BitConverter.ToUInt16(b, body);
					channels = BitConverter.ToUInt16(b, body + 2);
					rate = BitConverter.ToInt32(b, body + 4);
					bits = BitConverter.ToUInt16(b, body + 14);
					if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
				}
				else if (id == "data")
				{
					int width = bits / 8;
					if (channels <= 0 || rate <= 0 || !(format == 1 && width >= 1 && width <= 4 || format == 3 && bits == 32)) return null;
					int frames = size / (width * channels);
					if (frames == 0) return null;
					var samples = new float[frames * channels];
					for (int i = 0; i < samples.Length; i++)
					{
						int p = body + i * width;
						samples[i] = format == 3 ? BitConverter.ToSingle(b, p)
							: width == 1 ? (b[p] - 128) / 128f
							: width == 2 ? BitConverter.ToInt16(b, p) / 32768f
							: width == 3 ? (b[p] | b[p + 1] << 8 | (sbyte)b[p + 2] << 16) / 8388608f
							: BitConverter.ToInt32(b, p) / 2147483648f;
					}
					var clip = AudioClip.Create("", frames, channels, rate, false);
					clip.SetData(samples, 0);
					return clip;
				}
				at = body + size + (size & 1);
			}
			return null;
		}
	}

	public static partial class UnityWebRequestMultimedia
	{
		public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
	}
}
