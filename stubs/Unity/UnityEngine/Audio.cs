// Stand-in for Unity audio: clips holding their samples, and sources that record what they play (nothing is heard);
// a playing source's time advances with the frame loop.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum AudioType { UNKNOWN, MPEG, OGGVORBIS, WAV }
	public enum AudioRolloffMode { Logarithmic, Linear, Custom }
	public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

	public partial class AudioClip : Object
	{
		float[] data;
		public int samples { get; private set; }
		public int channels { get; private set; }
		public int frequency { get; private set; }
		public float length => (float)samples / frequency;
		public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
		{
			if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency of a created clip must be larger than 0.");
			return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
		}
		// Both wrap around the end of the clip, as Unity does.
		public bool SetData(float[] data, int offsetSamples)
		{
			for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
			return true;
		}
		public bool GetData(float[] data, int offsetSamples)
		{
			for (int i = 0; i < data.Length; i++) data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
			return true;
		}
	}

	public partial class AudioSource : Behaviour
	{
		static readonly List<AudioSource> sounding = new List<AudioSource>();
		static AudioSource() => Engine.Ticking += Advance;
		AudioClip current;
		float position;
		[NonSerialized] bool playing;
		[NonSerialized] readonly List<float> oneShots = new List<float>();
		public float volume = 1;
		public float pitch = 1;
		public bool loop;
		public bool playOnAwake = true;
		public float spatialBlend;
		public float dopplerLevel = 1;
		public AudioRolloffMode rolloffMode;
		public float minDistance = 1;
		public float maxDistance = 500;
		public int priority = 128;
		public Audio.AudioMixerGroup outputAudioMixerGroup;

		public AudioClip clip
		{
			get => current;
			set
			{
				if (ReferenceEquals(value, current)) return;
				playing = false;
				position = 0;
				current = value;
			}
		}
		public float time
		{
			get => position;
			set => position = current ? Math.Max(0, Math.Min(value, current.length)) : 0;
		}
		public bool isPlaying => playing || oneShots.Count > 0;

		public void Play()
		{
			// A missing clip or a disabled source is silently ignored here, while Unity logs a
			// warning when asked to play a disabled audio source.
			if (!current || !isActiveAndEnabled) return;
			if (position >= current.length) position = 0;
			playing = true;
			if (!sounding.Contains(this)) sounding.Add(this);
		}
		public void Stop()
		{
			playing = false;
			position = 0;
			oneShots.Clear();
		}
		/// <summary>
		/// volumeScale is ignored in this stub, which plays nothing; Unity mixes the one-shot in at
		/// that volume.
		/// </summary>
		public void PlayOneShot(AudioClip clip, float volumeScale)
		{
			if (!clip || !isActiveAndEnabled) return;
			oneShots.Add(clip.length);
			if (!sounding.Contains(this)) sounding.Add(this);
		}

		internal override void OnLive(bool on)
		{
			if (!on) Stop();
			else if (playOnAwake) Play();
		}

		static void Advance(float dt)
		{
			foreach (var s in sounding.ToArray())
			{
				float step = dt * Math.Abs(s.pitch);
				for (int i = s.oneShots.Count - 1; i >= 0; i--)
					if ((s.oneShots[i] -= step) <= 0) s.oneShots.RemoveAt(i);
				if (s.playing && s.current)
				{
					s.position += step;
					if (s.position >= s.current.length)
					{
						if (s.loop) s.position %= s.current.length;
						else s.Stop();
					}
				}
				if (!s || !s.isPlaying) sounding.Remove(s);
			}
		}
	}
}

namespace UnityEngine.Audio
{
	public partial class AudioMixerGroup : Object { }
}
