namespace Privedor.App;

/// <summary>The host user's answer to an incoming session request.</summary>
public enum SessionDecision
{
    Accept,
    AcceptAndTrust,
    Reject,
}
