#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Privedor.Core.Protocol.PortForward {

  /// <summary>
  /// Descriptor protobuf de los mensajes de port forwarding (túneles TCP bidireccionales).
  /// </summary>
  public static class PortForwardMessagesReflection {

    #region Descriptor
    /// <summary>
    /// Built once in the static constructor and shared afterwards.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static PortForwardMessagesReflection() {
      // Base64 of the serialized descriptor, split across literals. It must stay consistent with
      // the message classes listed below, or parsing and reflection break.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiJQcm90b2NvbC9Qb3J0Rm9yd2FyZE1lc3NhZ2VzLnByb3RvEhJ6YW52aWEu",
            "cG9ydGZvcndhcmQiQQoPUG9ydEZvcndhcmRPcGVuEhIKCmNoYW5uZWxfaWQY",
            "ASABKA0SDAoEaG9zdBgCIAEoCRIMCgRwb3J0GAMgASgNIjMKD1BvcnRGb3J3",
            "YXJkRGF0YRISCgpjaGFubmVsX2lkGAEgASgNEgwKBGRhdGEYAiABKAwiNgoQ",
            "UG9ydEZvcndhcmRDbG9zZRISCgpjaGFubmVsX2lkGAEgASgNEg4KBnJlYXNv",
            "bhgCIAEoCSK8AQoSUG9ydEZvcndhcmRNZXNzYWdlEjMKBG9wZW4YASABKAsy",
            "Iy56YW52aWEucG9ydGZvcndhcmQuUG9ydEZvcndhcmRPcGVuSAASMwoEZGF0",
            "YRgCIAEoCzIjLnphbnZpYS5wb3J0Zm9yd2FyZC5Qb3J0Rm9yd2FyZERhdGFI",
            "ABI1CgVjbG9zZRgDIAEoCzIkLnphbnZpYS5wb3J0Zm9yd2FyZC5Qb3J0Rm9y",
            "d2FyZENsb3NlSABCBQoDbXNnQiOqAiBaYW52aWEuQ29yZS5Qcm90b2NvbC5Q",
            "b3J0Rm9yd2FyZGIGcHJvdG8z"));
      // No dependencies are declared. The type-info entries are matched to messages by position,
      // so their order must follow the message order in the descriptor. PortForwardMessage groups
      // Open, Data and Close into the oneof "Msg", so at most one of them is set.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Privedor.Core.Protocol.PortForward.PortForwardOpen), global::Privedor.Core.Protocol.PortForward.PortForwardOpen.Parser, new[]{ "ChannelId", "Host", "Port" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Privedor.Core.Protocol.PortForward.PortForwardData), global::Privedor.Core.Protocol.PortForward.PortForwardData.Parser, new[]{ "ChannelId", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Privedor.Core.Protocol.PortForward.PortForwardClose), global::Privedor.Core.Protocol.PortForward.PortForwardClose.Parser, new[]{ "ChannelId", "Reason" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Privedor.Core.Protocol.PortForward.PortForwardMessage), global::Privedor.Core.Protocol.PortForward.PortForwardMessage.Parser, new[]{ "Open", "Data", "Close" }, new[]{ "Msg" }, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
