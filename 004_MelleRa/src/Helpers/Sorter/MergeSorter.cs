/*
 * Sort runs the phases in order: Split writes the chunk files, SortFile sorts each chunk in
 * memory, Merge combines the chunks in rounds, and Sort copies the last file to the target after
 * the header. Progress gives 0 to 30 to splitting, 30 to 60 to chunk sorting, and 60 to at most 99
 * to merging, then reports 100 at the end. The options object holds shared state: Split sets
 * HeaderLine and Sort reads it later.
 */
using System.Text;

namespace MelleRa.Helpers.Sorter
{
    /// <summary>
    /// External merge sort of a text file by lines: the source is split on newlines into chunk
    /// files of about Split.FileSize bytes, each chunk is sorted with Sort.Comparer, and the sorted
    /// chunks are merged Merge.FilesPerRun at a time until one remains. With FileContainsHeader
    /// the first line is kept aside in HeaderLine and written first. Chunk files are named
    /// *.unsorted, *.sorted and *.tmp in FileLocation and are deleted when merged. Progress runs
    /// from 0 to 100.
    /// </summary>
    class MergeSorter
    {
        /// <summary>
        /// Besides the settings, this object receives HeaderLine during Split, so a reused instance
        /// keeps the header of the last split.
        /// </summary>
        private readonly MergeSorterOptions _options;

        public MergeSorter(MergeSorterOptions options)
        {
            _options = options;
        }

        public async Task Sort(Stream source, StreamWriter target, IProgress<double> progress)
        {
            // Split returns at least one file, so Merge always has a file to return.
            var unsorted = await Split(source, progress);
            var sorted = new List<string>();
            for (int i = 0; i < unsorted.Count; i++)
            {
                sorted.Add(await SortFile(unsorted[i]));
                // With 4 chunks, finishing the second reports 30 + 30 * 2 / 4 = 45.
                progress?.Report(30 + 30.0 * (i + 1) / unsorted.Count);
            }
            var result = await Merge(sorted, progress);

            // The header is written only when its bytes are non-empty, so an empty first line is
            // dropped from the output.
            if (_options.FileContainsHeader && _options.HeaderLine.Count > 0)
                await target.WriteLineAsync(Encoding.UTF8.GetString(_options.HeaderLine.ToArray()));
            using (var reader = new StreamReader(result, Encoding.UTF8, true, _options.Merge.InputBufferSize))
            {
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                    await target.WriteLineAsync(line);
            }
            await target.FlushAsync();
            // The target is flushed but not disposed; the caller owns it. The last merged file is
            // deleted after the copy.
            File.Delete(result);
            progress?.Report(100);
        }

        private async Task<List<string>> Split(Stream source, IProgress<double> progress)
        {
            var files = new List<string>();
            // Byte-order-mark detection is on, so a leading BOM does not end up in the header or
            // the first line.
            using var reader = new StreamReader(source, Encoding.UTF8, true, _options.Sort.InputBufferSize);
            if (_options.FileContainsHeader)
            {
                var header = await reader.ReadLineAsync();
                // On an empty source ReadLineAsync returns null, which becomes an empty
                // HeaderLine.
                _options.HeaderLine = Encoding.UTF8.GetBytes(header ?? "").ToList();
            }
            StreamWriter writer = null;
            long chunkBytes = 0;
            string line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                if (writer == null)
                {
                    var file = Path.Combine(_options.FileLocation, $"{files.Count}.unsorted");
                    files.Add(file);
                    writer = new StreamWriter(file, false, Encoding.UTF8, _options.Sort.OutputBufferSize);
                    chunkBytes = 0;
                }
                await writer.WriteLineAsync(line);
                // The newline is counted as one byte, so chunk sizes are estimates. A chunk closes
                // after the line that reaches FileSize: with FileSize 100 and lines of 39 bytes,
                // the counts run 40, 80, 120, giving three lines per chunk.
                chunkBytes += Encoding.UTF8.GetByteCount(line) + 1;
                if (chunkBytes >= _options.Split.FileSize)
                {
                    writer.Dispose();
                    writer = null;
                }
                // Progress is reported only for a seekable, non-empty stream. Position follows the
                // reader's buffered reads, so it can run ahead of the lines written.
                if (source.CanSeek && source.Length > 0)
                {
                    var percent = 30.0 * source.Position / source.Length;
                    progress?.Report(percent);
                    _options.Split.ProgressHandler?.Report(percent);
                }
            }
            writer?.Dispose();
            // An empty input, or one that holds only a header, gets one empty chunk so that the
            // sort and merge steps still have a file.
            if (files.Count == 0)
            {
                var empty = Path.Combine(_options.FileLocation, "0.unsorted");
                File.WriteAllText(empty, "");
                files.Add(empty);
            }
            return files;
        }

