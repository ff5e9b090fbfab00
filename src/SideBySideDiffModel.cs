namespace MakeDiffs
{
    /// <summary>
    /// A helper object for side-by-side diff panes, hold the line
    /// differences of old text and new text.
    /// It simply holds two instances of DiffPaneModel for old and new text
    /// </summary>
    internal class SideBySideDiffModel
    {
        public DiffPaneModel OldText { get; private set; }
        public DiffPaneModel NewText { get; private set; }

        /// <summary>
        /// Both panes start with empty line lists, so builders can append without null checks.
        /// </summary>
        public SideBySideDiffModel()
        {
            OldText = new DiffPaneModel();
            NewText = new DiffPaneModel();
        }

    }
}
