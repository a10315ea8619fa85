using Quavimex.Agent.Interop;
using Quavimex.Agent.Transitions;

namespace Quavimex.Agent;

/// <summary>
/// Owner ↔ ephemeral-renter switching: Prepare() saves the owner's Winlogon settings, creates
/// the ephemeral account, locks the sandbox and runs the chosen transition to the renter.
/// Restore() undoes all of it and hands the machine back to the owner.
/// </summary>
public static class Session
{
    /// <summary>Owner → Ephemeral via the chosen atomic transition.</summary>
    public static void Prepare(string transitionName)
    {
        var st = AgentState.Load();
        if (st.State != MachineState.Owner)
            throw new InvalidOperationException($"máquina em '{st.State}', não em 'Owner'. Rode 'restore' antes.");

        // Resolve early so a bad name fails fast (before any state/system change).
        var transition = Transition.Resolve(transitionName);

        // Owner values are saved before any system change so Restore can put them back. Saving the
        // Preparing state means a crash from here on leaves a non-Owner state for the watchdog.
        st.OwnerDefaultUser = Winlogon.Get("DefaultUserName");
        st.OwnerAutoAdminLogon = Winlogon.Get("AutoAdminLogon");
        st.Transition = transition.Name;
        st.State = MachineState.Preparing;
        st.Save();

        // Cleared before the account exists, so an old signal cannot make the watchdog tear down
        // the new session.
        Guard.ClearSignals();

        var account = Ephemeral.Create();
        st.EphemeralUser = account.UserName;
        st.EphemeralSid = account.Sid;
        // Saved before Lock and the transition, so if either throws, Restore still has the user
        // and SID to remove.
        st.State = MachineState.Available;
        st.Save();

        Sandbox.Lock(account.Sid);

        Log.Info($"transição '{transition.Name}' para {account.UserName}");
        // Last step, because it logs off or reboots the session.
        transition.ToRenter(account);
    }

    /// <summary>Idempotent teardown that logs and continues (Winlogon/sandbox/account/orphans/signals).</summary>
    public static void Restore(bool force)
    {
        var state = AgentState.Load();
        if (state.State == MachineState.Owner && !force)
        {
            Log.Info("já em 'Owner'; nada a fazer (use --force para limpar mesmo assim)");
            return;
        }
        Log.Info($"teardown a partir de '{state.State}'");
        state.State = MachineState.Reclaiming;
        state.Save();

        // Each step runs even if an earlier one throws. State returns to Owner regardless.
        Try("desarmar Winlogon", () => Winlogon.Disarm(state.OwnerDefaultUser, state.OwnerAutoAdminLogon));
        Try("liberar sandbox", () => Sandbox.Unlock(state.EphemeralSid));
        Try("remover conta e perfil", () => Ephemeral.Destroy(state.EphemeralUser, state.EphemeralSid));
        Try("varrer órfãs", Ephemeral.DestroyAllOrphans);
        Try("limpar sinais", Guard.ClearSignals);

        state.State = MachineState.Owner;
        state.EphemeralUser = state.EphemeralSid = state.OwnerDefaultUser = state.OwnerAutoAdminLogon = null;
        state.Save();
        Log.Info("máquina devolvida ao dono");
    }

    /// <summary>Restores the owner, then runs the transition's owner-side step.</summary>
    public static void RestoreAndSwitch(string transitionName)
    {
        // Restore FIRST, then switch the session back.
        Restore(force: true);
        // Resolved after the teardown, so a bad name throws only once the owner is already
        // restored.
        Transition.Resolve(transitionName).ToOwner();
    }

    /// <summary>
    /// Swallows every exception after logging it.
    /// </summary>
    private static void Try(string what, Action action)
    {
        try { action(); }
        catch (Exception e) { Log.Error($"teardown: '{what}' falhou: {e.Message}"); }
    }
}
