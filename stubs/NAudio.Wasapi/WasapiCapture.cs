// Stand-in for the NAudio.Wasapi package off Windows, where there is no WASAPI: each capture device
// plays the WAV file named by its environment variable in real time through DataAvailable.
// Unset means no such device, so the constructor throws as on a PC without one.
using System.Diagnostics;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

/// <summary>The default microphone: plays the WAV named by NAUDIO_MICROPHONE_WAV.</summary>
public class WasapiCapture : IWaveIn
{
    readonly string _path;
    Thread? _thread;
    volatile bool _recording;

    public WasapiCapture() : this("NAUDIO_MICROPHONE_WAV") { }

    protected WasapiCapture(string variable)
    {
        _path = Environment.GetEnvironmentVariable(variable) is { Length: > 0 } path
            ? path
            : throw new InvalidOperationException($"No audio device: {variable} names no WAV file.");
        using var reader = new WaveFileReader(_path);
        WaveFormat = reader.WaveFormat;
    }

    public WaveFormat WaveFormat { get; set; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        _recording = true;
        _thread = new Thread(Play) { IsBackground = true, Name = "WasapiCapture" };
        _thread.Start();
    }

    public void StopRecording()
    {
        _recording = false;
        _thread?.Join();
        _thread = null;
    }

    public void Dispose() => StopRecording();

    void Play()
    {
        using var reader = new WaveFileReader(_path);
        var bytesPerSecond = reader.WaveFormat.AverageBytesPerSecond;
        // 10 ms blocks, whole sample frames each, as a device hands them on.
        var block = new byte[Math.Max(1, bytesPerSecond / 100 / reader.WaveFormat.BlockAlign) * reader.WaveFormat.BlockAlign];
        var clock = Stopwatch.StartNew();
        long delivered = 0;
        int read;
        while (_recording && (read = reader.Read(block, 0, block.Length)) > 0)
        {
            DataAvailable?.Invoke(this, new(block, read));
            delivered += read;
            // Waiting until the clock reaches the end of what was delivered keeps the file in real time.
            var ahead = delivered * 1000 / bytesPerSecond - clock.ElapsedMilliseconds;
            if (ahead > 0) Thread.Sleep((int)ahead);
        }
        RecordingStopped?.Invoke(this, new());
    }
}

/// <summary>The system audio (loopback of the default output): plays the WAV named by NAUDIO_LOOPBACK_WAV.</summary>
public class WasapiLoopbackCapture : WasapiCapture
{
    public WasapiLoopbackCapture() : base("NAUDIO_LOOPBACK_WAV") { }
}
