/*
 * Shows who is asking for a session and turns the user's button choice into a SessionDecision
 * delivered through Result. Every button goes through Finish, which records the choice and closes
 * the window. OnClosed then tries to record Reject, which TrySetResult ignores once a choice is
 * set, so any other way of closing counts as rejection.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Privedor.App;

// Ventana con tres botones: Aceptar / Confiar y aceptar / Rechazar. Resuelve
// el TaskCompletionSource con la decisión del usuario.
public partial class SessionPromptWindow : Window
{
    public SessionPromptWindow()
        : this(string.Empty, string.Empty)
    {
    }

    /// <summary>
    /// Continuations run asynchronously, so code awaiting Result does not run inline inside Finish
    /// before Close.
    /// </summary>
    private readonly TaskCompletionSource<SessionDecision> _result =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SessionPromptWindow(string requesterId, string requesterName)
    {
        InitializeComponent();
        RequesterText.Text = requesterName + " (" + requesterId + ")";

        AcceptButton.Click += (_, _) => Finish(SessionDecision.Accept);
        RejectButton.Click += (_, _) => Finish(SessionDecision.Reject);
        TrustButton.Click += (_, _) => Finish(SessionDecision.AcceptAndTrust);
    }

    public Task<SessionDecision> Result => _result.Task;

    // Asigna la ventana propietaria.
    public void SetOwner(Window owner) => Owner = owner;

    private void Finish(SessionDecision decision)
    {
        _result.TrySetResult(decision);
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _result.TrySetResult(SessionDecision.Reject);
        base.OnClosed(e);
    }
}
