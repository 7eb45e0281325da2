using System;
using System.Collections.Generic;

namespace MelleRa.Helpers.Sorter
{
    /// <summary>
    /// Options used to sort files using Merge Sort algorithm
    /// </summary>
    class MergeSorterOptions
    {
        /// <summary>
        /// Absolute Windows default. On any other machine, assign a location before use.
        /// </summary>
        public string FileLocation { get; set; } = @"C:\Workarea\Projects\temporary";

        /// <summary>
        /// After construction, Split, Sort, Merge and HeaderLine are never null, so callers can set
        /// nested values directly.
        /// </summary>
        public MergeSorterOptions()
        {
            Split = new MergeSortSplitOptions();
            // Its default comparer is Comparer<string>.Default, which is culture-sensitive. Assign
            // a MultiColumnSort instead to order rows by column.
            Sort = new MergeSortSortOptions();
            Merge = new MergeSortMergeOptions();
            // With false, the first line is treated as an ordinary data row and gets sorted with
            // the rest.
            FileContainsHeader = false;
            // Starts empty. It holds raw bytes, so the header keeps its original encoding.
            HeaderLine = new List<byte>();
        }

        /// <summary>
        /// Only used when the source file is... larger than the input memory buffer
        /// </summary>
        public MergeSortSplitOptions Split { get; set; }

        /// <summary>
        /// Done on the initial splitted chunks
        /// </summary>
        public MergeSortSortOptions Sort { get; set; }

        /// <summary>
        /// Every two individual sorted chunks are merged, until we are left with one chunk
        /// that looks like the sourcefile but is sorted
        /// </summary>
        public MergeSortMergeOptions Merge { get; set; }

        /// <summary>
        /// Do not attempt to sort/merge this line
        /// </summary>
        public bool FileContainsHeader { get; set; }

        /// <summary>
        /// Sotre the value of the header here
        /// </summary>
        public List<byte> HeaderLine { get; set; }
    }

    /// <summary>
    /// Split options
    /// </summary>
    public class MergeSortSplitOptions
    {
        /// <summary>
        /// The size of a single split chunk, a bit smaller than machine's available ram
        /// </summary>
        public int FileSize { get; set; } = 2097152;

        /// <summary>
        /// When scanning the file for a number of bytes, the chunks must be split on the newline boundray for the data to be consistent
        /// </summary>
        public char NewLineSeparator { get; set; } = '\n';

        /// <summary>
        /// Null unless the caller supplies a receiver for split progress.
        /// </summary>
        public IProgress<double> ProgressHandler { get; set; } = null;
    }

    /// <summary>
    /// Individual split file sort options
    /// </summary>
    public class MergeSortSortOptions
    {
        /// <summary>
        /// Provide a IComparer to change the soring behavior, or leave it for default sorting
        /// </summary>
        public IComparer<string> Comparer { get; set; } = Comparer<string>.Default;

        /// <summary>
        /// A smallish number works best, as after the final merge step it will start to use a ton of RAM
        /// </summary>
        public int InputBufferSize { get; set; } = 64 * 1024;

        /// <summary>
        /// A smallish number works best, as after the final merge step it will start to use a ton of RAM
        /// </summary>
        public int OutputBufferSize { get; set; } = 64 * 1024;

        /// <summary>
        /// Null unless the caller supplies a receiver for sort progress.
        /// </summary>
        public IProgress<double> ProgressHandler { get; set; } = null;
    }

    /// <summary>
    /// Options for merging two sorted chunk files
    /// </summary>
    public class MergeSortMergeOptions
    {
        /// <summary>
        /// Limit the amount of simoultaneous file IO
        /// </summary>
        public int FilesPerRun { get; set; } = 10;

        /// <summary>
        /// A smallish number works best, as after the final merge step it will start to use a ton of RAM
        /// </summary>
        public int InputBufferSize { get; set; } = 64*1024;

        /// <summary>
        /// A smallish number works best, as after the final merge step it will start to use a ton of RAM
        /// </summary>
        public int OutputBufferSize { get; set; } = 64*1024;

        /// <summary>
        /// Null unless the caller supplies a receiver for merge progress.
        /// </summary>
        public IProgress<double> ProgressHandler { get; set; } = null;
    }
}
