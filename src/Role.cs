/*
 * A player's part in a session; None (0) is the default.
 */
namespace ProgressionMP
{
    public enum Role : int
    {
        None = 0,
        Host = 1,
        Client = 2,
    }
}
