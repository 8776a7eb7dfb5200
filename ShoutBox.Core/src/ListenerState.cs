/*
 * Three states a listener can be in: idle, waiting or active.
 */
namespace ShoutBox.Core
{
    public enum ListenerState
    {
        Idle,
        Waiting,
        Active
    }
}
