namespace CylaVel
{
    /// <summary>Last server revision acknowledged for one observed path.</summary>
    internal sealed record CloudObservedEntry(long Revision, bool Directory);

    /// <summary>
    /// Pathname observations accepted from retired mounts during one manual delete.
    /// </summary>
    internal sealed class CloudDeleteView
    {
        public bool Known { get; set; }
        public Dictionary<string, CloudObservedEntry> Entries { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        public CloudDeleteView Clone() => new()
        {
            Known = Known,
            Entries = new(Entries, StringComparer.OrdinalIgnoreCase)
        };

        public string Snapshot(string root) => DeleteSnapshot.Compute(
            root,
            Entries.Select(static item =>
                (item.Key, item.Value.Revision, item.Value.Directory)));

        /// <summary>
        /// Matching on the trailing slash keeps "a/bc" out of root "a/b". The comparison ignores
        /// case, like the dictionary keys.
        /// </summary>
        public static bool Within(string path, string root) =>
            string.Equals(path, root, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Seeds the observations made for the subtree.
        /// </summary>
        public static CloudDeleteView Capture(
            string root,
            Dictionary<string, CloudObservedEntry> observed) => new()
        {
            Known = true,
            Entries = observed.Where(item => Within(item.Key, root))
                .ToDictionary(static item => item.Key, static item => item.Value,
                    StringComparer.OrdinalIgnoreCase)
        };

        public static void Advance(
            Dictionary<string, CloudObservedEntry> entries,
            string path,
            long before,
            long after,
            bool directory)
        {
            // The entry advances only if the caller saw the same revision and kind; a stale
            // observation is left unchanged.
            if (entries.TryGetValue(path, out var observed) &&
                observed.Revision == before && observed.Directory == directory)
                entries[path] = new(after, directory);
        }

        public void Upload(string root, PendingUpload pending, RemoteFile file)
        {
            if (!Known || !Within(file.Path, root)) return;
            // The base is looked up under the pending path but written under the server path, so
            // those two may differ.
            var previous = Entries.GetValueOrDefault(pending.Path);
            // A new file counts as known only with base revision 0. An existing entry must be a
            // file at the same base revision.
            if ((previous is null && pending.BaseRevision == 0) ||
                (previous is not null && !previous.Directory &&
                 previous.Revision == pending.BaseRevision))
                Entries[file.Path] = new(file.Revision, false);
        }

        /// <summary>
        /// The deletion includes observations made under the requested directory. Once its
        /// ordered write succeeds, the stricter original directory view should not make that
        /// known child deletion reject a later ancestor deletion after local cache churn.
        /// </summary>
        public void AcknowledgeChildDeletion(CloudDeleteView deleted)
        {
            if (!Known || !deleted.Known) return;
            foreach (var (path, observed) in deleted.Entries)
                if (Entries.TryGetValue(path, out var current) && current == observed)
                    Entries.Remove(path);
        }
    }
}
