/*
 * Converts an NV12 texture into a BGRA render-target texture on the GPU through the Direct3D 11
 * video processing interfaces. The caller supplies an existing device and context, calls
 * Initialize once with the frame size, and then calls Convert for each frame. Convert does nothing
 * until Initialize has built the video device, video context, enumerator and processor. The width
 * and height stored by Initialize set the source, destination and target rectangles, so both
 * textures are expected to have that size. Dispose releases the video objects in reverse order of
 * creation and leaves the supplied device and context alone.
 */
using System;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZalmeTro.Guest.Rendering;

/// <summary>
/// GPU hardware-accelerated NV12→BGRA konverzija
/// Koristi D3D11 Video Processor API za izvanredne performanse.
/// Eliminira potrebu za CPU-based konverzijom.
/// </summary>
public sealed class NV12ToBgraVideoProcessor : IDisposable
{
    /// <summary>
    /// Owned by the caller; Dispose never releases these two.
    /// </summary>
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    /// <summary>
    /// These stay null until Initialize fills them in order; Dispose skips any that are still null.
    /// </summary>
    private ID3D11VideoDevice? _videoDevice;
    private ID3D11VideoContext? _videoContext;
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    /// <summary>
    /// Convert reads these to build its rectangles, not the textures' own descriptions.
    /// </summary>
    private int _width;
    private int _height;
    /// <summary>
    /// Becomes true only after every step of Initialize has succeeded, and Convert checks it first.
    /// </summary>
    private bool _isInitialized;

    public NV12ToBgraVideoProcessor(ID3D11Device device, ID3D11DeviceContext context)
    {
        _device = device;
        _context = context;
    }

