/*
 * File-system event data that also carries the previous full path; the new path is split into
 * directory and name for the base class.
 */
namespace Alledor;

using System.IO;

internal class MovedEventArgs(WatcherChangeTypes changeType, string fullPath, string oldFullPath)
    : FileSystemEventArgs(changeType, Path.GetDirectoryName(fullPath), Path.GetFileName(fullPath))
{
    private readonly string oldFullPath = oldFullPath;
    public string OldFullPath { get { return oldFullPath; } }
}
