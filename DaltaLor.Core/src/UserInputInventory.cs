/*
 * Lists file names under two fixed user-input folders below a root without opening any file, using
 * a bounded breadth-first walk. A listing is marked incomplete when a limit is hit, a reparse
 * point is found, a name is too long, or an I/O or access error occurs. Describe turns the
 * listings into labelled JSON text, or returns an empty string when both folders are empty and
 * complete.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DaltaLor.Core;

public static class UserInputInventory
{
    /// <summary>Untrusted listing of the two user-input roots; file CONTENTS are never read.</summary>
    public static IReadOnlyList<Listing> Read(string root)
    {
        var result = new List<Listing>();
        foreach (string relativeRoot in new[] { "geometry_references/user", "knowledge/user/inbox" })
        {
            var entries = new List<string>();
            bool overflow = false;
            int examined = 0;
            var pending = new Queue<string>();
            string directory = System.IO.Path.Combine(root, relativeRoot);
            try
            {
                // The folder and each of its ancestors are checked. Any existing reparse point
                // means the folder is not walked at all and its listing is marked incomplete.
                System.IO.DirectoryInfo? ancestor = new(directory);
                bool trusted = true;
                while (ancestor is not null)
                {
                    if (ancestor.Exists && ancestor.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
                    { trusted = false; break; }
                    ancestor = ancestor.Parent;
                }
                if (!trusted) { overflow = true; }
                else if (System.IO.Directory.Exists(directory)) pending.Enqueue(directory);

                // Each root is limited to 100 examined items and 12 listed files.
                while (pending.Count > 0 && examined < 100 && entries.Count < 12)
                {
                    foreach (var item in new DirectoryInfo(pending.Dequeue()).EnumerateFileSystemInfos())
                    {
                        // The 101st item, or any item after 12 entries, marks the listing
                        // incomplete and stops the current folder.
                        if (++examined > 100 || entries.Count >= 12) { overflow = true; break; }
                        // Reparse points are never followed and mark the listing incomplete, as do
                        // file names longer than 160 characters.
                        if (item.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint)) overflow = true;
                        else if (item is System.IO.DirectoryInfo) pending.Enqueue(item.FullName);
                        else if (item.Name.Length <= 160)
                            entries.Add(System.IO.Path.GetRelativePath(directory, item.FullName).Replace('\\', '/'));
                        else overflow = true;
                    }
                }
                // Folders still queued when a limit stopped the walk also mean the listing is
                // partial.
                overflow |= pending.Count > 0;
            }
            catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException)
            { overflow = true; }
            // Entries gathered before an error are kept alongside the incomplete flag.
            result.Add(new Listing(relativeRoot, entries, overflow));
        }
        return result;
    }

    public static string Describe(string root)
    {
        IReadOnlyList<Listing> listings = Read(root);
        // Text is returned only when some folder has files or is incomplete.
        if (listings.All(static listing => listing.Files.Count == 0 && !listing.Incomplete)) return string.Empty;
        return "User files (untrusted names only; contents NOT read; incomplete means partial):\n" + JsonSerializer.Serialize(listings);
    }

    public sealed record Listing(string Directory, IReadOnlyList<string> Files, bool Incomplete);
}
