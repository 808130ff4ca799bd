using System;
using System.Collections.Generic;

namespace Melritec.Spaces
{
    /// <summary>
    /// A journal as the UI holds it: its title and the entry components in the content list. It is
    /// not written as JSON itself; JournalController converts it to its SerializableJournal (entry
    /// type and text or media ID) to save, and builds the entries again from that on load.
    /// </summary>
    [Serializable]
    public class Journal
    {
        public string title;
        public List<JournalEntry> entries = new List<JournalEntry>();
    }
}