    /// <summary>
    /// Inicijaliziraj Video Processor za konverziju s zadanom rezolucijom
    /// </summary>
    public bool Initialize(int width, int height)
    {
        // Any exception becomes false. Objects created before a failure stay in their fields and
        // are released only by Dispose.
        try
        {
            // Stored before any query, so even a failed attempt replaces the previous size.
            _width = width;
            _height = height;

            Console.WriteLine($"[NV12ToBgraVideoProcessor] Initializing for {width}x{height}...");

            // Query ID3D11VideoDevice
            _videoDevice = _device.QueryInterface<ID3D11VideoDevice>();
            if (_videoDevice == null)
            {
                Console.WriteLine("❌ [NV12ToBgraVideoProcessor] Failed to get ID3D11VideoDevice");
                return false;
            }

            // Query ID3D11VideoContext
            _videoContext = _context.QueryInterface<ID3D11VideoContext>();
            if (_videoContext == null)
            {
                Console.WriteLine("❌ [NV12ToBgraVideoProcessor] Failed to get ID3D11VideoContext");
                return false;
            }

            // Create Video Processor Content Description
            var contentDesc = new VideoProcessorContentDescription
            {
                InputFrameFormat = VideoFrameFormat.Progressive,
                InputFrameRate = new Rational(60, 1),
                InputWidth = (uint)width,
                InputHeight = (uint)height,
                OutputFrameRate = new Rational(60, 1),
                OutputWidth = (uint)width,
                OutputHeight = (uint)height,
                Usage = VideoUsage.PlaybackNormal
            };

            // Create Video Processor Enumerator
            _enumerator = _videoDevice.CreateVideoProcessorEnumerator(contentDesc);
            // The enumerator is built for progressive frames whose input and output sizes are
            // equal, so no scaling is requested.
            if (_enumerator == null)
            {
                Console.WriteLine("❌ [NV12ToBgraVideoProcessor] Failed to create VideoProcessorEnumerator");
                return false;
            }

            // Create Video Processor  
            _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);
            if (_processor == null)
            {
                Console.WriteLine("❌ [NV12ToBgraVideoProcessor] Failed to create VideoProcessor");
                return false;
            }

            Console.WriteLine("✅ [NV12ToBgraVideoProcessor] Initialized successfully (hardware-accelerated)");
            _isInitialized = true;
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ [NV12ToBgraVideoProcessor] Initialization failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Konvertiraj NV12 teksturu u BGRA teksturu koristeći GPU Video Processor.
    /// Potpuna hardware akceleracija, bez CPU konverzije.
    /// </summary>
    public bool Convert(ID3D11Texture2D nv12Texture, ID3D11Texture2D bgraTexture, int arraySlice = 0)
    {
        // _videoDevice is not checked here, but _isInitialized is set only after it was obtained,
        // which is why it is dereferenced with ! below.
        if (!_isInitialized || _processor == null || _videoContext == null || _enumerator == null)
        {
            Console.WriteLine("⚠️ [NV12ToBgraVideoProcessor] Not initialized");
            return false;
        }

        try
        {
            // The description is read only to confirm the render-target binding, which the video
            // processor output view requires.
            var bgraDesc = bgraTexture.Description;

            // Verify BGRA is render target
            if ((bgraDesc.BindFlags & BindFlags.RenderTarget) == 0)
            {
                Console.WriteLine("❌ [NV12ToBgraVideoProcessor] BGRA texture missing RenderTarget bind flag");
                return false;
            }

            // Create input view (NV12 source)
            var inputViewDesc = new VideoProcessorInputViewDescription
            {
                FourCC = 0,
                ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorInputView
                {
                    MipSlice = 0,
                    ArraySlice = (uint)arraySlice
                }
            };

            // FourCC 0 keeps the texture's own format. ArraySlice picks one slice when the NV12
            // source is a texture array. Both views are created and disposed on every call.
            using (var inputView = _videoDevice!.CreateVideoProcessorInputView(nv12Texture, _enumerator, inputViewDesc))
            {
                if (inputView == null)
                {
                    Console.WriteLine("❌ [NV12ToBgraVideoProcessor] Failed to create input view");
                    return false;
                }

                // Create output view (BGRA destination)
                var outputViewDesc = new VideoProcessorOutputViewDescription
                {
                    ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                    Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 }
                };

                // MipSlice 0 means the processor writes into the top mip level of the BGRA
                // texture.
                using (var outputView = _videoDevice.CreateVideoProcessorOutputView(bgraTexture, _enumerator, outputViewDesc))
                {
                    if (outputView == null)
                    {
                        Console.WriteLine("❌ [NV12ToBgraVideoProcessor] Failed to create output view");
                        return false;
                    }

                    // Set stream parameters
                    var colorSpace = new VideoProcessorColorSpace
                    {
                        Usage = 0, // Playback
                        RGB_Range = 0, // Full range (0-255)
                        YCbCr_Matrix = 0, // BT.601
                        YCbCr_xvYCC = 0,
                        Nominal_Range = 2 // Full range (0-255)
                    };

                    // The color spaces are set again before every blit. The output is full-range
                    // RGB and the input is treated as studio-range BT.601. As a result, luma 16
                    // maps to black (0) and luma 235 maps to white (255).
                    _videoContext.VideoProcessorSetOutputColorSpace(_processor, colorSpace);

                    var streamCS = new VideoProcessorColorSpace
                    {
                        Usage = 0,
                        RGB_Range = 0,
                        YCbCr_Matrix = 0,
                        YCbCr_xvYCC = 0,
                        Nominal_Range = 1 // Studio range (16-235 for YCbCr)
                    };

                    // Stream index 0 matches the single stream passed to the blit.
                    _videoContext.VideoProcessorSetStreamColorSpace(_processor, 0, streamCS);

                    // Set scaling to 1:1 (no resize)
                    var sourceRect = new Vortice.Mathematics.RectI(0, 0, _width, _height);
                    // Both rectangles come from the stored size, so a 1920x1080 initialization
                    // reads and writes the same 1920x1080 region at origin 0,0 with no resize.
                    _videoContext.VideoProcessorSetStreamSourceRect(_processor, 0, true, sourceRect);

                    var destRect = new Vortice.Mathematics.RectI(0, 0, _width, _height);
                    _videoContext.VideoProcessorSetStreamDestRect(_processor, 0, true, destRect);
                    // The target rectangle limits which part of the BGRA texture the blit writes.
                    _videoContext.VideoProcessorSetOutputTargetRect(_processor, true, destRect);

                    // Execute video processor blit
                    var stream = new VideoProcessorStream
                    {
                        Enable = true,
                        OutputIndex = 0,
                        InputFrameOrField = 0,
                        PastFrames = 0,
                        FutureFrames = 0,
                        InputSurface = inputView
                    };

                    // Writes output frame 0 from a single enabled stream. With zero past and
                    // future frames, no reference frames are used.
                    _videoContext.VideoProcessorBlt(_processor,outputView, 0, 1, new[] { stream });
                    // True means only that the blit call returned without throwing.
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // Failures from view creation or the blit arrive here. The using blocks have already
            // released any views that were created.
            Console.WriteLine($"❌ [NV12ToBgraVideoProcessor] Conversion failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Safe to call after a failed Initialize, because each release is skipped when its field is
    /// null.
    /// </summary>
    public void Dispose()
    {
        _processor?.Dispose();
        _enumerator?.Dispose();
        _videoContext?.Dispose();
        _videoDevice?.Dispose();
        Console.WriteLine("🗑️ [NV12ToBgraVideoProcessor] Disposed");
    }
}
