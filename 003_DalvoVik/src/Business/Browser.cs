/*
 * Builds the folder listings a file-browser client shows, as BrowseredFolder objects holding
 * BrowseredItem entries. GetDiskDriver lists the ready drives as a top-level "This PC" folder.
 * GetAllItemsInDir first normalises a path on Linux and works out its parent. It then enumerates
 * and sorts the subfolders and files, turns them into item arrays through ListAllFoldersInDir and
 * ListAllFilesInDir, and merges those into one list through ListDirs and ListFiles, in an order
 * that depends on the sort direction. The exceptions it catches end up as text in exceptionError
 * instead of being thrown to the caller.
 */
using System.Security;
using System.Runtime.InteropServices;
using DalvoVik.Models;

namespace DalvoVik.Business;
public class Browser
{
    /// <summary>
    /// Makes two passes over the drives: the first collects the indexes of ready drives so the
    /// array can be sized exactly, and the second fills it. For example, with C ready, D not ready
    /// and E ready, indexs is [0, 2] and two items are built.
    /// </summary>
    public BrowseredFolder GetDiskDriver()
    {
        BrowseredFolder folder = new BrowseredFolder();
        folder.curDirName = "This PC";
        folder.curFullPath = "";
        folder.parentFullPath = "none";

        try
        {
            int countDisk = 0;
            BrowseredItem[] items;
            DriveInfo[] allDrivers;
            List<int> indexs = new List<int>();

            allDrivers = DriveInfo.GetDrives();
            for (var i = 0; i < allDrivers.Length; i++)
            {
                if (allDrivers[i].IsReady)
                {
                    indexs.Add(i);
                    countDisk++;
                }
            }

            items = new BrowseredItem[countDisk];
            folder.Items = items;

            for (var i = 0; i < countDisk; i++)
            {
                items[i] = new BrowseredItem();
                try
                {
                    items[i].ItemFullPath = allDrivers[indexs[i]].Name;
                    items[i].ItemType = "Drive";
                    // A drive named "C:\\" with label "Sys" becomes "Sys(C:)". ItemFullPath and
                    // ItemType are set before the label is read, so if reading the label throws,
                    // they survive and only the name falls back to "(C:)".
                    items[i].ItemName = allDrivers[indexs[i]].VolumeLabel + "(" + allDrivers[indexs[i]].Name.Replace("\\", "") + ")";
                }
                catch (SecurityException)
                {
                    items[i].ItemName = "(" + allDrivers[indexs[i]].Name.Replace("\\", "") + ")";
                }
                catch (UnauthorizedAccessException)
                {
                    items[i].ItemName = "(" + allDrivers[indexs[i]].Name.Replace("\\", "") + ")";
                }
                catch (IOException)
                {
                    items[i].ItemName = "(" + allDrivers[indexs[i]].Name.Replace("\\", "") + ")";
                }
            }

        }
        catch (UnauthorizedAccessException)
        {
            // If the drive query itself fails, the folder is still returned with this error text,
            // and Items may never have been assigned.
            folder.exceptionError = $"UnAuthorizedAccessException: Unable to access folder/file.";
        }
        catch (IOException e)
        {
            folder.exceptionError = $"System.IO.IOException: " + e.Message;
        }
        return folder;
    }
    /// <summary>
    /// sortFiled is expected to be Name, Size or DateModified, and sortType Ascent or Descent; any
    /// other combination keeps the enumeration order.
    /// </summary>
    public BrowseredFolder GetAllItemsInDir(string path, string sortFiled, string sortType)
    {
        //check linux for "c:\\" path. Client cookie save this address;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // "C:\\" or an empty path maps to the root "/", and every backslash is then removed,
            // so "/home/user\\" becomes "/home/user".
            if (path == "C:\\" || path == "")
                path = "/";
            path = path.Replace("\\", "");
        }
        BrowseredFolder folder = new BrowseredFolder();
        string curDirPath = path;
        string parentDirPath = "";
        // Only curDirPath loses the trailing backslash, and it is used just for the display name:
        // "C:\\Users\\" gives "C:\\Users" while path keeps its backslash.
        if (path[path.Length - 1].ToString() == "\\")
        {
            curDirPath = path.Substring(0, path.Length - 1);
        }

