/*
 * Writes comma-separated text to one file through a single StreamWriter that the constructor
 * opens. Callers can append raw lines with WriteLine, which also counts them. They can also emit a
 * whole summary table with WriteSummaryCsv, which builds a header from a label and indicator
 * suffixes and then writes one quoted row per sorted key. Buffered text reaches the file only
 * after FlushAndClose or Dispose closes the writer.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MeasuresGenerator.RACalculation
{
    public class WriteCSV : IDisposable
    {
        private StreamWriter s { get; set; }
        public int Linecount { get; set; }
        public string Filename { get; set; }
        public WriteCSV(string FileName)
        {
            // The false argument overwrites any existing file instead of appending to it.
            s = new StreamWriter(FileName, false, System.Text.Encoding.Default);
        }

        public void WriteLine(string Line)
        {
            s.WriteLine(Line);
            // Linecount counts only lines written here; WriteSummaryCsv writes straight to the
            // stream and leaves it unchanged.
            Linecount++;
        }

        public void WriteSummaryCsv(IEnumerable Set, string label, List<string> inds)
        {
            var results = Set as Dictionary<string, Dictionary<string, string>>;

            // The header is the label followed by twelve prefixes, each repeated across every
            // entry of inds. With inds ["01","02"] that gives "label","TP01","TP02","PP01","PP02"
            // and so on, 25 columns in all.
            List<string> newColumnSet = new List<string>();
            newColumnSet.Add(label);
            foreach (var lb in inds) {
                newColumnSet.Add("TP" + lb);
            }
            foreach (var lb in inds) {
                newColumnSet.Add("PP" + lb);
            }
            foreach (var lb in inds)
            {
                newColumnSet.Add("OP" + lb);
            }
            foreach (var lb in inds) {
                newColumnSet.Add("EP" + lb);
            }
            foreach (var lb in inds) {
                newColumnSet.Add("RP" + lb);
            }
            foreach (var lb in inds) {
                newColumnSet.Add("L95P" + lb);
            }
            foreach (var lb in inds) {
                newColumnSet.Add("U95P" + lb);
            }
            foreach (var lb in inds) {
                newColumnSet.Add("L90P" + lb);
            }
            foreach (var lb in inds) {
                newColumnSet.Add("U90P" + lb);
            }
            foreach (var lb in inds) {
                newColumnSet.Add("SP" + lb);
            }
            foreach (var lb in inds) {
                newColumnSet.Add("XP" + lb);
            }
            foreach (var lb in inds)
            {
                newColumnSet.Add("OEPS" + lb);
            }

            s.WriteLine(string.Join(",", newColumnSet.Select(sl => "\"" + sl + "\"").ToList()));
            List<string> keys = results.Keys.ToList();
            // Keys are sorted with the default string comparer, so rows come out in that order
            // regardless of dictionary order.
            keys.Sort();
            foreach (var rkey in keys.Select(sl => sl.ToString()).ToList())
            {
                var row = results[rkey];
                List<string> rowValues = new List<string>() { rkey };
                // Each cell is looked up by its header name, so every inner dictionary needs a key
                // for every generated column. A missing one raises KeyNotFoundException and stops
                // the write partway.
                foreach (var lb in newColumnSet.Skip(1))
                {
                    try
                    {
                        rowValues.Add(row[lb]);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                s.WriteLine(string.Join(",", rowValues.Select(sl => "\"" + sl + "\"").ToList()));
            }
        }
 
        public void FlushAndClose()
        {
            s.Flush();
            s.Close();
        }

        public void Dispose()
        {
            // If FlushAndClose already ran, its Flush throws on the closed writer; the empty
            // catches absorb that so Dispose can safely follow it.
            try
            {
                FlushAndClose();
            }
            catch
            {

            }
            try
            {
                s.Dispose();
            }
            catch
            {
            }
        }
    }
}
