/*
 * Maps help anchors to help page file names, read once from resources/helplookup.csv beside the
 * entry assembly. GetInstance hands out one lazily built shared instance, and OpenHelpDoc looks an
 * anchor up case-insensitively, returning the page name in the result's Message or Background.html
 * when there is no match.
 */
using DalvoVik.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DalvoVik.Business
{
    public class HelpFile
    {
        private static readonly object _lock = new();
        private static HelpFile _helpFileInstance;
        public static HelpFile GetInstance()
        {
            // The lock makes concurrent first calls build only one instance; later calls return
            // that same object.
            lock (_lock)
            {
                if (_helpFileInstance == null)
                {
                    _helpFileInstance = new HelpFile();
                }
            }

            return _helpFileInstance;
        }

        private readonly Dictionary<string, string> _helpLookUp = new();

        public HelpFile()
        {
            var currentExecutableFolderFullName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            var fn = Path.Combine(currentExecutableFolderFullName, "resources", "helplookup.csv");
            // With no CSV present the table stays empty and every anchor gets the fallback page.
            if (File.Exists(fn))
            {
                using (StreamReader streamReader = new StreamReader(fn))
                {
                    while (streamReader.ReadLine() is { } readLine)
                    {
                        // A plain comma split: the first cell is the key and the third is the
                        // page, while the second is ignored.
                        var cells = readLine.Split(',').ToList();
                        if (cells.Count < 3)
                        {
                            continue;
                        }

                        var key = cells[0].ToUpperInvariant();
                        // Keys are upper-cased, so a later row whose key differs only in case
                        // overwrites the earlier one.
                        if (_helpLookUp.ContainsKey(key))
                        {
                            _helpLookUp[key] = cells[2];
                        }
                        else
                        {
                            _helpLookUp.Add(key, cells[2]);
                        }
                    }

                    streamReader.Close();
                }

            }
        }

        public QIBase OpenHelpDoc(string navAnchor)
        {
            // Upper-casing matches the stored keys, and a null anchor becomes an empty key instead
            // of throwing.
            var navAnchorUc = navAnchor?.ToUpperInvariant() ?? "";
            var helpFile = _helpLookUp.ContainsKey(navAnchorUc) ? _helpLookUp[navAnchorUc] : "Background.html";
            return new QIBase()
            {
                ResultCode = EResultCode.OK,
                Message = helpFile
            };
        }
    }
}
