/*
 * Reads frames of one monitor's area through DXGI desktop duplication (SharpDX). TryOpen gives
 * null where duplication cannot be opened, as on systems without Direct3D 11. Duplicated frames
 * come without the mouse pointer, so the caller draws it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using Rectangle = System.Drawing.Rectangle;
using Resource = SharpDX.DXGI.Resource;

namespace Jallalia.ScreenHelper
{
    /// <summary>
    /// Each instance owns one device, its duplication of one output and a CPU-readable staging
    /// texture, all created together in the constructor and released together in Dispose.
    /// </summary>
    sealed class DesktopFrames : IDisposable
    {
        readonly Device device;
        readonly OutputDuplication duplication;
        readonly Texture2D staging;
        /// <summary>
        /// The area relative to its monitor's top-left corner.
        /// </summary>
        readonly Rectangle region;

        public bool DrawSeparateCursor { get { return true; } }

        DesktopFrames(Adapter1 adapter, Output output, Rectangle region)
        {
            this.region = region;
            // The device is created on the adapter that owns the output, since DuplicateOutput is
            // called with this device.
            device = new Device(adapter);
            using (Output1 output1 = output.QueryInterface<Output1>())
                duplication = output1.DuplicateOutput(device);
            // The staging texture is exactly region-sized with four bytes per pixel, so Read can
            // crop on the GPU and then copy rows straight into a Format32bppRgb bitmap.
            staging = new Texture2D(device, new Texture2DDescription
            {
                Width = region.Width, Height = region.Height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging, BindFlags = BindFlags.None, CpuAccessFlags = CpuAccessFlags.Read,
                OptionFlags = ResourceOptionFlags.None
            });
        }

        /// <summary>
        /// Returns the first output whose desktop bounds contain the whole area, so an area
        /// spanning two monitors gives null; any exception while opening also gives null.
        /// </summary>
        public static DesktopFrames TryOpen(Rectangle area)
        {
            try
            {
                using (Factory1 factory = new Factory1())
                    foreach (Adapter1 adapter in factory.Adapters1)
                        using (adapter)
                            foreach (Output output in adapter.Outputs)
                                using (output)
                                {
                                    var bounds = output.Description.DesktopBounds;
                                    var monitor = Rectangle.FromLTRB(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
                                    if (!monitor.Contains(area)) continue;
                                    // For example, a monitor at X 1920 and an area at X 2000 give
                                    // region X 80; area is a struct copy, so the caller's
                                    // rectangle is unchanged.
                                    area.Offset(-monitor.X, -monitor.Y);
                                    return new DesktopFrames(adapter, output, area);
                                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Copies a new frame into the target's top-left corner; false when none came within
        /// 100 ms. A lost duplication throws an ExternalException.
        /// </summary>
        public bool Read(Bitmap target)
        {
            try
            {
                OutputDuplicateFrameInformation info;
                Resource resource;
                try { duplication.AcquireNextFrame(100, out info, out resource); }
                catch (SharpDXException error) when (error.ResultCode.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code) { return false; }
                try
                {
                    // A zero LastPresentTime means no new desktop image came with this frame, so
                    // staging keeps its earlier contents.
                    if (info.LastPresentTime == 0) return false;
                    using (Texture2D texture = resource.QueryInterface<Texture2D>())
                        device.ImmediateContext.CopySubresourceRegion(texture, 0,
                            new ResourceRegion(region.Left, region.Top, 0, region.Right, region.Bottom, 1), staging, 0);
                }
                finally { resource.Dispose(); duplication.ReleaseFrame(); }
                DataBox box = device.ImmediateContext.MapSubresource(staging, 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
                try
                {
                    // The target must be at least region-sized; only that top-left part is locked.
                    BitmapData data = target.LockBits(new Rectangle(0, 0, region.Width, region.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                    try
                    {
                        // Rows are copied one by one because RowPitch and Stride may both exceed
                        // width × 4.
                        for (int y = 0; y < region.Height; y++)
                            Utilities.CopyMemory(data.Scan0 + y * data.Stride, box.DataPointer + y * box.RowPitch, region.Width * 4);
                    }
                    finally { target.UnlockBits(data); }
                }
                finally { device.ImmediateContext.UnmapSubresource(staging, 0); }
                return true;
            }
            catch (SharpDXException error) { throw new ExternalException(error.Message, error.HResult); }
        }

        public void Dispose()
        {
            // The texture and duplication are released before the device that created them.
            staging.Dispose();
            duplication.Dispose();
            device.Dispose();
        }
    }
}
