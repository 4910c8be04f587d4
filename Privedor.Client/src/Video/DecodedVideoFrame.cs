/*
 * Planar 4:2:0 picture: a full-size Y plane plus quarter-size U and V planes.
 */
namespace Privedor.Client.Video;

public sealed record DecodedVideoFrame(int Width, int Height, byte[] Y, byte[] U, byte[] V);