        try
        {
            DirectoryInfo info = new DirectoryInfo(path);
            // Parent is null for a root such as "C:\\" or "/", so parentDirPath stays empty.
            if (info.Parent != null)
            {
                parentDirPath = info.Parent.FullName;
            }

            IEnumerable<DirectoryInfo> dirs;
            IEnumerable<FileInfo> files;
            if (CheckPlatform.isWindow())
            {
                dirs = new DirectoryInfo(path).EnumerateDirectories();
                files = new DirectoryInfo(path).EnumerateFiles();
            }
            else
            {
                dirs = new DirectoryInfo(path).EnumerateDirectories();
                files = new DirectoryInfo(path).EnumerateFiles();
            }

            // The switch key is the two arguments joined, e.g. "Size" + "Ascent" = "SizeAscent",
            // which sorts only the files by length and leaves folders in enumeration order.
            switch (sortFiled + sortType)
            {
                #region sortFiled
                case "NameAscent":
                    files = files.OrderBy(x => x.Name);
                    dirs = dirs.OrderBy(x => x.Name);
                    break;
                case "NameDescent":
                    files = files.OrderByDescending(x => x.Name);
                    dirs = dirs.OrderByDescending(x => x.Name);
                    break;
                case "SizeAscent":
                    files = files.OrderBy(x => x.Length);
                    break;
                case "SizeDescent":
                    files = files.OrderByDescending(x => x.Length);
                    break;
                case "DateModifiedAscent":
                    files = files.OrderBy(x => File.GetLastWriteTime(x.FullName));
                    dirs = dirs.OrderBy(x => Directory.GetLastWriteTime(x.FullName));
                    break;
                case "DateModifiedDescent":
                    files = files.OrderByDescending(x => File.GetLastWriteTime(x.FullName));
                    dirs = dirs.OrderByDescending(x => Directory.GetLastWriteTime(x.FullName));
                    break;
                default:
                    break;
                    #endregion
            }
            // Each helper returns null for an empty directory or after an IOException; ListDirs
            // and ListFiles then add nothing for that part.
            BrowseredItem[] listOfDirs = ListAllFoldersInDir(path, dirs);
            BrowseredItem[] listOfFiles = ListAllFilesInDir(path, files);

            List<BrowseredItem> items = new List<BrowseredItem>();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // A trailing slash is added for the client, so "/home/user" becomes "/home/user/"
                // while "/" stays as is; the display name is the full path.
                folder.curFullPath = (path != "/" && path[path.Length - 1].ToString() != "/") ? (path + "/") : path;
                folder.curDirName = path;
            }
            else
            {
                // Folder paths built by ListAllFoldersInDir end in a backslash. For
                // "C:\\Users\\Bob\\", GetDirectoryName returns "C:\\Users\\Bob", so curFullPath
                // becomes "C:\\Users\\Bob\\", and a root keeps just its path root.
                folder.curFullPath = info.Parent == null ? Path.GetPathRoot(path) : Path.GetDirectoryName(path) + "\\";
                // The name is the text after the last backslash, so "C:\\Users\\Bob" gives "Bob".
                // For "C:" there is no backslash, so the index is -1 + 1 = 0 and the name is "C:".
                folder.curDirName = (curDirPath.Substring(curDirPath.LastIndexOf("\\") + 1) != "") ? curDirPath.Substring(curDirPath.LastIndexOf("\\") + 1) : curDirPath;
            }
            folder.parentFullPath = parentDirPath;
            // Descent puts files before folders; every other value puts folders first.
            if (sortType == "Descent")
            {
                ListFiles(listOfFiles, items);
                ListDirs(listOfDirs, items);
            }
            else
            {
                ListDirs(listOfDirs, items);
                ListFiles(listOfFiles, items);
            }

