/*
 * Watches the root path tree and batches file system events for registered receivers, delivering
 * them once per second. RegisterReceiver maps a target type to a directory and files a
 * ReceiverEntry under it. mWatcher_Changed runs on watcher threads, matches each event's path
 * against those directories and queues the event per receiver. The timer callback notifyReceivers
 * then hands each receiver its queued events and clears the queue. One Mutex guards the hashtables
 * shared by these threads.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;

using System.Threading;

namespace GUI
{
    public static class FileWatcher
    {
        /// <summary>
        /// Indexed by the TargetFileType value, so the array order must match the enum numbering.
        /// </summary>
        private static string[] mPaths;

        private static FileSystemWatcher mWatcher;
        /// <summary>
        /// Maps a directory path to the Collection&lt;ReceiverEntry&gt; of everyone watching that
        /// directory.
        /// </summary>
        private static Hashtable mDirectoryToReceivers;
        /// <summary>
        /// Reverse lookup from ReceiverID to its directory, used by UnregisterReceiver.
        /// </summary>
        private static Hashtable mReceiverToDirectories;
        /// <summary>
        /// Holds the events pending per ReceiverID since the last timer tick. notifyReceivers
        /// empties it.
        /// </summary>
        private static Hashtable mReceiverToEvents;
        private static System.Threading.Timer mTimer;

        private static Mutex mMutex;
        
        public enum TargetFileType
        {
            CONFIGURATIONS = 0, // configuration path
            CERTIFICATES = 1, // certificate path
            CERT_REQUESTS = 2, // cert-request path
            CA_FILES = 3, // configuration path
            GW_INFO = 4, // gateway-info path
        };

        static FileWatcher()
        {
            // CA_FILES uses the configuration path too, so CA and configuration receivers share
            // one directory key.
            mPaths = new string[] { GuiDefs.CONFIGURATION_PATH, GuiDefs.CERTIFICATE_PATH, GuiDefs.CERT_REQUEST_PATH, GuiDefs.CONFIGURATION_PATH, GuiDefs.GATEWAY_INFO_PATH };

            // Create new directory if it is not exist
            Directory.CreateDirectory(GuiDefs.ROOT_PATH);

            mWatcher = new FileSystemWatcher(GuiDefs.ROOT_PATH);
            ((System.ComponentModel.ISupportInitialize)mWatcher).BeginInit();

            mWatcher.EnableRaisingEvents = true;
            mWatcher.IncludeSubdirectories = true;

            mWatcher.Created += new FileSystemEventHandler(mWatcher_Changed);
            mWatcher.Deleted += new FileSystemEventHandler(mWatcher_Changed);
            mWatcher.Renamed += new RenamedEventHandler(mWatcher_Changed);
            mWatcher.Changed += new FileSystemEventHandler(mWatcher_Changed);

            ((System.ComponentModel.ISupportInitialize)mWatcher).EndInit();

            mDirectoryToReceivers = new Hashtable();
            mReceiverToDirectories = new Hashtable();
            
            mReceiverToEvents = new Hashtable();
            // Fires first after one second and then every second on a thread-pool thread.
            mTimer = new System.Threading.Timer(new TimerCallback(notifyReceivers), null, 1000, 1000);

            mMutex = new Mutex();
        }

        public class ReceiverID
        {
            public IFileWatcherReceiver Receiver;
            public TargetFileType Target;

            public ReceiverID(IFileWatcherReceiver receiver, TargetFileType target)
            {
                Receiver = receiver;
                Target = target;
            }

            /// <summary>
            /// Register and unregister calls each build a fresh ReceiverID. Lookups therefore
            /// depend on this hash and on Equals matching receiver and target, not reference
            /// identity.
            /// </summary>
            public override int GetHashCode()
            {
                return (Receiver.ToString() + Target.ToString()).GetHashCode();
            }
            public override bool Equals(object obj)
            {
                if (obj == null) return false;
                if (GetType() != obj.GetType()) return false;

                if (!Receiver.Equals(((ReceiverID)obj).Receiver)) return false;
                if (Target != ((ReceiverID)obj).Target) return false;

                return true;
            }
        }

        public class ReceiverEntry
        {
            public ReceiverID Receiver;
            public WatcherChangeTypes Types;
            /// <summary>
            /// The event's full path must contain this substring for the entry to receive the
            /// event.
            /// </summary>
            public string Contains;

            public ReceiverEntry(ReceiverID receiver, WatcherChangeTypes types, string contains)
            {
                Receiver = receiver;
                Types = types;
                Contains = contains;
            }
        }

        public static void RegisterReceiver(IFileWatcherReceiver receiver, TargetFileType fileType)
        {
            RegisterReceiver(receiver, fileType, WatcherChangeTypes.All);
        }

        public static void RegisterReceiver(IFileWatcherReceiver receiver, TargetFileType fileType, WatcherChangeTypes types)
        {
            // keyword for target directory
            string directory = mPaths[(int)fileType];
            // Drops one trailing backslash, so root\cfg\ and root\cfg map to the same directory
            // key.
            if (directory.LastIndexOf('\\') == directory.Length - 1)
                directory = directory.Substring(0, directory.Length - 1);

            // target file name substring
            string contains = "";

            // receiver to directory and its change type
            ReceiverID key = new ReceiverID(receiver, fileType);
            ReceiverEntry entry = new ReceiverEntry(key, types, contains);

            mMutex.WaitOne();

            if (mDirectoryToReceivers.ContainsKey(directory))
            {
                ((Collection<ReceiverEntry>)mDirectoryToReceivers[directory]).Add(entry);
            }
            else
            {
                Collection<ReceiverEntry> receivers = new Collection<ReceiverEntry>();
                receivers.Add(entry);

                mDirectoryToReceivers.Add(directory, receivers);
            }

            mMutex.ReleaseMutex();

            // Each receiver and target pair may be registered only once, because Hashtable.Add
            // throws ArgumentException on a duplicate key.
            mReceiverToDirectories.Add(key, directory);
        }

        public static void UnregisterReceiver(IFileWatcherReceiver receiver, TargetFileType fileType)
        {
            ReceiverID key = new ReceiverID(receiver, fileType);

            if (!mReceiverToDirectories.ContainsKey(key))
            {
                // key is not registered
                return;
            }

            string directory = (string)mReceiverToDirectories[key];

            mMutex.WaitOne();

            Collection<ReceiverEntry> receivers = (Collection<ReceiverEntry>)mDirectoryToReceivers[directory];
            // Removes only the first matching entry and breaks at once, since changing a
            // Collection during foreach makes the next iteration throw.
            foreach (ReceiverEntry entry in receivers)
            {
                if (entry.Receiver.Equals(key))
                {
                    receivers.Remove(entry);
                    break;
                }
            }

            // Dropping empty lists keeps mWatcher_Changed from scanning directories that nobody
            // watches.
            if (receivers.Count == 0)
            {
                mDirectoryToReceivers.Remove(directory);
            }

            mReceiverToDirectories.Remove(key);
            // Also discards events queued for this receiver that the timer has not delivered yet.
            mReceiverToEvents.Remove(key);

            mMutex.ReleaseMutex();
        }

        /// <summary>
        /// Runs on the timer thread and calls each receiver's HandleFileEvent while holding the
        /// mutex, so a slow handler stalls event collection until it returns. Clearing afterwards
        /// means each queued event is delivered once.
        /// </summary>
        private static void notifyReceivers(object state)
        {
            mMutex.WaitOne();
            foreach (ReceiverID receiver in mReceiverToEvents.Keys)
            {
                receiver.Receiver.HandleFileEvent(receiver.Target, (Collection<FileSystemEventArgs>)mReceiverToEvents[receiver]);
            }
            mReceiverToEvents.Clear();
            mMutex.ReleaseMutex();
        }

        private static void mWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            string fullPath = e.FullPath;
            WatcherChangeTypes changedType = e.ChangeType;
            Collection<ReceiverEntry> receiverList = new Collection<ReceiverEntry>();

            mMutex.WaitOne();

            // Get receivers of target directory 
            foreach (string key in mDirectoryToReceivers.Keys)
            {
                // Matching is by substring, so an event anywhere below a registered directory, or
                // on any path containing its text, selects all of that directory's entries.
                if (fullPath.Contains(key))
                {
                    foreach (ReceiverEntry entry in (Collection < ReceiverEntry >)mDirectoryToReceivers[key])
                    {
                        receiverList.Add(entry);
                    }
                }
            }

            // When a Renamed event matched no directory, the directory keys that are not existing
            // files are taken instead. File.Exists returns false for a directory path, so every
            // registered directory qualifies.
            if (receiverList.Count == 0 && changedType == WatcherChangeTypes.Renamed)
            {
                // it is deleted file.
                foreach (string key in mDirectoryToReceivers.Keys)
                {
                    if (!File.Exists(key))
                    {
                        foreach (ReceiverEntry entry in (Collection<ReceiverEntry>)mDirectoryToReceivers[key])
                        {
                            receiverList.Add(entry);
                        }
                    }
                }
            }

            if (receiverList.Count > 0)
            {
                foreach (ReceiverEntry entry in receiverList)
                {

                    // Types is a flag mask, so an entry registered with WatcherChangeTypes.All
                    // accepts Created, Deleted, Changed and Renamed.
                    if ((entry.Types & changedType) != 0)
                    {
                        if (fullPath.Contains(entry.Contains))
                        {
                            if (!mReceiverToEvents.ContainsKey(entry.Receiver))
                            {
                                Collection<FileSystemEventArgs> eventList = new Collection<FileSystemEventArgs>();
                                eventList.Add(e);

                                mReceiverToEvents.Add(entry.Receiver, eventList);
                            }
                            else
                            {
                                // Keeps only the first event of each change type per receiver per
                                // tick. For example, Changed, Changed and Created within one
                                // second are delivered as the first Changed and the Created.
                                bool isFirstOfType = true;

                                foreach (FileSystemEventArgs heldEvent in (Collection<FileSystemEventArgs>)mReceiverToEvents[entry.Receiver])
                                {
                                    if (heldEvent.ChangeType == changedType)
                                    {
                                        isFirstOfType = false;
                                        break;
                                    }
                                }

                                if (isFirstOfType)
                                {
                                    ((Collection<FileSystemEventArgs>)mReceiverToEvents[entry.Receiver]).Add(e);
                                }
                            }
                        }
                    }
                }
            }

            mMutex.ReleaseMutex();
        }
    }
}
