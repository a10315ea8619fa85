namespace Quavimex.Agent.Transitions;

/// <summary>
/// One atomic way to hand the console session to the renter and back to the owner.
/// </summary>
public interface ISessionTransition
{
    string Name { get; }

    void ToRenter(EphemeralAccount account);

    void ToOwner();
}