            folder.Items = items.ToArray();
        }
        catch (UnauthorizedAccessException)
        {
            // On access denial the parent is still reported so the client can go back up, though
            // it is empty if the failure came before the parent was read.
            folder.parentFullPath = parentDirPath;
            folder.exceptionError = $"UnAuthorizedAccessException: Unable to access folder/file.";
        }
        catch (IOException e)
        {
            // For other IO errors the requested path is echoed back and parent is set to "none",
            // the same marker GetDiskDriver uses for the top level.
            folder.parentFullPath = "none";
            folder.curFullPath = path;
            folder.exceptionError = e.Message;
        }
        catch (Exception e)
        {
            folder.parentFullPath = "none";
            folder.curFullPath = path;
            folder.exceptionError = e.Message;
        }
        return folder;
    }
    /// <summary>
    /// Appends a fresh copy of each file item in array order; a null array adds nothing.
    /// </summary>
    private void ListFiles(BrowseredItem[] listFiles, List<BrowseredItem> listItems)
    {
        if (listFiles != null)
        {
            listItems.AddRange(listFiles.Select(f =>
                                        new BrowseredItem
                                        {
                                            ItemName = f.ItemName,
                                            ItemFullPath = f.ItemFullPath,
                                            ItemType = f.ItemType,
                                            ItemExtension = f.ItemExtension,
                                            FileSizeInBytes = f.FileSizeInBytes,
                                            DateModified = f.DateModified
                                        }
                                    )
                );
        }
    }
    /// <summary>
    /// Copies only name, path, type and date, since folder items carry no size or extension.
    /// </summary>
    private void ListDirs(BrowseredItem[] listDirs, List<BrowseredItem> listItems)
    {
        if (listDirs != null)
        {
            listItems.AddRange(listDirs.Select(dir =>
                                        new BrowseredItem
                                        {
                                            ItemName = dir.ItemName,
                                            ItemFullPath = dir.ItemFullPath,
                                            ItemType = dir.ItemType,
                                            DateModified = dir.DateModified
                                        }
                                    )
                );
        }
    }
    /// <summary>
    /// dirs is enumerated twice, once by Count to size the array and again by foreach, so a sorted
    /// sequence is sorted again on the second pass.
    /// </summary>
    private BrowseredItem[]? ListAllFoldersInDir(string path, IEnumerable<DirectoryInfo> dirs)
    {
        try
        {
            int item = 0;
            int count = dirs.Count();
            if (count > 0)
            {
                BrowseredItem[] folders = new BrowseredItem[count];
                foreach (var dir in dirs)
                {
                    string currentDir = dir.FullName;

                    // getting folder modified

                    var dateModified = Directory.GetLastWriteTime(currentDir);

                    // Every folder path gets a trailing backslash, and the date uses the current
                    // culture's short date and short time formats.
                    folders[item] = (new BrowseredItem
                    {
                        ItemName = dir.Name,
                        ItemFullPath = currentDir + "\\",
                        ItemType = "Folder",
                        DateModified = string.Format("{0} {1}", dateModified.ToShortDateString(), dateModified.ToShortTimeString())
                    });

                    item++;
                }
                return folders;
            }
            return null;
        }
        catch (IOException)
        {
            // An IOException anywhere in the loop drops the whole list, so the folder shows no
            // subfolders rather than an error.
            return null;
        }
    }
    /// <summary>
    /// Works like ListAllFoldersInDir, but also records the extension with its leading dot (e.g.
    /// ".txt") and the size in bytes.
    /// </summary>
    private BrowseredItem[]? ListAllFilesInDir(string path, IEnumerable<FileInfo> files)
    {
        try
        {
            int item = 0;
            int count = files.Count();
            if (count > 0)
            {
                BrowseredItem[] folders = new BrowseredItem[count];
                foreach (var file in files)
                {
                    string currentFile = file.FullName;
                    // getting file modified

                    var dateModified = File.GetLastWriteTime(currentFile);

                    folders[item] = new BrowseredItem
                    {
                        ItemName = file.Name,
                        ItemFullPath = currentFile,
                        ItemType = "File",
                        ItemExtension = Path.GetExtension(currentFile),
                        FileSizeInBytes = file.Length,
                        DateModified = string.Format("{0} {1}", dateModified.ToShortDateString(), dateModified.ToShortTimeString()),
                    };

                    item++;
                }
                return folders;
            }

            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }
    /// <summary>
    /// FileInfo.Length throws FileNotFoundException, a kind of IOException, for a missing file, so
    /// a path that does not exist returns null.
    /// </summary>
    public BrowseredItem GetFile(string path)
    {
        try
        {
            FileInfo file = new FileInfo(path);

            //getting file modified
            BrowseredItem item = new BrowseredItem
            {
                ItemName = file.Name,
                ItemFullPath = path,
                ItemType = "File",
                ItemExtension = file.Extension,
                FileSizeInBytes = file.Length,
                DateModified = string.Format("{0} {1}", file.LastWriteTime.ToShortDateString(), file.LastWriteTime.ToShortTimeString())
            }; ;
            return item;
        }
        catch (IOException)
        {
            return null;
        }
    }
    /// <summary>
    /// File.Exists gives false instead of throwing for a null, invalid or inaccessible path, and
    /// false for a directory.
    /// </summary>
    public bool IsFile(string path)
    {
        if (File.Exists(path))
        {
            return true;
        }
        else
            return false;
    }
    /// <summary>
    /// Directory.Exists likewise gives false for a null, invalid or inaccessible path, and false
    /// for a file.
    /// </summary>
    public bool IsFolder(string path)
    {
        if (Directory.Exists(path))
        {
            return true;
        }
        else
            return false;
    }

}
