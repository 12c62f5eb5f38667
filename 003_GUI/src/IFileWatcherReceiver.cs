using System.Collections.ObjectModel;
using System.IO;

namespace GUI
{
    /// <summary>
    /// Receives the file events that FileWatcher collected for one watched folder.
    /// </summary>
    public interface IFileWatcherReceiver
    {
        void HandleFileEvent(FileWatcher.TargetFileType target, Collection<FileSystemEventArgs> events);
    }
}
