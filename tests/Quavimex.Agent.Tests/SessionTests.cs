/*
 * Exercises transition names, lending preparation, restore and the logon guard against state.json
 * and guard.signal in the test data folder. Lent builds a saved state for a machine handed to a
 * renter, holding the owner's default user and auto-logon value that a restore must clear.
 */
using Quavimex.Agent.Transitions;

namespace Quavimex.Agent.Tests;

public class SessionTests : DataFolderTest
{
    private static AgentState Lent(string renter) => new()
    {
        State = MachineState.Available,
        Transition = "logoff",
        EphemeralUser = renter,
        EphemeralSid = "S-1-5-21-1-2-3-1001",
        OwnerDefaultUser = "dono",
        OwnerAutoAdminLogon = "0",
    };

    [Fact]
    public void Transition_resolves_the_three_names_and_refuses_others()
    {
        // Matching ignores case, since "LogOff" resolves to "logoff".
        Assert.Equal("logoff", Transition.Resolve("LogOff").Name);
        Assert.Equal("disconnect", Transition.Resolve("disconnect").Name);
        Assert.Equal("reboot", Transition.Resolve("reboot").Name);
        var e = Assert.Throws<ArgumentException>(() => Transition.Resolve("sleep"));
        Assert.Contains("logoff|disconnect|reboot", e.Message);
    }

    [Fact]
    public void Prepare_refuses_a_lent_machine_and_a_bad_transition_before_touching_state()
    {
        var e = Assert.Throws<ArgumentException>(() => Session.Prepare("sleep"));
        Assert.Contains("sleep", e.Message);
        // No state.json afterwards shows the transition name is checked before any state is
        // written.
        Assert.False(File.Exists(DataFile("state.json")));

        Lent("qvx-renter").Save();
        var before = File.ReadAllText(DataFile("state.json"));
        var refused = Assert.Throws<InvalidOperationException>(() => Session.Prepare("logoff"));
        Assert.Contains("restore", refused.Message);
        // Comparing the file text proves that a refusal on a lent machine leaves the saved state
        // unchanged.
        Assert.Equal(before, File.ReadAllText(DataFile("state.json")));
    }

    [Fact]
    public void Forced_restore_hands_a_lent_machine_back_to_the_owner()
    {
        Lent("qvx-renter").Save();
        File.WriteAllText(DataFile("guard.signal"), "logon de dono");

        Session.Restore(force: true);

        var st = AgentState.Load();
        Assert.Equal(MachineState.Owner, st.State);
        Assert.All(new[] { st.EphemeralUser, st.EphemeralSid, st.OwnerDefaultUser, st.OwnerAutoAdminLogon }, Assert.Null);
        // Restore also consumes the pending guard signal, so none remains.
        Assert.Null(Guard.ConsumeSignal());
    }

    [Fact]
    public void Restore_without_force_leaves_an_owner_machine_alone()
    {
        Session.Restore(force: false);

        // With no saved state, a restore without force writes nothing.
        Assert.False(File.Exists(DataFile("state.json")));
    }

    [Fact]
    public void Guard_signals_a_logon_by_anyone_but_the_renter_once()
    {
        Lent("qvx-renter").Save();
        Guard.CheckLogon();
        Assert.Contains(Environment.UserName, Guard.ConsumeSignal());
        // The signal is consumed on its first read, so a second read returns null.
        Assert.Null(Guard.ConsumeSignal());

        // Making the current user the renter shows that the renter's own logon raises no signal.
        Lent(Environment.UserName).Save();
        Guard.CheckLogon();
        Assert.Null(Guard.ConsumeSignal());
    }
}
