namespace Valralio.Tasks
{
    /// <summary>
    /// Has no members; instances carry no state.
    /// </summary>
    internal sealed class TrackIdentifierImpl
    {
    }
}
