// Stand-in for NAudio's Windows-only WASAPI device enumeration and capture (NAudio.Wasapi), compiled
// only into the non-Windows builds. It offers one speaker and one microphone device; capturing from
// either "plays" the PCM of the WAV file named by the environment variable AUDIO_STANDIN_WAV (converted
// to the requested format and repeated), in real time, or silence when no file is named.
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NAudio.CoreAudioApi
{
	public enum DataFlow { Render, Capture, All }

	[Flags]
	public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

	public enum Role { Console, Multimedia, Communications }

	public class MMDevice
	{
		internal MMDevice(string id, string friendlyName, DataFlow dataFlow)
		{
			ID = id;
			FriendlyName = friendlyName;
			DataFlow = dataFlow;
		}

		public string ID { get; }
		public string FriendlyName { get; }
		public DataFlow DataFlow { get; }
		/// <summary>
		/// Every device reports Active here, whereas NAudio reads each device's real state.
		/// </summary>
		public DeviceState State => DeviceState.Active;
		public override string ToString() => FriendlyName;
	}

	public class MMDeviceEnumerator : IDisposable
	{
		private static readonly MMDevice[] Devices =
		{
			new("standin-speaker", "Stand-in speaker", DataFlow.Render),
			new("standin-microphone", "Stand-in microphone", DataFlow.Capture),
		};

		public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
			=> Devices.Where(d => (dataFlow == DataFlow.All || d.DataFlow == dataFlow) && (stateMask & d.State) != 0).ToList();

		/// <summary>
		/// The role is ignored here, unlike NAudio, which asks Windows for the default device of
		/// that role.
		/// </summary>
		public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
			=> Devices.First(d => d.DataFlow == dataFlow);

		public MMDevice GetDevice(string id) => Devices.First(d => d.ID == id);

		public void Dispose()
		{
		}
	}
}

namespace NAudio.Wave
{
	using NAudio.CoreAudioApi;

	public class WasapiCapture : IWaveIn
	{
		private const int ChunkMilliseconds = 100;
		private CancellationTokenSource? _cts;

		public WasapiCapture() : this(new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia))
		{
		}

		public WasapiCapture(MMDevice device)
		{
			Device = device;
		}

		public MMDevice Device { get; }
		public WaveFormat WaveFormat { get; set; } = new WaveFormat(48000, 16, 2);
		public event EventHandler<WaveInEventArgs>? DataAvailable;
		public event EventHandler<StoppedEventArgs>? RecordingStopped;

		public void StartRecording()
		{
			var pcm = LoadPcm(WaveFormat);
			var chunkSize = Math.Max(WaveFormat.BlockAlign, WaveFormat.AverageBytesPerSecond * ChunkMilliseconds / 1000 / WaveFormat.BlockAlign * WaveFormat.BlockAlign);
			var cts = _cts = new CancellationTokenSource();
			_ = Task.Run(async () =>
			{
				var position = 0;
				var chunk = new byte[chunkSize];
				while (!cts.IsCancellationRequested)
				{
					for (var i = 0; i < chunkSize; i++)
						chunk[i] = pcm.Length == 0 ? (byte)0 : pcm[(position + i) % pcm.Length];
					position = pcm.Length == 0 ? 0 : (position + chunkSize) % pcm.Length;
					DataAvailable?.Invoke(this, new WaveInEventArgs(chunk, chunkSize));
					try { await Task.Delay(ChunkMilliseconds, cts.Token); } catch (OperationCanceledException) { }
				}
				RecordingStopped?.Invoke(this, new StoppedEventArgs());
			});
		}

		public void StopRecording() => _cts?.Cancel();

		public void Dispose() => StopRecording();

		private static byte[] LoadPcm(WaveFormat format)
		{
			var path = Environment.GetEnvironmentVariable("AUDIO_STANDIN_WAV");
			if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
				return Array.Empty<byte>();

			using var reader = new WaveFileReader(path);
			ISampleProvider samples = reader.ToSampleProvider();
			if (samples.WaveFormat.Channels == 2 && format.Channels == 1)
				samples = samples.ToMono();
			else if (samples.WaveFormat.Channels == 1 && format.Channels == 2)
				samples = samples.ToStereo();
			if (samples.WaveFormat.SampleRate != format.SampleRate)
				samples = new WdlResamplingSampleProvider(samples, format.SampleRate);
			IWaveProvider output = format.BitsPerSample == 16 ? samples.ToWaveProvider16() : samples.ToWaveProvider();

			using var buffer = new MemoryStream();
			var block = new byte[format.AverageBytesPerSecond];
			int read;
			while ((read = output.Read(block, 0, block.Length)) > 0)
				buffer.Write(block, 0, read);
			return buffer.ToArray();
		}
	}

	public class WasapiLoopbackCapture : WasapiCapture
	{
		public WasapiLoopbackCapture() : this(new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
		{
		}

		public WasapiLoopbackCapture(MMDevice device) : base(device)
		{
		}
	}
}
