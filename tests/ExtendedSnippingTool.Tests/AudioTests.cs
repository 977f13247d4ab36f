/*
 * Tests the audio in recordings. The constructor writes two WAV tones and names them in the
 * environment variables that WasapiCapture and WasapiLoopbackCapture read; Dispose clears those
 * variables. Tests record either through the tray menu or through a ScreenRecorder directly. Avi
 * then parses the file to check the audio stream's format, its sample count and its peak level,
 * and that missing devices leave a video-only file.
 */
using System.IO;
using NAudio.Wave;

namespace ExtendedSnippingTool.Tests;

public class AudioTests : TempSettings
{
    const string MicrophoneVariable = "NAUDIO_MICROPHONE_WAV", LoopbackVariable = "NAUDIO_LOOPBACK_WAV";

    public AudioTests()
    {
        // Two-second 440 Hz tones at a tenth of full scale, in the formats devices commonly give.
        Environment.SetEnvironmentVariable(MicrophoneVariable, Tone("mic.wav", new WaveFormat(48000, 16, 1)));
        Environment.SetEnvironmentVariable(LoopbackVariable, Tone("loopback.wav", new WaveFormat(44100, 16, 2)));
    }

    string Tone(string name, WaveFormat format)
    {
        var path = Path.Combine(ConfigHome, name);
        using var writer = new WaveFileWriter(path, format);
        // SampleRate × 2 frames make two seconds. Each frame writes the same sample once per
        // channel, e.g. 88200 frames of two samples each for the loopback tone.
        for (var i = 0; i < format.SampleRate * 2; i++)
            for (var channel = 0; channel < format.Channels; channel++)
                writer.WriteSample(0.1f * (float)Math.Sin(2 * Math.PI * 440 * i / format.SampleRate));
        return path;
    }

    public override void Dispose()
    {
        // Cleared so that later tests see no devices unless they set the variables again.
        Environment.SetEnvironmentVariable(MicrophoneVariable, null);
        Environment.SetEnvironmentVariable(LoopbackVariable, null);
        base.Dispose();
    }

    [Fact]
    public void Menu_toggles_are_saved_and_put_both_sources_into_the_recording()
    {
        // A zero delay makes Record start at once rather than on a timer, so the 800 ms sleep
        // falls inside the recording.
        File.WriteAllText(SettingsFile(), """{ "RecordDelaySeconds": 0, "MicGain": 1 }""");
        using var tray = new TrayContext();

        Item(tray, "System audio").PerformClick();
        Item(tray, "Microphone").PerformClick();
        Assert.True(AppConfig.Load() is { RecordSystemAudio: true, RecordMicrophone: true });
        Item(tray, "Record video – Full screen").PerformClick();
        Thread.Sleep(800);
        Item(tray, "Stop recording").PerformClick();

        var avi = new Avi(Directory.GetFiles(Videos, "Recording *.avi").Single());
        // +8 skips the second strf chunk's code and size to reach its format: tag, channels and
        // sample rate, then bits per sample at offset 14. The mix is expected as PCM (tag 1), 44.1
        // kHz, stereo, 16-bit, the loopback tone's format.
        var format = avi.Find("strf", 2) + 8;
        Assert.Equal((1, 2, 44100, 16), (avi.Short(format), avi.Short(format + 2), avi.Int(format + 4), avi.Short(format + 14)));
        var sound = avi.Chunks.Where(c => c.Fourcc == "01wb").ToList();
        // The audio strh's length field sits at offset 32 of its data. It must equal the sound
        // bytes divided by 4, the size of one 16-bit stereo frame.
        Assert.Equal(sound.Sum(c => c.Data.Length) / 4, avi.Int(avi.Find("strh", 2) + 8 + 32));
        // 3000 is just under a tenth of 32767 (3277), the tones' level.
        Assert.True(Peak(sound) > 3000);
    }

    [Fact]
    public void MicGain_scales_the_microphone_up_to_full_scale()
    {
        // Only the microphone sounds here, so the peak measures its gain alone.
        Environment.SetEnvironmentVariable(LoopbackVariable, null);

        // 0.1 × 4 = 0.4 of full scale; 0.1 × 20 = 2.0, clamped at full scale.
        Assert.InRange(Peak(Record(4f).Chunks.Where(c => c.Fourcc == "01wb")), 0.36 * 32767, 0.44 * 32767);
        Assert.Equal(32767, Peak(Record(20f).Chunks.Where(c => c.Fourcc == "01wb")));
    }

    [Fact]
    public void Without_audio_devices_the_recording_still_finishes_with_its_video()
    {
        Environment.SetEnvironmentVariable(MicrophoneVariable, null);
        Environment.SetEnvironmentVariable(LoopbackVariable, null);

        // Both sources are requested with neither variable set, so each capture's constructor
        // throws. The recording must still finish with frames.
        var avi = Record(1f, systemAudio: true);

        Assert.True(avi.Frames > 0);
        Assert.DoesNotContain(avi.Chunks, c => c.Fourcc == "01wb");
    }

    Avi Record(float micGain, bool systemAudio = false)
    {
        var path = Path.Combine(ConfigHome, $"gain{micGain}.avi");
        using (var recorder = new ScreenRecorder(new Rectangle(0, 0, 64, 48), path, audio: new AudioOptions(systemAudio, true, micGain)))
        {
            recorder.Start();
            Thread.Sleep(700);
            recorder.Stop();
        }
        return new Avi(path);
    }

    /// <summary>
    /// Gives the largest absolute 16-bit sample over all chunks, read two bytes at a time.
    /// DefaultIfEmpty makes an empty set give 0 instead of throwing.
    /// </summary>
    static int Peak(IEnumerable<(string Fourcc, byte[] Data)> chunks) =>
        chunks.SelectMany(c => Enumerable.Range(0, c.Data.Length / 2).Select(i => Math.Abs((int)BitConverter.ToInt16(c.Data, i * 2)))).DefaultIfEmpty().Max();
}
