using System;
using FFmpeg.AutoGen;

namespace ZalmeTro.Guest.Decoding
{
    public sealed partial class SoftwareDecoder
    {
        /// <summary>
        /// Decode one access unit (Annex-B): parser → decoder → BGRA → OnFrameDecoded
        /// </summary>
        public unsafe bool DecodeFrame(byte[] data, long captureUtcTicks)
        {
            if (_isDisposed || _codecContext == null)
                return false;

            _decodeAttempts++;
            _parserContext->flags |= ffmpeg.PARSER_FLAG_COMPLETE_FRAMES;  // each call carries one whole access unit

            fixed (byte* input = data)
            {
                byte* next = input;
                int remaining = data.Length;

                while (remaining > 0)
                {
                    int used = ffmpeg.av_parser_parse2(_parserContext, _codecContext, &_packet->data, &_packet->size,
                        next, remaining, ffmpeg.AV_NOPTS_VALUE, ffmpeg.AV_NOPTS_VALUE, 0);
                    if (used < 0)
                        return Fail("Parser error", used);

                    next += used;
                    remaining -= used;

                    if (_packet->size == 0)
                        continue;

                    int ret = ffmpeg.avcodec_send_packet(_codecContext, _packet);
                    if (ret < 0)
                        return Fail("avcodec_send_packet failed", ret);

                    while ((ret = ffmpeg.avcodec_receive_frame(_codecContext, _frame)) == 0)
                    {
                        OnFrameDecoded?.Invoke(ConvertToBgra(captureUtcTicks));
                        ffmpeg.av_frame_unref(_frame);
                    }

                    if (ret != ffmpeg.AVERROR(ffmpeg.EAGAIN) && ret != ffmpeg.AVERROR_EOF)
                        return Fail("avcodec_receive_frame failed", ret);
                }
            }

            _decodeSuccess++;
            return true;
        }

        private unsafe DecodedVideoFrame ConvertToBgra(long captureUtcTicks)
        {
            _width = _frame->width;
            _height = _frame->height;

            // Scaler and BGRA frame are made again when the picture size changes
            if (_swsContext == null || _lastSwsWidth != _width || _lastSwsHeight != _height)
            {
                ffmpeg.sws_freeContext(_swsContext);
                _swsContext = ffmpeg.sws_getContext(_width, _height, (AVPixelFormat)_frame->format,
                    _width, _height, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);

                ffmpeg.av_frame_unref(_bgraFrame);
                _bgraFrame->format = (int)AVPixelFormat.AV_PIX_FMT_BGRA;
                _bgraFrame->width = _width;
                _bgraFrame->height = _height;
                ffmpeg.av_frame_get_buffer(_bgraFrame, 32);

                _lastSwsWidth = _width;
                _lastSwsHeight = _height;
                OnLog?.Invoke($"[SOFTWARE] Output size {_width}x{_height}");
            }

            ffmpeg.sws_scale(_swsContext, _frame->data, _frame->linesize, 0, _height, _bgraFrame->data, _bgraFrame->linesize);

            int rowBytes = _width * 4;
            var bgra = new byte[rowBytes * _height];
            fixed (byte* dst = bgra)
            {
                for (int y = 0; y < _height; y++)
                    Buffer.MemoryCopy(_bgraFrame->data[0] + y * _bgraFrame->linesize[0], dst + y * rowBytes, rowBytes, rowBytes);
            }

            return new DecodedVideoFrame { Width = _width, Height = _height, Data = bgra, CaptureUtcTicks = captureUtcTicks };
        }

        private bool Fail(string what, int error)
        {
            _decodeErrors++;
            OnError?.Invoke($"{what}: {error}");
            return false;
        }
    }
}
