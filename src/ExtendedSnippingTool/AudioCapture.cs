/*
 * Records system output through WASAPI loopback and/or the default microphone. Each device
 * callback fills its own BufferedWaveProvider. Both sources are normalized to 44.1 kHz stereo
 * float and fed into one MixingSampleProvider. A background pump thread compares a Stopwatch with
 * the frames already produced, pulls blocks of at least 50 ms from the mixer, converts them to
 * 16-bit little-endian PCM and queues them under a lock for Dequeue. Start must run first; Stop
 * ends the pump and flushes the remaining due frames, and Dispose also releases the devices.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ExtendedSnippingTool;

/// <summary>Welche Tonquellen aufgezeichnet werden sollen.</summary>
internal readonly record struct AudioOptions(bool SystemAudio, bool Microphone, float MicGain = 1f)
{
    /// <summary>
    /// When false, Start returns at once and no blocks are ever queued.
    /// </summary>
    public bool Any => SystemAudio || Microphone;
    /// <summary>Nichts ausgewählt → kein Ton.</summary>
    public static AudioOptions None => new(false, false, 1f);
}

/// <summary>
/// Nimmt System-Audio (WASAPI-Loopback) und/oder das Standard-Mikrofon auf,
/// resampelt beide auf 44,1 kHz / Stereo, mischt sie und stellt im festen Takt PCM-Blöcke
/// zum Abholen über <see cref="Dequeue"/> bereit.
/// Der Takt folgt einer eigenen Uhr ab dem Start der Aufnahme.
/// </summary>
internal sealed class AudioCapture : IDisposable
{
    public const int SampleRate = 44100, Channels = 2, BitsPerSample = 16;
    /// <summary>
    /// 2 channels × 2 bytes per 16-bit sample.
    /// </summary>
    public int BlockAlign => 4;                                  // 2 ch × 16 Bit
    public int AvgBytesPerSec => SampleRate * BlockAlign;         // 176.400 B/s

    readonly AudioOptions _opts;
    WasapiLoopbackCapture? _loopback;   // System-/Desktop-Audio
    WasapiCapture? _mic;                // Mikrofon

    BufferedWaveProvider? _loopBuffer, _micBuffer;
    ISampleProvider? _mixer;
    Thread? _pump;
    readonly Stopwatch _sw = new();
    readonly object _gate = new();
    readonly Queue<byte[]> _queue = new();
    volatile bool _running;
    /// <summary>
    /// Counts frames (one sample per channel), matching Elapsed × SampleRate in the pump's due-time
    /// arithmetic.
    /// </summary>
    long _samplesProduced;
    /// <summary>
    /// Reusable mixer read buffer, grown in Emit only when a larger block is requested.
    /// </summary>
    float[] _readBuffer = Array.Empty<float>();

    public AudioCapture(AudioOptions opts) => _opts = opts;

    public bool Enabled => _opts.Any;

    public void Start()
    {
        if (!_opts.Any) return;

        var sources = new List<ISampleProvider>();

        // ── System-Audio (Loopback des Standard-Render-Geräts) ─────────────
        if (_opts.SystemAudio)
        {
            try
            {
                _loopback = new WasapiLoopbackCapture();
                // Each buffer holds up to 5 s in the device's native format. With
                // DiscardOnBufferOverflow, incoming data is dropped instead of throwing when the
                // pump falls behind.
                _loopBuffer = new BufferedWaveProvider(_loopback.WaveFormat)
                {
                    DiscardOnBufferOverflow = true,
                    BufferDuration = TimeSpan.FromSeconds(5),
                };
                // Runs on the capture thread; the null-conditional tolerates the buffer having
                // been cleared after a setup failure.
                _loopback.DataAvailable += (_, e) => _loopBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
                sources.Add(Normalize(_loopBuffer.ToSampleProvider()));
            }
            catch
            {
                // A failed loopback setup is cleaned up and skipped, so the microphone alone can
                // still be recorded.
                try { _loopback?.Dispose(); } catch { }
                _loopback = null; _loopBuffer = null;
            }
        }

        // ── Mikrofon (Standard-Eingabegerät) ───────────────────────────────
        if (_opts.Microphone)
        {
            try
            {
                _mic = new WasapiCapture();                       // Standard-Eingabegerät
                _micBuffer = new BufferedWaveProvider(_mic.WaveFormat)
                {
                    DiscardOnBufferOverflow = true,
                    BufferDuration = TimeSpan.FromSeconds(5),
                };
                _mic.DataAvailable += (_, e) => _micBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
                ISampleProvider mic = Normalize(_micBuffer.ToSampleProvider());
                // Gain is applied after normalization and negative values become 0. Samples pushed
                // beyond ±1 are clipped later in Emit.
                mic = new VolumeSampleProvider(mic) { Volume = Math.Max(0f, _opts.MicGain) };
                sources.Add(mic);
            }
            catch
            {
                try { _mic?.Dispose(); } catch { }
                _mic = null; _micBuffer = null;
            }
        }

        // Reached when every requested source failed. _running stays false and _pump null, so a
        // later Stop returns immediately.
        if (sources.Count == 0) return;                 // kein Ton verfügbar

        // The mixer requires all inputs in this exact format, which is why each source went
        // through Normalize. ReadFully pads with silence, so output length follows the clock even
        // when devices deliver nothing.
        var mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels)) { ReadFully = true };
        foreach (var s in sources) mixer.AddMixerInput(s);
        _mixer = mixer;

        // The counter and clock are reset just before recording starts, so time zero is the start
        // of capture.
        _running = true; _samplesProduced = 0;
        _sw.Restart();
        // If a device fails to start, only the device is dropped. Its buffer stays in the mixer
        // and contributes silence.
        try { _loopback?.StartRecording(); } catch { try { _loopback?.Dispose(); } catch { } _loopback = null; }
        try { _mic?.StartRecording(); } catch { try { _mic?.Dispose(); } catch { } _mic = null; }

        _pump = new Thread(PumpLoop) { IsBackground = true, Name = "AudioCapture" };
        _pump.Start();
    }

    /// <summary>Auf 44,1 kHz-Stereo-float bringen.</summary>
    static ISampleProvider Normalize(ISampleProvider sp)
    {
        // Resampling comes first, then channel mapping: mono is duplicated to both sides, and
        // other channel counts are routed into two outputs.
        if (sp.WaveFormat.SampleRate != SampleRate)
            sp = new WdlResamplingSampleProvider(sp, SampleRate);
        if (sp.WaveFormat.Channels == 1)
            sp = new MonoToStereoSampleProvider(sp);
        else if (sp.WaveFormat.Channels != Channels)
            sp = new MultiplexingSampleProvider(new[] { sp }, Channels);
        return sp;
    }

    void PumpLoop()
    {
        // 44100 / 20 = 2205 frames, i.e. 50 ms per minimum block.
        int blockFrames = SampleRate / 20;   // 50 ms pro Audio-Block → ~20 Blöcke/s
        try
        {
            while (_running)
            {
                // Example: after 0.3 s, 13230 frames are due. With 11025 already produced, 2205
                // are owed, which is exactly one block.
                long owed = (long)(_sw.Elapsed.TotalSeconds * SampleRate) - _samplesProduced;
                if (owed >= blockFrames)
                {
                    // At most 44100 frames per emit. A larger backlog after a stall is worked off
                    // over the following iterations without sleeping.
                    long n = Math.Min(owed, SampleRate);   // höchstens 1 s je Block
                    Emit((int)n);
                    _samplesProduced += n;
                }
                else Thread.Sleep(10);
            }
        }
        catch { }
    }

    void Emit(int frames)
    {
        if (_mixer is null || frames <= 0) return;
        // The mixer counts interleaved samples, so frames are doubled for stereo.
        int n = frames * Channels;
        if (_readBuffer.Length < n) _readBuffer = new float[n];
        int read = _mixer.Read(_readBuffer, 0, n);
        if (read <= 0) return;
        // Two bytes per 16-bit sample.
        var bytes = new byte[read * 2];
        int j = 0;
        for (int i = 0; i < read; i++)
        {
            // Clamping before scaling prevents wraparound: 0.5 becomes 16383, and 1.2 is held at
            // 32767.
            short s = (short)(Math.Clamp(_readBuffer[i], -1f, 1f) * 32767f);
            // Low byte first, the little-endian order PCM WAV data uses.
            bytes[j++] = (byte)(s & 0xFF);
            bytes[j++] = (byte)((s >> 8) & 0xFF);
        }
        // The pump thread enqueues while the consumer dequeues, so both sides take the same lock.
        lock (_gate) _queue.Enqueue(bytes);
    }

    /// <summary>Nächsten aufbereiteten Audio-Block holen (FIFO), oder <c>null</c>.</summary>
    public byte[]? Dequeue()
    {
        // Non-blocking: callers poll and get null when no block is ready yet.
        lock (_gate) return _queue.Count > 0 ? _queue.Dequeue() : null;
    }

    /// <summary>Aufnahme beenden und die restlichen Samples nachholen.</summary>
    public void Stop()
    {
        // Makes repeated calls, including the one from Dispose, return early.
        if (!_running && _pump is null) return;
        _running = false;
        // The clock stops before the join so the final owed count below is fixed at the moment
        // Stop was called.
        _sw.Stop();
        // Waits at most 2 s for the pump to observe _running = false.
        _pump?.Join(2000);
        _pump = null;
        try { _loopback?.StopRecording(); } catch { }
        try { _mic?.StopRecording(); } catch { }

        // Letzte verbleibende Samples nachholen.
        try
        {
            // Whatever is still due since the last block is emitted as one final block of at most
            // one second.
            long owed = (long)(_sw.Elapsed.TotalSeconds * SampleRate) - _samplesProduced;
            if (owed > 0)
            {
                Emit((int)Math.Min(owed, SampleRate));
                _samplesProduced += owed;
            }
        }
        catch { }
    }

    public void Dispose()
    {
        // The queue is not cleared, so blocks produced before disposal can still be dequeued
        // afterwards.
        Stop();
        try { _loopback?.Dispose(); } catch { }
        try { _mic?.Dispose(); } catch { }
        _loopback = null; _mic = null;
    }
}
