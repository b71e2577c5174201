/*
 * Merges a task description into its list of notes and returns the notes with HTML stripped.
 */
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;

namespace PrivaTor;

public class Utility
{
    public static string[] ProcessNotes(string[]? notes, string description) {
        
        // A null notes array is treated as empty, and the caller's array is not modified.
        List<string> notesCopy = notes != null ? notes.ToList() : new List<string>();
        
        // Blank descriptions and the placeholder prompt text are ignored.
        if(!string.IsNullOrWhiteSpace(description) && !description.Equals("Enter Description of Task Here"))
        {
            bool found = false;
            for (int i = 0; i < notesCopy.Count; i++)
            {
                // Every note containing the description is replaced by it; for example, "old: fix
                // pump" with description "fix pump" becomes "fix pump".
                if (!string.IsNullOrWhiteSpace(notesCopy[i]) && notesCopy[i].Contains(description))
                {
                    notesCopy[i] = description;
                    found = true;                    
                }
            }
            // If no note contains the description, it is added as the first note.
            if (!found) notesCopy.Insert(0, description);
        }
        
        return notesCopy.Select(x => x.StripHTML()).ToArray();
    }
}
