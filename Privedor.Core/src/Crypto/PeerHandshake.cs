/*
 * Runs both ends of the E2E handshake in one process, expecting what one side writes to its stream
 * to be readable from the other side's stream. The two KeyExchange messages travel as plain frames
 * with sequence 0. Once both sides have derived keys, the responder sends its encrypted
 * SessionReady first, and the initiator checks it before answering with its own. Each read waits
 * for the frame written just before it, so the steps must stay in this order. A different password
 * on either side yields a different tag and a ProtocolException.
 */
using System.Security.Cryptography;
using Google.Protobuf;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.Session;

namespace Privedor.Core.Crypto;

public static class PeerHandshake
{
	public static async Task<(PeerSession Initiator, PeerSession Responder)> CompleteAsync(
		DeviceIdentity initiatorIdentity, Stream initiatorStream,
		DeviceIdentity responderIdentity, Stream responderStream,
		string? password = null, CancellationToken ct = default)
	{
		PeerSession initiator = new(initiatorIdentity, isInitiator: true, password);
		PeerSession responder = new(responderIdentity, isInitiator: false, password);

		KeyExchange initiatorExchange = initiator.CreateKeyExchange();
		await new Frame(FrameType.KeyExchange, 0, 0, 0, initiatorExchange.ToByteArray())
			.WriteAsync(initiatorStream, ct);

		Frame hello = await Frame.ReadAsync(responderStream, ct);
		responder.ProcessKeyExchange(KeyExchange.Parser.ParseFrom(hello.Payload));

		KeyExchange responderExchange = responder.CreateKeyExchange();
		await new Frame(FrameType.KeyExchange, 0, 0, 0, responderExchange.ToByteArray())
			.WriteAsync(responderStream, ct);

		Frame reply = await Frame.ReadAsync(initiatorStream, ct);
		initiator.ProcessKeyExchange(KeyExchange.Parser.ParseFrom(reply.Payload));

		byte[] responderReady = responder.CreateSessionReady();
		await responder.Encrypt(MessageType.SessionReady, responderReady).WriteAsync(responderStream, ct);
		Frame initiatorFrame = await Frame.ReadAsync(initiatorStream, ct);
		if (!initiator.TryDecrypt(initiatorFrame, out _, out byte[] initiatorPayload)
			|| !initiator.VerifySessionReady(initiatorPayload))
			throw new ProtocolException("El iniciador no pudo verificar el handshake E2E");

		byte[] initiatorReady = initiator.CreateSessionReady();
		await initiator.Encrypt(MessageType.SessionReady, initiatorReady).WriteAsync(initiatorStream, ct);
		Frame responderFrame = await Frame.ReadAsync(responderStream, ct);
		if (!responder.TryDecrypt(responderFrame, out _, out byte[] responderPayload)
			|| !responder.VerifySessionReady(responderPayload))
			throw new ProtocolException("El responder no pudo verificar el handshake E2E");

		return (initiator, responder);
	}
}
