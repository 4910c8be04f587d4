// Stand-in for the Sdcb.FFmpeg package (not served by NuGet): only the members that H264Encoder and
// H264Decoder call, handing on to Debian bookworm's FFmpeg 5.1 (libavcodec59, libavutil57).
// Struct fields sit at the offsets of FFmpeg 5.1's headers, the same on x64 and arm64.
using System.Runtime.InteropServices;

namespace Sdcb.FFmpeg.Raw
{
    public enum AVCodecID { AV_CODEC_ID_H264 = 27 }

    public enum AVPixelFormat { Yuv420p = 0 }

    public enum AVPictureType { None = 0, I = 1 }

    public struct AVRational
    {
        public int num;
        public int den;

        public AVRational(int num, int den)
        {
            this.num = num;
            this.den = den;
        }
    }

    /// <summary>
    /// Empty in this stub, so an AVCodec can only be passed by pointer back to FFmpeg. The
    /// package's AVCodec declares FFmpeg's fields, such as name and id.
    /// </summary>
    public struct AVCodec { }

    public struct AVDictionary { }

    /// <summary>
    /// Only these eight fields are declared, at fixed offsets, so this struct is far smaller than
    /// FFmpeg's AVCodecContext. It is only sound behind a pointer that FFmpeg allocated, whereas
    /// the package declares every field.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct AVCodecContext
    {
        [FieldOffset(56)] public long bit_rate;
        [FieldOffset(100)] public AVRational time_base;
        [FieldOffset(116)] public int width;
        [FieldOffset(120)] public int height;
        [FieldOffset(132)] public int gop_size;
        [FieldOffset(136)] public AVPixelFormat pix_fmt;
        [FieldOffset(160)] public int max_b_frames;
        [FieldOffset(712)] public AVRational framerate;
    }

    public unsafe struct FramePlanes
    {
        private fixed long _planes[8];

        public byte* this[int index] => (byte*)_planes[index];
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVFrame
    {
        [FieldOffset(0)] public FramePlanes data;
        [FieldOffset(64)] public fixed int linesize[8];
        [FieldOffset(104)] public int width;
        [FieldOffset(108)] public int height;
        [FieldOffset(116)] public int format;
        [FieldOffset(124)] public AVPictureType pict_type;
        [FieldOffset(136)] public long pts;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVPacket
    {
        [FieldOffset(24)] public byte* data;
        [FieldOffset(32)] public int size;
        [FieldOffset(40)] public int flags;
    }

    public static unsafe class ffmpeg
    {
        private const string AvCodec = "libavcodec.so.59";
        private const string AvUtil = "libavutil.so.57";

        public const int AV_PKT_FLAG_KEY = 1;

        [DllImport(AvCodec)] public static extern AVCodec* avcodec_find_decoder(AVCodecID id);
        [DllImport(AvCodec)] public static extern AVCodec* avcodec_find_encoder_by_name(string name);
        [DllImport(AvCodec)] public static extern AVCodecContext* avcodec_alloc_context3(AVCodec* codec);
        [DllImport(AvCodec)] public static extern int avcodec_open2(AVCodecContext* context, AVCodec* codec, AVDictionary** options);
        [DllImport(AvCodec)] public static extern void avcodec_free_context(AVCodecContext** context);
        [DllImport(AvCodec)] public static extern int avcodec_send_packet(AVCodecContext* context, AVPacket* packet);
        [DllImport(AvCodec)] public static extern int avcodec_receive_frame(AVCodecContext* context, AVFrame* frame);
        [DllImport(AvCodec)] public static extern int avcodec_send_frame(AVCodecContext* context, AVFrame* frame);
        [DllImport(AvCodec)] public static extern int avcodec_receive_packet(AVCodecContext* context, AVPacket* packet);
        [DllImport(AvCodec)] public static extern AVPacket* av_packet_alloc();
        [DllImport(AvCodec)] public static extern void av_packet_free(AVPacket** packet);
        [DllImport(AvUtil)] public static extern AVFrame* av_frame_alloc();
        [DllImport(AvUtil)] public static extern void av_frame_free(AVFrame** frame);
        [DllImport(AvUtil)] public static extern int av_frame_get_buffer(AVFrame* frame, int align);
        [DllImport(AvUtil)] public static extern int av_frame_make_writable(AVFrame* frame);
        [DllImport(AvUtil)] public static extern int av_dict_set(AVDictionary** options, string key, string value, int flags);
        [DllImport(AvUtil)] public static extern void av_dict_free(AVDictionary** options);
    }
}
