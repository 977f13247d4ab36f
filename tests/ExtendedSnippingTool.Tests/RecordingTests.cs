/*
 * Drives the screen recorder end to end, both through the tray menu and directly, and checks the
 * AVI files it leaves through the Avi helper: size, frame count, chunk list and index. Each test
 * gets a fresh config folder from the base class. Recordings run in real time, so Thread.Sleep or
 * Pump gives them time to capture frames. The last test lowers the process's file size limit
 * through libc so that writes fail, and restores it in a finally block so later tests in the same
 * process can write again.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ExtendedSnippingTool.Tests;

public class RecordingTests : TempSettings
{
    [Fact]
    public void Record_full_screen_from_the_menu_until_Stop_writes_an_AVI_into_Videos()
    {
        // A zero delay lets recording begin as soon as the menu item is clicked, so the Stop item
        // is already enabled on the next line.
        File.WriteAllText(SettingsFile(), """{ "RecordDelaySeconds": 0 }""");
        using var tray = new TrayContext();

        Item(tray, "Record video – Full screen").PerformClick();
        Assert.True(Item(tray, "Stop recording").Enabled);
        // Gives the recorder time to capture at least one frame before it is stopped.
        Thread.Sleep(600);
        Item(tray, "Stop recording").PerformClick();

        Assert.False(Item(tray, "Stop recording").Enabled);
        var file = Assert.Single(Directory.GetFiles(Videos, "Recording *.avi"));
        var avi = new Avi(file);
        // Full screen means the virtual screen, the bounding box of all monitors.
        Assert.Equal(SystemInformation.VirtualScreen.Width, avi.Width);
        Assert.True(avi.Frames > 0);
    }

    [Fact]
    public void Odd_region_is_rounded_down_to_even_and_every_frame_is_indexed()
    {
        var path = Path.Combine(ConfigHome, "region.avi");
        using (var recorder = new ScreenRecorder(new Rectangle(10, 10, 101, 77), path))
        {
            recorder.Start();
            Thread.Sleep(500);
            recorder.Stop();
        }

        var avi = new Avi(path);
        // 101×77 becomes 100×76: each odd size loses one pixel.
        Assert.Equal((100, 76), (avi.Width, avi.Height));
        Assert.True(avi.Frames > 0);
        Assert.Equal(avi.Frames, avi.Chunks.Count(c => c.Fourcc == "00dc"));
        Assert.Equal(avi.Frames, avi.Index.Count(f => f == "00dc"));
        // Past the strh chunk's 8-byte id and size, offset 32 of the AVI stream header holds the
        // stream length in frames, which must match the frames written.
        Assert.Equal(avi.Frames, avi.Int(avi.Find("strh") + 8 + 32));
    }

    [Fact]
    public void Window_recording_follows_the_window_and_ends_by_itself_when_it_closes()
    {
        var path = Path.Combine(ConfigHome, "window.avi");
        using var form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new(40, 40, 200, 150), BackColor = Color.Red };
        form.Show();
        Pump(300);
        using var recorder = new ScreenRecorder(form.Handle, path);

        recorder.Start();
        Pump(300);
        // Once moved, only a recorder that follows the window still sees red.
        form.Location = new(400, 300);
        Pump(500);
        form.Close();
        var clock = Stopwatch.StartNew();
        while (recorder.IsRunning && clock.ElapsedMilliseconds < 3000) Pump(50);
        Assert.False(recorder.IsRunning);
        // Stop is still called after the recorder ended by itself, before the file is read.
        recorder.Stop();

        var avi = new Avi(path);
        Assert.Equal((200, 150), (avi.Width, avi.Height));
        using var last = new Bitmap(new MemoryStream(avi.Chunks.Last(c => c.Fourcc == "00dc").Data));
        // (100, 75) is the centre of the 200×150 frame, which stays red only if capture moved with
        // the form.
        Assert.True(last.GetPixel(100, 75).R > 200);
    }

    [Fact]
    public void A_failed_write_ends_the_recording_after_the_last_whole_frame_and_a_failed_Stop_still_closes_the_file()
    {
        // Writes past a file size limit fail as on a full disk; with SIGXFSZ ignored they fail
        // instead of ending the process.
        signal(25, (IntPtr)1);
        ScreenRecorder RecordUntilAWriteFails(string name)
        {
            var recorder = new ScreenRecorder(SystemInformation.VirtualScreen, Path.Combine(ConfigHome, name));
            // The limit is set after the recorder is created and before Start, so frame writes run
            // into it.
            FileSizeLimit(100000);
            recorder.Start();
            var clock = Stopwatch.StartNew();
            while (recorder.IsRunning && clock.ElapsedMilliseconds < 3000) Thread.Sleep(50);
            return recorder;
        }
        try
        {
            var ended = RecordUntilAWriteFails("ended.avi");
            // Lifting the limit before Stop lets the ended recording be completed and read.
            FileSizeLimit(ulong.MaxValue);
            Assert.False(ended.IsRunning);
            ended.Stop();
            var avi = new Avi(ended.FilePath);
            Assert.True(avi.Frames > 0);
            Assert.Equal(avi.Frames, avi.Chunks.Count(c => c.Fourcc == "00dc"));

            var failed = RecordUntilAWriteFails("failed.avi");
            // A one-byte limit makes Stop's own writes fail, which must surface as an IOException.
            FileSizeLimit(1);
            Assert.Throws<IOException>(failed.Stop);
        }
        finally
        {
            FileSizeLimit(ulong.MaxValue);
        }
        // A stream still open would refuse a second writer.
        File.Open(Path.Combine(ConfigHome, "failed.avi"), FileMode.Open, FileAccess.ReadWrite).Dispose();
    }

    [DllImport("libc")] static extern IntPtr signal(int signal, IntPtr handler);
    [DllImport("libc")] static extern int setrlimit(int resource, ulong[] limit);
    /// <summary>
    /// Only the soft limit changes. The hard limit stays at its maximum, so the soft limit can be
    /// raised again afterwards.
    /// </summary>
    static void FileSizeLimit(ulong bytes) => setrlimit(1 /* RLIMIT_FSIZE */, new[] { bytes, ulong.MaxValue });

    /// <summary>
    /// Waits while processing window messages, so moves, closes and repaints take effect during the
    /// wait.
    /// </summary>
    static void Pump(int milliseconds)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
