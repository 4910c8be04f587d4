using Google.Protobuf.Reflection;
using System;

namespace Privedor.Core.Protocol.Audio;

public static class AudioMessagesReflection
{
    public static FileDescriptor Descriptor => descriptor;

    static AudioMessagesReflection()
    {
        byte[] descriptorData = System.Convert.FromBase64String(string.Concat(new string[]
        {
            "ChxQcm90b2NvbC9BdWRpb01lc3NhZ2VzLnByb3RvEgx6YW52aWEuYXVkaW8i",
            "cQoKQXVkaW9GcmFtZRITCgtzYW1wbGVfcmF0ZRgBIAEoBRIQCghjaGFubmVs",
            "cxgCIAEoBRIVCg1mcmFtZV9zYW1wbGVzGAMgASgFEhQKDHRpbWVzdGFtcF9t",
            "cxgEIAEoAxIPCgdwYXlsb2FkGAUgASgMQh2qAhpaYW52aWEuQ29yZS5Qcm90",
            "b2NvbC5BdWRpb2IGcHJvdG8z"
        }));
        // The name array must follow the field order in the descriptor, so reordering either one
        // maps values to the wrong AudioFrame properties.
        descriptor = FileDescriptor.FromGeneratedCode(descriptorData, new FileDescriptor[0], new GeneratedClrTypeInfo(null, null, new GeneratedClrTypeInfo[1]
        {
            new GeneratedClrTypeInfo(typeof(AudioFrame), AudioFrame.Parser, new string[5] { "SampleRate", "Channels", "FrameSamples", "TimestampMs", "Payload" }, null, null, null, null)
        }));
    }

    /// <summary>
    /// Static field initializers run before the static constructor body, so this null is always
    /// replaced before Descriptor is read.
    /// </summary>
    static FileDescriptor descriptor = null!;
}