        private async Task<string> SortFile(string unsortedFile)
        {
            var lines = await File.ReadAllLinesAsync(unsortedFile, Encoding.UTF8);
            // Array.Sort is not stable, so lines that the comparer finds equal may change order
            // within a chunk.
            Array.Sort(lines, _options.Sort.Comparer);
            var sortedFile = Path.ChangeExtension(unsortedFile, ".sorted");
            // The unsorted chunk is deleted only after its sorted copy has been written.
            await File.WriteAllLinesAsync(sortedFile, lines, Encoding.UTF8);
            File.Delete(unsortedFile);
            _options.Sort.ProgressHandler?.Report(100);
            return sortedFile;
        }

        private async Task<string> Merge(List<string> files, IProgress<double> progress)
        {
            // The round number keeps each round's .tmp names apart from the files that the round
            // reads.
            int run = 0;
            int initial = files.Count;
            while (files.Count > 1)
            {
                var next = new List<string>();
                // With 10 files and FilesPerRun 4, a round writes 3 files (4, 4 and 2 lines'
                // sources), and the next round writes 1. The list shrinks only when FilesPerRun is
                // at least 2.
                for (int i = 0; i < files.Count; i += _options.Merge.FilesPerRun)
                {
                    var output = Path.Combine(_options.FileLocation, $"merge{run}_{next.Count}.tmp");
                    await MergeFiles(files.Skip(i).Take(_options.Merge.FilesPerRun).ToList(), output);
                    next.Add(output);
                }
                files = next;
                run++;
                // With 10 initial files, 3 remaining gives 60 + 40 * 7 / 9, about 91.1, and 1
                // remaining gives 100. Progress is capped at 99, but the Merge handler receives
                // the uncapped value.
                var percent = 60 + 40.0 * (initial - files.Count) / Math.Max(1, initial - 1);
                progress?.Report(Math.Min(percent, 99));
                _options.Merge.ProgressHandler?.Report(percent);
            }
            // With a single chunk the loop does not run, and the sorted chunk itself is returned.
            return files[0];
        }

        /// <summary>
        /// k-way merge: the smallest current line of the readers is written next; between equal
        /// lines the earlier file wins, so the sort is stable across chunks.
        /// </summary>
        private async Task MergeFiles(List<string> files, string output)
        {
            var readers = files.Select(f => new StreamReader(f, Encoding.UTF8, true, _options.Merge.InputBufferSize)).ToList();
            // Ties are broken by reader index, so equal lines from an earlier file come out first.
            var queue = new PriorityQueue<Row, Row>(Comparer<Row>.Create((a, b) =>
            {
                int result = _options.Sort.Comparer.Compare(a.Value, b.Value);
                return result != 0 ? result : a.StreamReader.CompareTo(b.StreamReader);
            }));
            try
            {
                // Primes the queue with the first line of each file; empty files add nothing.
                for (int i = 0; i < readers.Count; i++)
                {
                    var line = await readers[i].ReadLineAsync();
                    if (line != null)
                    {
                        var row = new Row { Value = line, StreamReader = i };
                        queue.Enqueue(row, row);
                    }
                }
                using var writer = new StreamWriter(output, false, Encoding.UTF8, _options.Merge.OutputBufferSize);
                // After writing a row, the next line is read from the same reader, so the queue
                // holds at most one line per file.
                while (queue.TryDequeue(out var row, out _))
                {
                    await writer.WriteLineAsync(row.Value);
                    var line = await readers[row.StreamReader].ReadLineAsync();
                    if (line != null)
                    {
                        var nextRow = new Row { Value = line, StreamReader = row.StreamReader };
                        queue.Enqueue(nextRow, nextRow);
                    }
                }
            }
            finally
            {
                // The readers are closed before their files are deleted below, because deleting a
                // file that is still open can fail.
                readers.ForEach(r => r.Dispose());
            }
            files.ForEach(File.Delete);
        }
    }
}
