// Stand-in for Standalone File Browser (SFB): the dialogs answer what the host or a test set beforehand.
namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    /// <summary>
    /// No dialog opens: each call returns the answer set in OpenFilePanelAnswer or
    /// SaveFilePanelAnswer, which stays until changed. Unset, a dialog answers as if cancelled (no
    /// paths, an empty path), as the real one does. The dialogs may be called from any thread.
    /// </summary>
    public static class StandaloneFileBrowser
    {
        static volatile string[] openAnswer = new string[0];
        static volatile string saveAnswer = "";

        /// <summary>The paths that OpenFilePanel returns (null is read as none).</summary>
        public static string[] OpenFilePanelAnswer
        {
            get => openAnswer;
            set => openAnswer = value ?? new string[0];
        }

        /// <summary>The path that SaveFilePanel returns (null is read as cancelled).</summary>
        public static string SaveFilePanelAnswer
        {
            get => saveAnswer;
            set => saveAnswer = value ?? "";
        }

        /// <summary>The set paths; with multiselect off, only the first.</summary>
        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            string[] answer = openAnswer;
            if (!multiselect && answer.Length > 1) return new[] { answer[0] };
            return (string[])answer.Clone();
        }

        public static string SaveFilePanel(string title, string directory, string defaultName, ExtensionFilter[] extensions)
        {
            return saveAnswer;
        }
    }
}
