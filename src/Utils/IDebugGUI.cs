namespace Princess.Utils
{
    /// <summary>
    /// Allows for OnGUI to be implemented per class
    /// </summary>
    public interface IDebugGUI
    {
        /// <summary>
        /// Name shown for this panel in the debug GUI.
        /// </summary>
        string DisplayName { get; }
        void DrawGUI();
    }
}
