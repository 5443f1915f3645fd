/*
 * Loads three graphics libraries from resources embedded in the running assembly whenever the
 * runtime cannot resolve them. It captures a monitor's desktop image through DXGI output
 * duplication and shares one capture per monitor among all callers. SharedDxgiCapture owns a
 * DxgiDesktopCapture per device name and stores the newest frame with a version counter, handing a
 * caller a copy only when that version has moved on. When setup or capture fails, the capture is
 * dropped and a retry time is set, and callers are told DXGI is inactive so they can use another
 * path. UiSelfTest builds forms in preview mode, renders them to PNG files and returns an integer
 * code where 0 means success. Register must run before the first SharpDX type is loaded, because
 * the handler only answers resolve requests raised after it is attached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CalveLor
{
    /// <summary>
    /// Loads SharpDX from embedded resources instead of
    /// shipping them as side-by-side managed DLLs beside CalveLor.exe.
    /// </summary>
    internal static class EmbeddedAssemblyLoader
    {
        /// <summary>
        /// Set on the first call, so later calls return at once instead of attaching a second
        /// resolve handler to the same event.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// The copy served for each resource name. An assembly loaded from bytes is not found by
        /// later binds, so the runtime asks again for it (for example from another byte-loaded
        /// SharpDX assembly), and that request must get the same copy, or the types differ.
        /// </summary>
        private static readonly Dictionary<string, Assembly> Served = new Dictionary<string, Assembly>();

        public static void Register()
        {
            if (_registered)
            {
                return;
            }

            _registered = true;
            // The runtime raises AssemblyResolve only after its normal probing has failed.
            // Returning null for any name this handler does not map lets that load fail as it
            // would without the handler.
            AppDomain.CurrentDomain.AssemblyResolve += delegate (object sender, ResolveEventArgs args)
            {
                string simpleName;
                try
                {
                    // A full display name with version, culture and key parts reduces to its
                    // simple name, so a request for any version is answered by the embedded copy.
                    // A malformed name makes the parse throw, and that is answered with null.
                    simpleName = new AssemblyName(args.Name).Name;
                }
                catch
                {
                    return null;
                }

                // Exact, case-sensitive matches map each of the three libraries to its resource
                // name. Any other name, including other SharpDX assemblies, gets null and is not
                // served from resources.
                string resourceName = simpleName == "SharpDX" ? "CalveLor.SharpDX.dll"
                    : simpleName == "SharpDX.DXGI" ? "CalveLor.SharpDX.DXGI.dll"
                    : simpleName == "SharpDX.Direct3D11" ? "CalveLor.SharpDX.Direct3D11.dll"
                    : null;
                if (resourceName == null)
                {
                    return null;
                }

                lock (Served)
                {
                    Assembly served;
                    if (Served.TryGetValue(resourceName, out served))
                    {
                        return served;
                    }
                }

                // ILMerge 내부 리소스에서는 읽기 스트림이 닫힌 뒤 Assembly.Load가
                // "Unexpected end of stream"으로 실패하는 경우가 있으므로 바이트 배열로
                // 완전히 복사한 뒤 로드합니다.
                Stream stream = typeof(EmbeddedAssemblyLoader).Assembly.GetManifestResourceStream(resourceName);
                try
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    // The buffer is sized from stream.Length, so the resource stream must report
                    // its length. The loop is needed because Read may return fewer bytes than
                    // asked for, so one call is not enough.
                    byte[] buffer = new byte[stream.Length];
                    int offset = 0;
                    while (offset < buffer.Length)
                    {
                        int read = stream.Read(buffer, offset, buffer.Length - offset);
                        // A zero read before the buffer is full means the stream ended early. The
                        // loop stops, and the length check below turns the partial image into a
                        // null result instead of a corrupt load.
                        if (read <= 0)
                        {
                            break;
                        }

                        offset += read;
                    }

                    // Assembly.Load(byte[]) loads from memory only after every byte is present,
                    // and the finally below disposes the stream on every path, including the null
                    // returns. When two requests raced, the copy stored first is the one served.
                    if (offset != buffer.Length)
                    {
                        return null;
                    }

                    Assembly loaded = Assembly.Load(buffer);
                    lock (Served)
                    {
                        Assembly served;
                        if (!Served.TryGetValue(resourceName, out served))
                        {
                            Served[resourceName] = served = loaded;
                        }

                        return served;
                    }
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Dispose();
                    }
                }
            };
        }
    }


    /// <summary>
    /// Wraps one DXGI desktop duplication for a single monitor. The constructor finds the output
    /// whose device name matches and creates a Direct3D 11 device on that output's adapter.
    /// TryCapture then copies each new frame through a CPU-readable staging texture into a 32-bit
    /// Bitmap. SharedDxgiCapture calls it only while holding that monitor's lock.
    /// </summary>
    internal sealed class DxgiDesktopCapture : IDisposable
    {
        /// <summary>
        /// The result code TryAcquireNextFrame reports when no new frame arrived within the
        /// timeout. It is compared against Result.Code so that the "nothing changed" case returns
        /// false instead of going through CheckError and throwing.
        /// </summary>
        private const int DxgiWaitTimeout = unchecked((int)0x887A0027);
        private readonly SharpDX.Direct3D11.Device _device;
        private readonly SharpDX.Direct3D11.DeviceContext _context;
        private readonly SharpDX.DXGI.OutputDuplication _duplication;
        private readonly SharpDX.DXGI.OutputDescription _outputDescription;
        /// <summary>
        /// Kept between frames and recreated only when the frame size changes, so steady capture
        /// allocates no new GPU texture per frame.
        /// </summary>
        private SharpDX.Direct3D11.Texture2D _staging;
        private bool _disposed;

        /// <summary>
        /// deviceName is compared case-insensitively with each DXGI output's device name, the same
        /// form Screen.DeviceName gives, which is what the self test passes in.
        /// </summary>
        public DxgiDesktopCapture(string deviceName)
        {
            using (SharpDX.DXGI.Factory1 factory = new SharpDX.DXGI.Factory1())
            {
                SharpDX.Direct3D11.Device device = null;
                SharpDX.DXGI.OutputDuplication duplication = null;
                SharpDX.DXGI.OutputDescription description = default(SharpDX.DXGI.OutputDescription);

                try
                {
                    // The adapter loop also stops once duplication is set, and the inner break
                    // leaves the output loop after the first match, so the first matching output
                    // on the first matching adapter wins.
                    for (int adapterIndex = 0; adapterIndex < factory.GetAdapterCount1() && duplication == null; adapterIndex++)
                    {
                        using (SharpDX.DXGI.Adapter1 adapter = factory.GetAdapter1(adapterIndex))
                        {
                            for (int outputIndex = 0; outputIndex < adapter.GetOutputCount(); outputIndex++)
                            {
                                using (SharpDX.DXGI.Output output = adapter.GetOutput(outputIndex))
                                {
                                    SharpDX.DXGI.OutputDescription currentDescription = output.Description;
                                    if (!string.Equals(currentDescription.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }

                                    // The device is created on the adapter that owns the matched
                                    // output, because DuplicateOutput needs a device from that
                                    // adapter. BgraSupport enables the B8G8R8A8 format that the
                                    // staging texture uses.
                                    device = new SharpDX.Direct3D11.Device(
                                        adapter,
                                        SharpDX.Direct3D11.DeviceCreationFlags.BgraSupport);

                                    using (SharpDX.DXGI.Output1 output1 = output.QueryInterface<SharpDX.DXGI.Output1>())
                                    {
                                        duplication = output1.DuplicateOutput(device);
                                    }

                                    description = currentDescription;
                                    break;
                                }
                            }
                        }
                    }

                    // If DuplicateOutput throws after the device was created, or no output
                    // matched, the catch below disposes whatever was made and rethrows. A failed
                    // constructor therefore leaves no device or duplication behind.
                    if (device == null || duplication == null)
                    {
                        throw new NotSupportedException("선택한 모니터의 DXGI 출력을 찾지 못했습니다.");
                    }

                    _device = device;
                    _context = device.ImmediateContext;
                    _duplication = duplication;
                    _outputDescription = description;
                }
                catch
                {
                    if (duplication != null)
                    {
                        duplication.Dispose();
                    }

                    if (device != null)
                    {
                        device.Dispose();
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Polls without waiting. It returns false with a null bitmap when the desktop has produced
        /// no new frame since the last acquire. It returns true with a new Bitmap, which the caller
        /// owns, when a frame was read. Any other DXGI error throws, and SharedDxgiCapture treats
        /// that as a reason to rebuild the capture.
        /// </summary>
        public bool TryCapture(out Bitmap bitmap)
        {
            bitmap = null;
            if (_disposed)
            {
                throw new ObjectDisposedException("DxgiDesktopCapture");
            }

            SharpDX.DXGI.OutputDuplicateFrameInformation frameInfo;
            SharpDX.DXGI.Resource resource = null;
            bool acquired = false;

            try
            {
                // A timeout of 0 means this call never blocks its thread waiting for the desktop
                // to change.
                SharpDX.Result result = _duplication.TryAcquireNextFrame(0, out frameInfo, out resource);
                if (result.Code == DxgiWaitTimeout)
                {
                    return false;
                }

                result.CheckError();
                // Set only after the error check, so the ReleaseFrame in finally runs only for a
                // frame actually held. The timeout and error paths leave it false.
                acquired = true;

                using (SharpDX.DXGI.Resource frameResource = resource)
                using (SharpDX.Direct3D11.Texture2D sourceTexture = resource.QueryInterface<SharpDX.Direct3D11.Texture2D>())
                {
                    SharpDX.Direct3D11.Texture2DDescription sourceDescription = sourceTexture.Description;
                    // CopyResource requires the destination to have the same dimensions as the
                    // source, so the staging texture is matched to this frame's size first.
                    EnsureStaging(sourceDescription);

                    // The frame texture is GPU-only. Copying it into the staging texture and
                    // mapping that texture with read access is what gives the CPU a pointer to the
                    // pixels.
                    _context.CopyResource(sourceTexture, _staging);
                    SharpDX.DataBox data = _context.MapSubresource(
                        _staging,
                        0,
                        SharpDX.Direct3D11.MapMode.Read,
                        SharpDX.Direct3D11.MapFlags.None);

                    try
                    {
                        // The bitmap takes the texture's unrotated size. ApplyRotation swaps width
                        // and height afterwards for 90 and 270 degrees.
                        Bitmap frame = new Bitmap(
                            sourceDescription.Width,
                            sourceDescription.Height,
                            PixelFormat.Format32bppArgb);

                        BitmapData locked = frame.LockBits(
                            new Rectangle(0, 0, frame.Width, frame.Height),
                            ImageLockMode.WriteOnly,
                            PixelFormat.Format32bppArgb);

                        try
                        {
                            // B8G8R8A8 has the same byte order as GDI+ 32bppArgb, 4 bytes per
                            // pixel, so a 1920-pixel row copies 7680 bytes. The mapped RowPitch
                            // and the bitmap Stride can each exceed that because of padding, so
                            // each row is addressed by its own pitch instead of copying one block.
                            int rowBytes = sourceDescription.Width * 4;
                            for (int y = 0; y < sourceDescription.Height; y++)
                            {
                                SharpDX.Utilities.CopyMemory(
                                    IntPtr.Add(locked.Scan0, y * locked.Stride),
                                    IntPtr.Add(data.DataPointer, y * data.RowPitch),
                                    rowBytes);
                            }
                        }
                        finally
                        {
                            // Unlocking in finally keeps the bitmap from staying locked if a row
                            // copy throws.
                            frame.UnlockBits(locked);
                        }

                        // The bitmap is turned by the output's reported rotation, so a 1920×1080
                        // frame on an output reported as Rotate90 comes back as 1080×1920.
                        ApplyRotation(frame, _outputDescription.Rotation);
                        bitmap = frame;
                        return true;
                    }
                    finally
                    {
                        // Unmapping runs even if bitmap creation or copying fails, so the staging
                        // texture can be mapped again on the next call.
                        _context.UnmapSubresource(_staging, 0);
                    }
                }
            }
            finally
            {
                // TryAcquireNextFrame가 성공하면 프레임 리소스를 닫지 않고 ReleaseFrame을
                // 호출하면 DXGI 0x887A0001이 발생할 수 있습니다(캡처 기본 사용 차단 원인).
                if (resource != null && !resource.IsDisposed)
                {
                    // The using above normally disposes the frame resource already. This check
                    // covers exits that happen before that using took ownership, and it avoids a
                    // second dispose.
                    resource.Dispose();
                }

                if (acquired)
                {
                    try
                    {
                        // DXGI allows one held frame at a time, so a frame that is not released
                        // makes the next acquire fail. Errors from the release are swallowed so
                        // the caller sees the capture result or the original exception instead.
                        _duplication.ReleaseFrame();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Reuses the existing staging texture when its width and height match the frame, and
        /// otherwise disposes it and builds a new one. All other fields are fixed, so only a size
        /// change causes recreation.
        /// </summary>
        private void EnsureStaging(SharpDX.Direct3D11.Texture2DDescription source)
        {
            if (_staging != null &&
                _staging.Description.Width == source.Width &&
                _staging.Description.Height == source.Height)
            {
                return;
            }

            if (_staging != null)
            {
                _staging.Dispose();
            }

            // Staging usage with CPU read access and no bind flags is the combination Direct3D 11
            // requires for a texture that the CPU maps for reading. The fixed B8G8R8A8 format is
            // what the row copy in TryCapture assumes.
            SharpDX.Direct3D11.Texture2DDescription description =
                new SharpDX.Direct3D11.Texture2DDescription
                {
                    Width = source.Width,
                    Height = source.Height,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                    SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                    Usage = SharpDX.Direct3D11.ResourceUsage.Staging,
                    BindFlags = SharpDX.Direct3D11.BindFlags.None,
                    CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags.Read,
                    OptionFlags = SharpDX.Direct3D11.ResourceOptionFlags.None
                };

            // The device field is the same device that created the duplication, so CopyResource
            // between the frame texture and this texture runs on one device.
            _staging = new SharpDX.Direct3D11.Texture2D(_device, description);
        }

        /// <summary>
        /// Only the three rotated values act. Identity and Unspecified leave the bitmap unchanged.
        /// RotateFlip turns the image clockwise by the given angle.
        /// </summary>
        private static void ApplyRotation(Bitmap bitmap, SharpDX.DXGI.DisplayModeRotation rotation)
        {
            if (rotation == SharpDX.DXGI.DisplayModeRotation.Rotate90)
            {
                bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
            }
            else if (rotation == SharpDX.DXGI.DisplayModeRotation.Rotate180)
            {
                bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
            }
            else if (rotation == SharpDX.DXGI.DisplayModeRotation.Rotate270)
            {
                bitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
            }
        }

        /// <summary>
        /// A second call returns at once. After the first call, _disposed makes TryCapture throw
        /// ObjectDisposedException. Objects are released in the reverse of their creation order.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_staging != null)
            {
                _staging.Dispose();
            }

            if (_duplication != null)
            {
                _duplication.Dispose();
            }

            if (_context != null)
            {
                _context.Dispose();
            }

            if (_device != null)
            {
                _device.Dispose();
            }
        }
    }

    /// <summary>
    /// Keeps one capture source per monitor, keyed by device name without regard to case, so
    /// several callers watching the same monitor share a single duplication. Whichever caller
    /// arrives pulls the next frame, which is stored as Latest with an incremented Version. Each
    /// caller passes the version it last saw and gets a copy only when the stored version differs.
    /// </summary>
    internal static class SharedDxgiCapture
    {
        /// <summary>
        /// Sync guards every other field. Latest belongs to the source and only copies of it leave.
        /// Version rises with each new frame and with each Reset. LatestAt is the UTC time of the
        /// last frame, and RetryAt is the earliest UTC time at which a new capture may be built.
        /// </summary>
        private sealed class Source
        {
            public readonly object Sync = new object();
            public DxgiDesktopCapture Capture;
            public Bitmap Latest;
            public long Version;
            public DateTime LatestAt;
            public DateTime RetryAt;
        }

        private static readonly object SourcesLock = new object();
        /// <summary>
        /// Entries are added by the first TryCapture for a name and are never removed. Reset only
        /// empties an entry.
        /// </summary>
        private static readonly Dictionary<string, Source> Sources = new Dictionary<string, Source>(StringComparer.OrdinalIgnoreCase);

        /// <summary>잠금에서 깨운 뒤에는 기존 DXGI 출력 핸들이 유효하지 않을 수 있으므로
        /// 다음 캡처에서 같은 DeviceName으로 새 출력 핸들을 만들도록 상태를 비웁니다.</summary>
        public static void Reset(string deviceName)
        {
            // The dictionary lock is released before the source lock is taken, so the two locks
            // are never held together, and slow work on one monitor never blocks lookups for
            // another. An unknown name returns without creating an entry.
            Source source;
            lock (SourcesLock)
            {
                if (!Sources.TryGetValue(deviceName, out source))
                {
                    return;
                }
            }

            lock (source.Sync)
            {
                if (source.Capture != null)
                {
                    source.Capture.Dispose();
                    source.Capture = null;
                }

                if (source.Latest != null)
                {
                    source.Latest.Dispose();
                    source.Latest = null;
                }

                // Clearing RetryAt lets the very next TryCapture build a new capture at once
                // instead of waiting out an earlier failure delay. The Version increment counts
                // the reset itself as a change.
                source.LatestAt = DateTime.MinValue;
                source.RetryAt = DateTime.MinValue;
                source.Version++;
                AppLog.Info("DXGI 화면 깨우기 재초기화 · " + deviceName);
            }
        }

        /// <summary>
        /// Returns true only with a new copy, which the caller must dispose, when a frame no older
        /// than 2 seconds exists and its version differs from previousVersion. active reports
        /// whether DXGI is usable for this monitor right now: a live capture or a recent frame. For
        /// example, a first call with -1 stores version 1 and returns it. A next call with 1 on an
        /// unchanged desktop returns false with active true and version 1.
        /// </summary>
        public static bool TryCapture(string deviceName, long previousVersion, out Bitmap bitmap, out bool active, out long version)
        {
            bitmap = null;
            active = false;
            version = previousVersion;

            Source source;
            lock (SourcesLock)
            {
                if (!Sources.TryGetValue(deviceName, out source))
                {
                    // Entries are created lazily under SourcesLock, so two threads asking for the
                    // same new name end up sharing one entry.
                    source = new Source();
                    Sources[deviceName] = source;
                }
            }

            lock (source.Sync)
            {
                // RetryAt starts at DateTime.MinValue, so the first call tries at once. After a
                // failed construction, 30 seconds must pass before another attempt, so a failing
                // setup is not retried on every poll.
                if (source.Capture == null && DateTime.UtcNow >= source.RetryAt)
                {
                    try
                    {
                        source.Capture = new DxgiDesktopCapture(deviceName);
                        AppLog.Info("DXGI 공유 화면 캡처 사용 · " + deviceName);
                    }
                    catch (Exception error)
                    {
                        source.RetryAt = DateTime.UtcNow.AddSeconds(30);
                        AppLog.Info("DXGI 사용 불가, GDI 자동 대체 · " + error.Message);
                    }
                }

                if (source.Capture != null)
                {
                    try
                    {
                        Bitmap frame;
                        // A false result means no new frame. It still counts as active, because
                        // the desktop simply has not changed and Latest is still the current
                        // image.
                        if (source.Capture.TryCapture(out frame))
                        {
                            if (source.Latest != null)
                            {
                                // The old Latest can be disposed here safely, because callers only
                                // ever received copies of it.
                                source.Latest.Dispose();
                            }

                            source.Latest = frame;
                            source.LatestAt = DateTime.UtcNow;
                            source.Version++;
                        }

                        active = true;
                    }
                    catch (Exception error)
                    {
                        // 닫기/잠금 전환 중 DXGI 인터페이스는 자주 무효화됩니다.
                        // 캡처 전체를 멈추지 않고 잠시 뒤 같은 모니터에 새로 연결합니다.
                        source.Capture.Dispose();
                        source.Capture = null;
                        // After a capture that had been working throws, the retry waits 10
                        // seconds, shorter than the 30 used when construction fails. active stays
                        // false unless the check below finds a recent frame.
                        source.RetryAt = DateTime.UtcNow.AddSeconds(10);
                        AppLog.Info("DXGI 재초기화 대기, GDI 자동 대체 · " + error.Message);
                    }
                }

                // A stored frame keeps the source active for 2 seconds after it was captured, even
                // if the capture has since failed. For example, a frame from 1.5 seconds before a
                // failure can still be served for another 0.5 seconds.
                if (source.Latest != null &&
                    DateTime.UtcNow - source.LatestAt <= TimeSpan.FromSeconds(2))
                {
                    active = true;
                    version = source.Version;
                    if (version != previousVersion)
                    {
                        // new Bitmap(Image) makes an independent copy while the lock is held, so
                        // the caller can keep or dispose it even after another thread replaces and
                        // disposes Latest.
                        bitmap = new Bitmap(source.Latest);
                        return true;
                    }
                }
            }

            // When the frame is older than 2 seconds or missing, version goes back as
            // previousVersion, even if Version has moved.
            return false;
        }
    }

    /// <summary>
    /// 넓은 여백과 부드러운 보더를 사용하는 텍스트 중심 카드입니다.
    /// </summary>
    internal sealed class ModernCard : Panel
    {
        /// <summary>
        /// DoubleBuffered lets the base paint and the border draw below reach the screen together,
        /// which prevents visible flicker on resize.
        /// </summary>
        public ModernCard()
        {
            BackColor = UiTheme.Surface;
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen border = new Pen(UiTheme.Border))
            {
                // The right and bottom edges use Width - 1 and Height - 1 because a one-pixel pen
                // covers one pixel beyond the given size. Without that, those edges would fall
                // outside the client area and not show.
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
        }
    }

    /// <summary>
    /// A flat button with a zero-width border and no tab stop that never draws a focus rectangle.
    /// NotifyDefault always forwards false, so the button keeps its flat look even when a form
    /// makes it the default button.
    /// </summary>
    internal sealed class BorderlessIconButton : Button
    {
        protected override bool ShowFocusCues { get { return false; } }

        public BorderlessIconButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            TabStop = false;
            UseVisualStyleBackColor = false;
        }

        public override void NotifyDefault(bool value)
        {
            base.NotifyDefault(false);
        }
    }

    /// <summary>
    /// Each method returns 0 on success and a nonzero code that tells apart which check ran and how
    /// it failed. For example, Run returns 5 when the layout check is false and 6 when any
    /// exception occurs. All methods but CaptureDxgiDevice swallow exceptions without logging them.
    /// </summary>
    internal static class UiSelfTest
    {
        public static int Run()
        {
            try
            {
                // These two calls have to come before the first window is created in the process.
                // SetCompatibleTextRenderingDefault throws once a window exists, which the catch
                // would report as code 6.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (AdminMainForm form = new AdminMainForm(false, true, false))
                {
                    return form.RunLayoutSelfTest() ? 0 : 5;
                }
            }
            catch
            {
                return 6;
            }
        }

        public static int RunHighDpi()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (AdminMainForm form = new AdminMainForm(false, true, false))
                {
                    return form.RunHighDpiLayoutSelfTest() ? 0 : 15;
                }
            }
            catch
            {
                return 16;
            }
        }

        public static int Capture(string path)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (AdminMainForm form = new AdminMainForm(false, true, false))
                {
                    return form.CaptureLayoutPreview(path) ? 0 : 7;
                }
            }
            catch
            {
                return 8;
            }
        }

        public static int CaptureHighDpi(string path)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (AdminMainForm form = new AdminMainForm(false, true, false))
                {
                    return form.CaptureHighDpiLayoutPreview(path) ? 0 : 17;
                }
            }
            catch
            {
                return 18;
            }
        }

        public static int CaptureViewer(string path)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // A fixed 1400×820 size gives the image a known size. Show followed by DoEvents
                // handles pending layout and paint messages before the window is drawn.
                using (RemoteViewForm viewer = new RemoteViewForm(ControllerSession.CreatePreview(), false))
                {
                    viewer.Size = new Size(1400, 820);
                    viewer.Show();
                    Application.DoEvents();

                    using (Bitmap bitmap = new Bitmap(viewer.Width, viewer.Height))
                    {
                        // DrawToBitmap renders the window's controls within the process instead of
                        // reading screen pixels, so windows that overlap it do not appear in the
                        // image.
                        viewer.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                        bitmap.Save(path, ImageFormat.Png);
                    }
                    viewer.Close();
                }

                return File.Exists(path) ? 0 : 9;
            }
            catch
            {
                return 10;
            }
        }

        public static int CaptureDxgi(string path)
        {
            // Returns 31 when there is no primary screen, the same code used when a device name is
            // not found.
            Screen primary = Screen.PrimaryScreen;
            if (primary == null)
            {
                return 31;
            }

            return CaptureDxgiDevice(primary.DeviceName, path);
        }

        /// <summary>GUI 없이 DXGI 프레임 획득을 검증합니다.</summary>
        public static int CaptureDxgiDevice(string deviceName, string path)
        {
            try
            {
                // The name is first checked against Screen.AllScreens, so an unknown monitor
                // returns 31 without touching DXGI.
                Screen screen = null;
                foreach (Screen candidate in Screen.AllScreens)
                {
                    if (string.Equals(candidate.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        screen = candidate;
                        break;
                    }
                }

                if (screen == null)
                {
                    return 31;
                }

                // Versions start at 0 and only increase, so -1 can never equal a stored version,
                // and the first recent frame is always returned.
                long version = -1;
                // Up to 20 polls 50 ms apart give roughly one second for a frame. The codes are 0
                // when the file was saved, 32 when the file is absent after saving, 33 when no
                // frame arrived in time, and 34 when DXGI is inactive or an exception occurred.
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    Bitmap bitmap;
                    bool active;
                    long nextVersion;
                    if (SharedDxgiCapture.TryCapture(screen.DeviceName, version, out bitmap, out active, out nextVersion))
                    {
                        version = nextVersion;
                        using (bitmap)
                        {
                            bitmap.Save(path, ImageFormat.Png);
                        }

                        return File.Exists(path) ? 0 : 32;
                    }

                    if (!active)
                    {
                        // An inactive result means construction failed and the 30-second retry
                        // delay has begun, so further polls within this second could not succeed.
                        // The method returns at once.
                        return 34;
                    }

                    Thread.Sleep(50);
                }

                return 33;
            }
            catch (Exception error)
            {
                AppLog.Error("DXGI 자체 검사 실패", error);
                try
                {
                    // The error details go beside the image as path + ".error.txt". A failure
                    // while writing that file is ignored, so code 34 is still returned.
                    File.WriteAllText(path + ".error.txt", error.ToString(), Encoding.UTF8);
                }
                catch
                {
                }
                return 34;
            }
        }

        public static int CaptureLogin(string path)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (AdminMainForm form = new AdminMainForm(false, true, false))
                {
                    return form.CaptureLoginPreview(path) ? 0 : 11;
                }
            }
            catch
            {
                return 12;
            }
        }

        public static int CaptureFileTransfer(string path)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Both objects are disposed by the nested using blocks, the form first and then
                // the preview session.
                using (ControllerSession session = ControllerSession.CreatePreview())
                using (FileTransferForm form = new FileTransferForm(session, true))
                {
                    form.Show();
                    Application.DoEvents();

                    // 원격 파일 목록은 세션이 비동기로 채웁니다. 렌더링된
                    // 창을 캡처하면 실제 화면과 같은 승인 카드를 검증합니다.
                    Thread.Sleep(100);
                    // The second DoEvents handles messages raised by the asynchronous list fill
                    // during the pause, before the window is drawn.
                    Application.DoEvents();

                    using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                        bitmap.Save(path, ImageFormat.Png);
                    }
                    form.Close();
                }

                return File.Exists(path) ? 0 : 13;
            }
            catch
            {
                return 14;
            }
        }

        public static int CaptureDirectConnect(string path)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // The fixed list mixes online, direct-enabled entries with one offline, disabled
                // entry, so both states appear in the rendered suggestions.
                List<RecentDirectTarget> suggestions = new List<RecentDirectTarget>
                {
                    new RecentDirectTarget
                    {
                        Name = "WORKSTATION-ALPHA",
                        Id = "366720669",
                        Role = "owner",
                        Online = true,
                        DirectEnabled = true,
                        Version = "0.9.61"
                    },
                    new RecentDirectTarget
                    {
                        Name = "DESKTOP-SAMPLE1",
                        Id = "606438091",
                        Role = "manager",
                        Online = true,
                        DirectEnabled = true,
                        Version = "0.9.59"
                    },
                    new RecentDirectTarget
                    {
                        Name = "HOME-OFFICE",
                        Id = "882624310",
                        Role = "manager",
                        Online = false,
                        DirectEnabled = false,
                        Version = "0.9.58"
                    }
                };

                using (DirectConnectForm form = new DirectConnectForm(suggestions, true))
                {
                    form.Show();
                    Application.DoEvents();
                    // 사용자 타이핑 없이 실제 입력과 같은 상태
                    // 변경만 수행해 오른쪽 아래 자동완성 목록 배치를 캡처합니다.
                    if (!form.ShowSuggestionPreview())
                    {
                        // Returns 21 before anything is drawn when the suggestion preview cannot
                        // be shown, so no image is saved for that case.
                        return 21;
                    }
                    Application.DoEvents();

                    using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                        bitmap.Save(path, ImageFormat.Png);
                    }
                    form.Close();
                }

                return File.Exists(path) ? 0 : 19;
            }
            catch
            {
                return 20;
            }
        }

        public static int CapturePermission(string path)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Fixed preview values make every run render the same permission screen content.
                PermissionSession session = new PermissionSession("preview", "366720669", "owner");
                AdminSession admin = new AdminSession("preview", "admin", "preview-password");
                DeviceConfig selfDevice = new DeviceConfig { DeviceId = "366720669", DeviceName = "Workstation_Alpha" };

                using (PermissionAdminForm form = new PermissionAdminForm(session, admin, selfDevice, true))
                {
                    form.Show();
                    Application.DoEvents();

                    using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                        bitmap.Save(path, ImageFormat.Png);
                    }
                    form.Close();
                }

                // Success is judged only by whether the image file exists at the given path after
                // saving.
                return File.Exists(path) ? 0 : 21;
            }
            catch
            {
                return 22;
            }
        }
    }
}
