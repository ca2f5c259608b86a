namespace IXVEVO.Valvara.Core.Background.Basic
{
    // What the background service loads from each module: Initial() at start, UserUnlock() when the user unlocks the session.
    public abstract class BaseEntry
    {
        /// <summary>
        /// Returns false when the module does not start; the host then exits with 1.
        /// </summary>
        public abstract bool Initial();

        public abstract void UserUnlock();
    }
}
