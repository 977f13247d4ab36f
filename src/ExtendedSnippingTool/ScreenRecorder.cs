using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ExtendedSnippingTool
{
    /// <summary>
    /// Recorder: captures a screen area (region or full screen) or a single application
    /// window, optionally with the cursor, at a fixed rate and writes an AVI without external tools –
    /// every frame as MJPEG via <see cref="AviMjpegWriter"/>. Optionally also records the
    /// selected microphone (PCM) into the same file.
    /// <para>
    /// For a window (<see cref="_followWindow"/> is not Zero) its bounds are looked up anew each frame
    /// and its content is scaled into the output size; if the window is gone, the recording stops.
    /// </para>
    /// </summary>
    internal sealed class ScreenRecorder : IDisposable
    {
        /// <summary>
        /// GetCursorInfo sets this flag when the cursor is visible.
        /// </summary>
        private const int CURSOR_SHOWING = 0x00000001;
        private const int DI_NORMAL = 0x0003;
        /// <summary>
        /// Attribute id for the visible frame rectangle, which excludes the invisible resize
        /// shadow.
        /// </summary>
        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

        [StructLayout(LayoutKind.Sequential)]
        private struct CURSORINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public POINT ptScreenPos;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ICONINFO
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorInfo(ref CURSORINFO pci);

        [DllImport("user32.dll")]
        private static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

        [DllImport("user32.dll")]
        private static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr hIcon, int w, int h, int frame, IntPtr brush, int flags);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out RECT value, int size);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        private readonly object _lock = new();
        private readonly Rectangle _rect;
        private readonly int _fps;
        private readonly bool _captureCursor;
        private readonly AudioOptions _audioOptions;
        /// <summary>
        /// Chosen by the constructor used; Loop switches between area capture and window capture on
        /// it.
        /// </summary>
        private readonly IntPtr _followWindow;      // Zero = area, otherwise = application window

        private FileStream? _stream;
        private AviMjpegWriter? _writer;
        private AudioCapture? _audio;
        private Thread? _thread;
        /// <summary>
        /// Volatile because Stop and the capture thread both read and write it without the lock.
        /// </summary>
        private volatile bool _running;
        private readonly Stopwatch _sw = new();

        public string FilePath { get; }
        public TimeSpan Elapsed => _sw.Elapsed;
        public bool IsRunning => _running;

        /// <summary>Records a fixed screen area – with optional audio recording via <paramref name="audio"/>.</summary>
        public ScreenRecorder(Rectangle screenRect, string filePath, int fps = 12, bool captureCursor = true, AudioOptions audio = default)
        {
            // MJPEG frames have even dimensions
            var w = Math.Max(2, screenRect.Width & ~1);
            // Clearing the lowest bit rounds down to even, e.g. 1365 becomes 1364; the floor of 2
            // covers widths of 0 or 1.
            var h = Math.Max(2, screenRect.Height & ~1);
            _rect = new Rectangle(screenRect.X, screenRect.Y, w, h);
            FilePath = filePath;
            // The rate is kept at 1..30 frames per second; 1000/fps then gives the frame interval
            // in Loop.
            _fps = Math.Clamp(fps, 1, 30);
            _captureCursor = captureCursor;
            _audioOptions = audio;
        }

        /// <summary>
        /// Records the content of a single application window (<paramref name="window"/>) at a fixed frame rate – 
        /// with optional audio recording via <paramref name="audio"/>.
        /// The output size is the window's size at construction (1280x720 if it cannot be determined);
        /// the current content is scaled into it, proportionally centered.
        /// </summary>
        public ScreenRecorder(IntPtr window, string filePath, int fps = 12, bool captureCursor = true, AudioOptions audio = default)
        {
            _followWindow = window;
            var current = GetWindowBounds(window) ?? new Rectangle(0, 0, 1280, 720);
            var w = Math.Max(2, current.Width & ~1);
            var h = Math.Max(2, current.Height & ~1);
            // Window mode starts at 0,0 because _rect is only the output size here; the screen
            // position is looked up per frame.
            _rect = new Rectangle(0, 0, w, h);
            FilePath = filePath;
            _fps = Math.Clamp(fps, 1, 30);
            _captureCursor = captureCursor;
            _audioOptions = audio;
        }

        public void Start()
        {
            _audio = new AudioCapture(_audioOptions);
            var useAudio = _audio.Enabled;

            // ReadWrite and a seekable stream are needed because the writer goes back to patch
            // sizes in the header.
            _stream = new FileStream(FilePath, FileMode.Create, FileAccess.ReadWrite);
            // The audio variant is fixed at stereo, 44100 Hz, 16 bit; the microphone data must
            // arrive in that layout.
            try
            {
                _writer = useAudio
                    ? new AviMjpegWriter(_stream, _rect.Width, _rect.Height, _fps, AudioCapture.Channels, AudioCapture.SampleRate, AudioCapture.BitsPerSample)
                    : new AviMjpegWriter(_stream, _rect.Width, _rect.Height, _fps);
            }
            catch
            {
                // A header that cannot be written (e.g. a full disk) must not keep the file open.
                try { _stream.Dispose(); } catch { }
                _stream = null;
                throw;
            }
            // The stopwatch starts before the capture thread so Elapsed and the frame schedule
            // share one origin.
            _running = true;
            _sw.Restart();

            // If the microphone cannot be started, the recording continues without audio.
            if (useAudio)
            {
                try
                {
                    _audio.Start();
                }
                catch
                {
                    try { _audio.Dispose(); } catch { }
                    _audio = null;
                }
            }
            else
            {
                _audio.Dispose();
                _audio = null;
            }

            _thread = new Thread(Loop) { IsBackground = true, Name = "ScreenRecorder" };
            _thread.Start();
        }

        public void Stop()
        {
            // A second call, e.g. from Dispose after Stop, returns here and writes nothing twice.
            if (!_running && _thread is null)
            {
                return;
            }
            _running = false;
            // The join waits up to 3 seconds; the writer is then closed under the lock, so a frame
            // still being written finishes first.
            _thread?.Join(3000);
            _thread = null;
            _sw.Stop();

            // Stopping the microphone first means the queue drained below receives no further
            // blocks.
            _audio?.Stop();

            // Remaining audio goes in before the file is closed.
            try
            {
                lock (_lock)
                {
                    if (_audio is not null && _writer is not null)
                    {
                        byte[]? remaining;
                        while ((remaining = _audio.Dequeue()) is not null)
                        {
                            if (!_writer.AddAudio(remaining))
                            {
                                break;
                            }
                        }
                    }
                    // Finish must run before the stream is disposed, since it patches sizes and writes
                    // the index.
                    _writer?.Finish();
                    _writer = null;
                }
            }
            finally
            {
                // A failed Finish (e.g. a full disk) still releases the microphone and the file.
                _audio?.Dispose();
                _audio = null;
                _stream?.Dispose();
                _stream = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Loop()
        {
            // At 12 fps this is 83.3 ms per frame.
            var frameInterval = 1000.0 / _fps;
            using var bmp = new Bitmap(_rect.Width, _rect.Height, PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(bmp);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            var encoder = GetJpegEncoder();
            using var ep = new EncoderParameters(1);
            // JPEG quality 72 on a 0..100 scale, set once for all frames.
            ep.Param[0] = new EncoderParameter(Encoder.Quality, 72L);

            // Separate bitmap for the source window (may need a different size as long as
            // the window gets resized during recording). Unneeded and no overhead in area mode.
            Bitmap? srcBmp = null;
            Graphics? srcG = null;

            // Frame times are absolute targets, so sleep rounding does not add drift from frame to
            // frame.
            double nextFrame = _sw.Elapsed.TotalMilliseconds;
            try
            {
                while (_running)
                {
                    try
                    {
                        if (_followWindow == IntPtr.Zero)
                        {
                            g.CopyFromScreen(_rect.X, _rect.Y, 0, 0, _rect.Size, CopyPixelOperation.SourceCopy);
                            if (_captureCursor) TryDrawCursor(g, _rect.X, _rect.Y);
                        }
                        else if (!CaptureWindowFrame(g, ref srcBmp, ref srcG))
                        {
                            // Window gone – stop recording.
                            _running = false;
                            break;
                        }

                        var jpeg = EncodeJpeg(bmp, encoder, ep);
                        lock (_lock)
                        {
                            // A false return means the size limit was hit; the recording ends with
                            // a valid file instead of growing further.
                            if (_writer is null || !_writer.AddFrame(jpeg))
                            {
                                _running = false;
                                break;
                            }
                        }
                        // Audio is written between frames, so both streams interleave in the movi
                        // list.
                        DrainAudio();
                    }
                    catch (IOException)
                    {
                        // A failed write (e.g. a full disk) ends the recording; the file keeps the
                        // chunks written before it.
                        _running = false;
                        break;
                    }
                    catch
                    {
                        // A failed frame is skipped.
                    }

                    // Example at 12 fps: targets 0, 83.3, 166.7 ms; if encoding took 100 ms the
                    // next wait is 66.7 ms.
                    nextFrame += frameInterval;
                    var wait = nextFrame - _sw.Elapsed.TotalMilliseconds;
                    if (wait > 1)
                    {
                        Thread.Sleep((int)wait);
                    }
                    else
                    {
                        // Resetting the target drops missed frames instead of firing a burst to
                        // catch up.
                        nextFrame = _sw.Elapsed.TotalMilliseconds; // lagging behind – don't accumulate time
                    }
                }
            }
            finally
            {
                srcG?.Dispose();
                srcBmp?.Dispose();
            }
        }

        /// <summary>
        /// Captures the <see cref="_followWindow"/> content and scales it proportionally in the result size (black bars).
        /// Returns false when the window is no longer available. The bounds are checked for every frame,
        /// so window movement/resizing during recording is fine.
        /// </summary>
        private bool CaptureWindowFrame(Graphics g, ref Bitmap? srcBmp, ref Graphics? srcG)
        {
            if (!IsWindow(_followWindow))
            {
                return false;
            }

            // Clearing first fills the letterbox bars and any frame where no content is drawn.
            g.Clear(Color.Black);

            if (IsIconic(_followWindow))
            {
                return true; // minimized: temporarily keep a black frame
            }

            var wb = GetWindowBounds(_followWindow);
            // Size checks avoid a zero-sized bitmap, which would throw; the frame stays black.
            if (wb is null || wb.Value.Width < 2 || wb.Value.Height < 2)
            {
                return true;
            }

            var src = wb.Value;
            // The source bitmap is reused and rebuilt only when the window size changes.
            if (srcBmp is null || srcBmp.Width != src.Width || srcBmp.Height != src.Height)
            {
                srcG?.Dispose();
                srcBmp?.Dispose();
                srcBmp = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
                srcG = Graphics.FromImage(srcBmp);
            }

            srcG!.CopyFromScreen(src.X, src.Y, 0, 0, src.Size, CopyPixelOperation.SourceCopy);
            if (_captureCursor)
            {
                TryDrawCursor(srcG, src.X, src.Y);
            }

            // Fitting inside the output keeps the aspect ratio; e.g. 1920x1080 into 1280x720 gives
            // scale 0.667 and no bars.
            var scale = Math.Min((double)_rect.Width / src.Width, (double)_rect.Height / src.Height);
            var dw = Math.Max(1, (int)Math.Round(src.Width * scale));
            var dh = Math.Max(1, (int)Math.Round(src.Height * scale));
            // The remainder is split evenly, so bars are centered on both sides.
            var dx = (_rect.Width - dw) / 2;
            var dy = (_rect.Height - dh) / 2;
            g.DrawImage(srcBmp, new Rectangle(dx, dy, dw, dh), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel);

            return true;
        }

        private void DrainAudio()
        {
            if (_audio is null)
            {
                return;
            }
            byte[]? pcm;
            while ((pcm = _audio.Dequeue()) is not null)
            {
                lock (_lock)
                {
                    // Each block takes the lock separately, so Stop can take it between blocks.
                    if (_writer is null || !_writer.AddAudio(pcm))
                    {
                        // Size limit reached or writer gone: stop recording.
                        _running = false;
                        break;
                    }
                }
            }
        }

        private static byte[] EncodeJpeg(Bitmap bmp, ImageCodecInfo encoder, EncoderParameters ep)
        {
            using var ms = new MemoryStream();
            bmp.Save(ms, encoder, ep);
            return ms.ToArray();
        }

        private static ImageCodecInfo GetJpegEncoder()
        {
            foreach (var enc in ImageCodecInfo.GetImageEncoders())
            {
                if (enc.FormatID == ImageFormat.Jpeg.Guid)
                {
                    return enc;
                }
            }
            throw new InvalidOperationException("JPEG encoder not available.");
        }

        /// <summary>
        /// Draws the mouse cursor into the frame, relative to the captured origin.
        /// </summary>
        private void TryDrawCursor(Graphics g, int originX, int originY)
        {
            try
            {
                var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
                // Only the plain showing state is drawn; any other flags value skips the cursor.
                if (!GetCursorInfo(ref ci) || ci.flags != CURSOR_SHOWING || ci.hCursor == IntPtr.Zero)
                {
                    return;
                }

                int hx = 0, hy = 0;
                if (GetIconInfo(ci.hCursor, out var info))
                {
                    hx = info.xHotspot;
                    hy = info.yHotspot;
                    // GetIconInfo creates these bitmaps for the caller; deleting them keeps every
                    // frame from leaking two GDI handles.
                    if (info.hbmMask != IntPtr.Zero) DeleteObject(info.hbmMask);
                    if (info.hbmColor != IntPtr.Zero) DeleteObject(info.hbmColor);
                }

                // Subtracting the hotspot puts the cursor image's tip on the pointer position.
                var x = ci.ptScreenPos.x - originX - hx;
                var y = ci.ptScreenPos.y - originY - hy;
                // The HDC must be released before the Graphics is used again, or later drawing
                // calls fail.
                var hdc = g.GetHdc();
                DrawIconEx(hdc, x, y, ci.hCursor, 0, 0, 0, IntPtr.Zero, DI_NORMAL);
                g.ReleaseHdc();
            }
            catch
            {
                // The cursor is optional.
            }
        }

        /// <summary>
        /// Visible window bounds, excluding the invisible DWM shadow frame
        /// (<c>GetWindowRect</c> would include it).
        /// </summary>
        private static Rectangle? GetWindowBounds(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero || !IsWindow(hWnd))
            {
                return null;
            }
            // A return of 0 means success; an empty rectangle falls through to GetWindowRect.
            if (DwmGetWindowAttribute(hWnd, DWMWA_EXTENDED_FRAME_BOUNDS, out var ext, Marshal.SizeOf<RECT>()) == 0
                && ext.Right > ext.Left && ext.Bottom > ext.Top)
            {
                return new Rectangle(ext.Left, ext.Top, ext.Right - ext.Left, ext.Bottom - ext.Top);
            }
            if (GetWindowRect(hWnd, out var r) && r.Right > r.Left && r.Bottom > r.Top)
            {
                return new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
            }
            return null;
        }

        /// <summary>
        /// Writes MJPEG frames and optional PCM audio into a RIFF/AVI container.
        /// Data is no longer accepted at about 1.9 GB, below the 2 GB limit of the 32-bit chunk sizes.
        /// </summary>
        private sealed class AviMjpegWriter
        {
            /// <summary>
            /// Kept below 2^31 so every chunk size and offset written as int stays positive.
            /// </summary>
            private const long MaxBytes = 1900000000L;

            private readonly BinaryWriter _w;
            private readonly int _width, _height, _fps;

            private readonly bool _hasAudio;
            private readonly int _audioChannels, _audioSampleRate, _audioBits;
            private readonly int _audioBlockAlign, _audioAvgBytesPerSec;
            private long _audioBytes;

            /// <summary>
            /// Positions of size fields written as 0 and patched later when the final values are
            /// known.
            /// </summary>
            private long _riffSizePos, _hdrlSizePos, _avihTotalFramesPos, _strhLengthPos, _audioLengthPos, _moviSizePos, _moviListStart;
            private int _frames;
            private readonly List<(string Fcc, int Offset, int Size)> _index = new();

            public AviMjpegWriter(Stream s, int width, int height, int fps)
                : this(s, width, height, fps, 0, 0, 0)
            {
            }

            public AviMjpegWriter(Stream s, int width, int height, int fps, int audioChannels, int audioSampleRate, int audioBits)
            {
                _w = new BinaryWriter(s);
                _width = width;
                _height = height;
                _fps = Math.Max(1, fps);
                _hasAudio = audioChannels > 0 && audioSampleRate > 0 && audioBits > 0;
                _audioChannels = audioChannels;
                _audioSampleRate = audioSampleRate;
                _audioBits = audioBits;
                // 2 channels × 16 bits / 8 gives 4 bytes per sample frame; 44100 × 4 gives 176400
                // bytes per second.
                _audioBlockAlign = Math.Max(1, audioChannels * audioBits / 8);
                _audioAvgBytesPerSec = audioSampleRate * _audioBlockAlign;
                WriteHeader();
            }

            private long Pos => _w.BaseStream.Position;

            /// <summary>
            /// Writes only the first four characters as single bytes, so codes must be ASCII and at
            /// least four long.
            /// </summary>
            private void Fourcc(string c)
            {
                _w.Write((byte)c[0]);
                _w.Write((byte)c[1]);
                _w.Write((byte)c[2]);
                _w.Write((byte)c[3]);
            }

            /// <summary>
            /// Restores the position so writing continues at the end after the patch.
            /// </summary>
            private void Patch(long pos, int value)
            {
                var cur = _w.BaseStream.Position;
                _w.BaseStream.Position = pos;
                _w.Write(value);
                _w.BaseStream.Position = cur;
            }

            private void WriteHeader()
            {
                Fourcc("RIFF");
                _riffSizePos = Pos;
                _w.Write(0);
                Fourcc("AVI ");
                Fourcc("LIST");
                _hdrlSizePos = Pos;
                _w.Write(0);
                Fourcc("hdrl");
                Fourcc("avih");
                _w.Write(56);
                // At 12 fps this is 83333 microseconds per frame.
                _w.Write(1000000 / _fps);   // us per frame
                _w.Write(0);                // max bytes per sec
                _w.Write(0);                // padding granularity
                _w.Write(0x10);             // AVIF_HASINDEX
                _avihTotalFramesPos = Pos;
                _w.Write(0);                // total frames (patch)
                _w.Write(0);                // initial frames
                _w.Write(_hasAudio ? 2 : 1);// streams
                _w.Write(0);                // suggested buffer
                _w.Write(_width);
                _w.Write(_height);
                _w.Write(0);
                _w.Write(0);
                _w.Write(0);
                _w.Write(0);

                WriteVideoStreamList();
                if (_hasAudio)
                {
                    WriteAudioStreamList();
                }

                // A chunk size counts from after its own size field, hence the +4.
                Patch(_hdrlSizePos, (int)(Pos - (_hdrlSizePos + 4)));

                Fourcc("LIST");
                _moviSizePos = Pos;
                _w.Write(0);
                // idx1 offsets are relative to this point, the start of the "movi" code.
                _moviListStart = Pos;
                Fourcc("movi");
            }

            private void WriteVideoStreamList()
            {
                Fourcc("LIST");
                var strlPos = Pos;
                _w.Write(0);
                Fourcc("strl");

                Fourcc("strh");
                _w.Write(56);
                Fourcc("vids");
                Fourcc("MJPG");
                _w.Write(0);
                _w.Write((short)0);
                _w.Write((short)0);
                _w.Write(0);
                // Rate divided by scale gives frames per second, e.g. 12/1.
                _w.Write(1);            // scale
                _w.Write(_fps);         // rate
                _w.Write(0);
                _strhLengthPos = Pos;
                _w.Write(0);
                _w.Write(0);
                _w.Write(-1);
                _w.Write(0);
                _w.Write((short)0);
                _w.Write((short)0);
                _w.Write((short)_width);
                _w.Write((short)_height);

                Fourcc("strf");
                _w.Write(40);           // BITMAPINFOHEADER
                _w.Write(40);
                _w.Write(_width);
                _w.Write(_height);
                _w.Write((short)1);
                _w.Write((short)24);
                Fourcc("MJPG");
                _w.Write(_width * _height * 3);
                _w.Write(0);
                _w.Write(0);
                _w.Write(0);
                _w.Write(0);

                Patch(strlPos, (int)(Pos - (strlPos + 4)));
            }

            private void WriteAudioStreamList()
            {
                Fourcc("LIST");
                var strlPos = Pos;
                _w.Write(0);
                Fourcc("strl");

                Fourcc("strh");
                _w.Write(56);
                Fourcc("auds");
                _w.Write(0);            // fccHandler (none for PCM)
                _w.Write(0);            // flags
                _w.Write((short)0);     // priority
                _w.Write((short)0);     // language
                _w.Write(0);            // initial frames
                _w.Write(_audioBlockAlign);   // scale (bytes per sample frame)
                _w.Write(_audioAvgBytesPerSec); // rate (bytes per second)
                _w.Write(0);            // start
                _audioLengthPos = Pos;
                _w.Write(0);            // length (sample frames, patched)
                _w.Write(0);            // suggested buffer
                _w.Write(-1);           // quality
                _w.Write(_audioBlockAlign);   // sample size
                _w.Write((short)0);     // left
                _w.Write((short)0);     // top
                _w.Write((short)0);     // right
                _w.Write((short)0);     // bottom

                Fourcc("strf");
                _w.Write(18);           // WAVEFORMATEX
                _w.Write((short)1);     // wFormatTag = PCM
                _w.Write((short)_audioChannels);
                _w.Write(_audioSampleRate);
                _w.Write(_audioAvgBytesPerSec);
                _w.Write((short)_audioBlockAlign);
                _w.Write((short)_audioBits);
                _w.Write((short)0);     // cbSize

                Patch(strlPos, (int)(Pos - (strlPos + 4)));
            }

            /// <summary>Returns false once the safety limit is reached.</summary>
            public bool AddFrame(byte[] jpeg)
            {
                // The 16 bytes reserve the chunk header, a pad byte and this chunk's index entry.
                if (Pos + jpeg.Length + 16 > MaxBytes)
                {
                    return false;
                }
                var chunkPos = Pos;
                try
                {
                    Fourcc("00dc");
                    _w.Write(jpeg.Length);
                    _w.Write(jpeg);
                    // RIFF chunks start on even offsets, so odd data gets a pad byte not counted in
                    // the size.
                    if ((jpeg.Length & 1) != 0)
                    {
                        _w.Write((byte)0);
                    }
                }
                catch (IOException)
                {
                    // The partial chunk is cut off, so Finish writes the index right after the last
                    // whole one.
                    _w.BaseStream.SetLength(chunkPos);
                    throw;
                }
                // The size stored in the index excludes the pad byte, matching the chunk header.
                _index.Add(("00dc", (int)(chunkPos - _moviListStart), jpeg.Length));
                _frames++;
                return true;
            }

            /// <summary>Adds one block of PCM audio data. Returns false once the safety limit is reached.</summary>
            public bool AddAudio(byte[] pcm)
            {
                if (!_hasAudio || pcm.Length == 0)
                {
                    return true;
                }
                if (Pos + pcm.Length + 16 > MaxBytes)
                {
                    return false;
                }
                var chunkPos = Pos;
                try
                {
                    Fourcc("01wb");
                    _w.Write(pcm.Length);
                    _w.Write(pcm);
                    if ((pcm.Length & 1) != 0)
                    {
                        _w.Write((byte)0);
                    }
                }
                catch (IOException)
                {
                    _w.BaseStream.SetLength(chunkPos);
                    throw;
                }
                _index.Add(("01wb", (int)(chunkPos - _moviListStart), pcm.Length));
                _audioBytes += pcm.Length;
                return true;
            }

            public void Finish()
            {
                Patch(_moviSizePos, (int)(Pos - (_moviSizePos + 4)));

                // idx1
                Fourcc("idx1");
                // Each index entry is 16 bytes: code, flags, offset and size.
                _w.Write(_index.Count * 16);
                foreach (var e in _index)
                {
                    Fourcc(e.Fcc);
                    // Every entry is flagged as a key frame; each MJPEG frame stands alone.
                    _w.Write(0x10);   // AVIIF_KEYFRAME
                    _w.Write(e.Offset);
                    _w.Write(e.Size);
                }
                // Patched after idx1 so the RIFF size covers the index too.
                Patch(_riffSizePos, (int)(Pos - (_riffSizePos + 4)));
                Patch(_avihTotalFramesPos, _frames);
                Patch(_strhLengthPos, _frames);
                if (_hasAudio)
                {
                    // Length is in sample frames; e.g. 176400 bytes at 4 bytes each is 44100, one
                    // second.
                    Patch(_audioLengthPos, (int)(_audioBytes / _audioBlockAlign));
                }
                _w.Flush();
            }
        }
    }
}
