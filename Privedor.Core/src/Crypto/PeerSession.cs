/*
 * Sets up one end-to-end encrypted peer channel. Each side signs a fresh X25519 key with its
 * Ed25519 identity and checks the peer's signature. From the shared secret it derives a master key
 * bound to both identity and ephemeral keys, then two directional frame keys and two media keys. A
 * SessionReady exchange proves both sides hold the same master and password before
 * HandshakeComplete is set. Encrypt and TryDecrypt then seal and open Data frames with
 * ChaCha20-Poly1305, using the frame header as associated data and a rising sequence number
 * against replay.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Google.Protobuf;
using NSec.Cryptography;
using Privedor.Core.Protocol;
using Privedor.Core.Protocol.Session;

namespace Privedor.Core.Crypto;

public sealed class PeerSession : IDisposable
{
	private static readonly SignatureAlgorithm SigAlg = SignatureAlgorithm.Ed25519;
	private static readonly KeyAgreementAlgorithm KaAlg = KeyAgreementAlgorithm.X25519;
	private static readonly AeadAlgorithm Aead = AeadAlgorithm.ChaCha20Poly1305;
	private const string KeyContextPrefix = "Privedor|E2E|v1";
	private const string SendInfo = "Privedor|Send", RecvInfo = "Privedor|Recv", ReadyLabel = "Privedor|Ready";
	private const string MediaInitToRespInfo = "Privedor|MediaInitToResp", MediaRespToInitInfo = "Privedor|MediaRespToInit";

	private readonly DeviceIdentity _identity;
	private readonly byte[] _passwordBytes;
	private byte[]? _passwordHash;
	private Key? _ephemeral;
	private byte[]? _peerIdentityPub;
	private byte[]? _peerEphemeralPub;
	private byte[]? _keyContext;
	private byte[]? _master;
	private byte[]? _mediaSendKey;
	private byte[]? _mediaRecvKey;
	private Key? _sendKeyObj;
	private Key? _recvKeyObj;
	/// <summary>
	/// Both counters start at 0 and Encrypt increments before use, so the first encrypted frame
	/// carries sequence 1, which TryDecrypt's strictly-greater check accepts.
	/// </summary>
	private uint _sendSeq;
	private uint _recvSeq;

	public bool HandshakeComplete { get; private set; }
	public bool IsInitiator { get; }
	public string PeerDeviceId { get; private set; } = "";
	public string PeerDeviceName { get; private set; } = "";

	/// <summary>
	/// Empty until DeriveKeys runs; the initiator's send key equals the responder's receive key.
	/// </summary>
	public byte[] MediaSendKey => _mediaSendKey ?? Array.Empty<byte>();
	public byte[] MediaRecvKey => _mediaRecvKey ?? Array.Empty<byte>();

	public PeerSession(DeviceIdentity identity, bool isInitiator, string? password = null)
	{
		_identity = identity;
		IsInitiator = isInitiator;
		// Null and empty passwords both become an empty array, which ComputeVerificationTag treats
		// as no password.
		_passwordBytes = string.IsNullOrEmpty(password) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(password);
	}

	public KeyExchange CreateKeyExchange()
	{
		// Reuses the ephemeral key if ProcessKeyExchange already made it, so the advertised public
		// key is the one the shared secret used.
		EnsureEphemeral();
		byte[] ephemeralPublicKey = _ephemeral!.PublicKey.Export(KeyBlobFormat.RawPublicKey);
		return new KeyExchange
		{
			DeviceId = _identity.DeviceId,
			DeviceName = _identity.DeviceName,
			IdentityPublicKey = ByteString.CopyFrom(_identity.IdentityPublicKey),
			EphemeralPublicKey = ByteString.CopyFrom(ephemeralPublicKey),
			Signature = ByteString.CopyFrom(_identity.Sign(ephemeralPublicKey))
		};
	}

	public void ProcessKeyExchange(KeyExchange message)
	{
		// Only one exchange is accepted per session; a second one throws before any stored key is
		// replaced.
		if (_peerEphemeralPub != null)
			throw new ProtocolException("KeyExchange duplicado");
		_peerIdentityPub = message.IdentityPublicKey.ToByteArray();
		_peerEphemeralPub = message.EphemeralPublicKey.ToByteArray();
		PeerDeviceId = message.DeviceId;
		PeerDeviceName = message.DeviceName;
		PublicKey peerIdentity = PublicKey.Import(SigAlg, _peerIdentityPub, KeyBlobFormat.RawPublicKey);
		if (!SigAlg.Verify(peerIdentity, _peerEphemeralPub, message.Signature.ToByteArray()))
			throw new ProtocolException("Firma Ed25519 del peer inválida");
		// The responder can process the peer's message before creating its own, so its ephemeral
		// key may be generated here.
		EnsureEphemeral();
		DeriveKeys();
	}

	/// <summary>
	/// Needs the keys from ProcessKeyExchange. The timestamp is sent, but VerifySessionReady
	/// compares only the tag.
	/// </summary>
	public byte[] CreateSessionReady()
	{
		if (_master == null || _keyContext == null)
			throw new InvalidOperationException("Handshake incompleto");
		return new SessionReady { VerificationTag = ByteString.CopyFrom(ComputeVerificationTag()), Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }.ToByteArray();
	}

	public bool VerifySessionReady(byte[] innerPayload)
	{
		SessionReady ready = SessionReady.Parser.ParseFrom(innerPayload);
		// HandshakeComplete is set only on a match and is never reset.
		bool ok = CryptographicOperations.FixedTimeEquals(ComputeVerificationTag(), ready.VerificationTag.ToByteArray());
		if (ok)
			HandshakeComplete = true;
		return ok;
	}

	/// <summary>
	/// Tag = HMAC-SHA256(master, context || Argon2id(UTF-8 password, salt = context)). Example: the
	/// context is 15 label bytes plus four 32-byte keys, 143 bytes in all; a password adds its
	/// 32-byte Argon2id hash, 175 bytes. The slow hash, salted per session, makes each guess at a
	/// captured tag cost a full Argon2id run.
	/// </summary>
	private byte[] ComputeVerificationTag()
	{
		byte[] readyContext = _keyContext!;
		if (_passwordBytes.Length == 0)
			return HMACSHA256.HashData(_master!, readyContext);
		// Both sides build the same context, so the tag each sends equals the tag the other
		// expects. The hash is cached, so a session runs it at most once.
		_passwordHash ??= PasswordHasher.HashPassword(Encoding.UTF8.GetString(_passwordBytes), readyContext);
		byte[] bound = new byte[readyContext.Length + _passwordHash.Length];
		readyContext.CopyTo(bound, 0);
		_passwordHash.CopyTo(bound, readyContext.Length);
		return HMACSHA256.HashData(_master!, bound);
	}

	public Frame Encrypt(MessageType messageType, ReadOnlySpan<byte> data, ushort streamId = 0)
	{
		// Needs only the send key, not HandshakeComplete, which lets SessionReady itself travel
		// encrypted.
		if (_sendKeyObj == null)
			throw new InvalidOperationException("Handshake incompleto");
		_sendSeq++;
		// The message type becomes the first plaintext byte. A 10-byte message becomes 11
		// plaintext bytes and a 27-byte payload once the 16-byte Poly1305 tag is added.
		byte[] plain = new byte[data.Length + 1];
		plain[0] = (byte)messageType;
		data.CopyTo(plain.AsSpan(1));
		int payloadLength = plain.Length + Aead.TagSize;
		byte[] header = new byte[16];
		// This header is the associated data, so the receiver must present exactly these 16 bytes,
		// including payloadLength, or authentication fails.
		FrameCodec.WriteHeader(header, FrameType.Data, 0, streamId, _sendSeq, payloadLength);
		byte[] nonce = MakeNonce(streamId, _sendSeq);
		byte[] ciphertext = Aead.Encrypt(_sendKeyObj, nonce, header, plain);
		return new Frame(FrameType.Data, 0, streamId, _sendSeq, ciphertext);
	}

	public bool TryDecrypt(Frame frame, out MessageType messageType, out byte[] data)
	{
		messageType = 0;
		data = Array.Empty<byte>();
		if (_recvKeyObj == null)
			return false;
		if (frame.Type != FrameType.Data)
			return false;
		// Frames at or below the last accepted sequence are refused before decryption, so a
		// replayed or reordered frame fails even if authentic.
		if (frame.SequenceId <= _recvSeq)
			return false;
		try
		{
			byte[]? plain = Aead.Decrypt(_recvKeyObj, MakeNonce(frame.StreamId, frame.SequenceId), frame.HeaderBytes, frame.Payload);
			if (plain == null)
				return false;
			// The counter advances only after authentication succeeds, so rejected frames never
			// move it.
			_recvSeq = frame.SequenceId;
			messageType = (MessageType)plain[0];
			data = plain[1..];
			return true;
		}
		catch (CryptographicException)
		{
			return false;
		}
	}

	private void EnsureEphemeral()
	{
		_ephemeral ??= Key.Create(KaAlg);
	}

	private void DeriveKeys()
	{
		byte[] myEphemeralPublicKey = _ephemeral!.PublicKey.Export(KeyBlobFormat.RawPublicKey);
		SharedSecretCreationParameters parameters = new() { ExportPolicy = KeyExportPolicies.AllowPlaintextExport };
		using SharedSecret shared = KaAlg.Agree(_ephemeral, PublicKey.Import(KaAlg, _peerEphemeralPub!, KeyBlobFormat.RawPublicKey), parameters)!;
		byte[] raw = shared.Export(SharedSecretBlobFormat.RawSharedSecret);
		// Identity keys and ephemeral keys are each sorted byte-wise, so both ends build the same
		// context regardless of role.
		_keyContext = BuildKeyContext(_identity.IdentityPublicKey, _peerIdentityPub!, myEphemeralPublicKey, _peerEphemeralPub!);
		_master = HKDF.DeriveKey(HashAlgorithmName.SHA256, raw, 32, null, _keyContext);
		byte[] sendKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, _master, 32, null, Encoding.UTF8.GetBytes(SendInfo));
		byte[] recvKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, _master, 32, null, Encoding.UTF8.GetBytes(RecvInfo));
		// Each direction uses a distinct key: the initiator sends with the "Send" key, and the
		// responder imports it for receiving.
		if (IsInitiator)
		{
			_sendKeyObj = Key.Import(Aead, sendKey, KeyBlobFormat.RawSymmetricKey);
			_recvKeyObj = Key.Import(Aead, recvKey, KeyBlobFormat.RawSymmetricKey);
		}
		else
		{
			_sendKeyObj = Key.Import(Aead, recvKey, KeyBlobFormat.RawSymmetricKey);
			_recvKeyObj = Key.Import(Aead, sendKey, KeyBlobFormat.RawSymmetricKey);
		}

		byte[] mediaInitToResp = HKDF.DeriveKey(HashAlgorithmName.SHA256, _master, 32, null, Encoding.UTF8.GetBytes(MediaInitToRespInfo));
		byte[] mediaRespToInit = HKDF.DeriveKey(HashAlgorithmName.SHA256, _master, 32, null, Encoding.UTF8.GetBytes(MediaRespToInitInfo));
		if (IsInitiator)
		{
			_mediaSendKey = mediaInitToResp;
			_mediaRecvKey = mediaRespToInit;
		}
		else
		{
			_mediaSendKey = mediaRespToInit;
			_mediaRecvKey = mediaInitToResp;
		}
	}

	private static byte[] BuildKeyContext(byte[] idA, byte[] idB, byte[] ephA, byte[] ephB)
	{
		byte[] firstId = idA.AsSpan().SequenceCompareTo(idB) <= 0 ? idA : idB;
		byte[] secondId = firstId == idA ? idB : idA;
		byte[] firstEph = ephA.AsSpan().SequenceCompareTo(ephB) <= 0 ? ephA : ephB;
		byte[] secondEph = firstEph == ephA ? ephB : ephA;
		byte[] label = Encoding.UTF8.GetBytes(KeyContextPrefix);
		byte[] output = new byte[label.Length + firstId.Length + secondId.Length + firstEph.Length + secondEph.Length];
		label.CopyTo(output, 0);
		firstId.CopyTo(output, label.Length);
		secondId.CopyTo(output, label.Length + firstId.Length);
		firstEph.CopyTo(output, label.Length + firstId.Length + secondId.Length);
		secondEph.CopyTo(output, label.Length + firstId.Length + secondId.Length + firstEph.Length);
		return output;
	}

	/// <summary>
	/// Stream 2 with sequence 5 gives the 12 bytes 02 00 00 00 05 00 00 00 00 00 00 00: the stream
	/// id in bytes 0–1 and the sequence in bytes 4–7, little-endian.
	/// </summary>
	private static byte[] MakeNonce(ushort streamId, uint sequence)
	{
		byte[] nonce = new byte[Aead.NonceSize];
		BinaryPrimitives.WriteUInt16LittleEndian(nonce, streamId);
		BinaryPrimitives.WriteUInt32LittleEndian(nonce.AsSpan(4), sequence);
		return nonce;
	}

	public void Dispose()
	{
		_ephemeral?.Dispose();
		_sendKeyObj?.Dispose();
		_recvKeyObj?.Dispose();
	}
}
