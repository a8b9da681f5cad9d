/*
 * Brings one content item's local copy in line with its recorded state. A removed item has its
 * stored file deleted and its state record dropped. A pending item is marked available if the file
 * is already stored; otherwise it is downloaded from the first source that answers into a temp
 * file, committed, and then marked available. start runs replicate on a new task, and IsFinished
 * reports whether that task has completed.
 */
using System;
using System.Net;
using Galdezo.Server.DAL;
using Galdezo.Server.Config;
using Galdezo.Logger;
using Galdezo.DAL;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Represents the content replication worker thread
    /// </summary>
    internal class ContentReplicationWorker
    {
        /// <summary>
        /// The states are tested only for equality, so a value combining these bits matches none of
        /// them and replicate does nothing.
        /// </summary>
        const Byte StatePending = 1;
        const Byte StateAvailable = 2;
        const Byte StateRemoved = 4;

        DAL.ContentState content;
        global::System.Threading.Tasks.Task task;

        /// <summary>
        /// Gets whether the thread has finished its work
        /// </summary>
        internal Boolean IsFinished
        {
            get
            {
                // Before start is called there is no task, so this reports false rather than
                // throwing.
                return task?.IsCompleted ?? false;
            }
        }

        /// <summary>
        /// Constructs a new content replication worker
        /// </summary>
        /// <param name="c">The content item to be processed</param>
        internal ContentReplicationWorker(DAL.ContentState c)
        {
            this.content = c;
        }

        /// <summary>
        /// Starts a new worker thread
        /// </summary>
        internal void start()
        {
            // IsFinished tracks only the task stored here, so a second call to start leaves it
            // watching the newer task.
            this.task = new global::System.Threading.Tasks.Task(run);
            this.task.Start();
        }

        /// <summary>
        /// Performs the content replication
        /// </summary>
        internal void replicate()
        {
            Storage storage = Database.Storage;
            if (this.content.State == StateRemoved)
            {
                try
                {
                    // If removal throws, the state record is not removed either, because the catch
                    // skips the Remove call below.
                    if (storage.FileExists(this.content.Parent))
                    {
                        storage.RemoveFile(this.content.Parent);
                    }
                    ContentStates.Remove(Database.ServerID, this.content.Parent);
                } catch (Exception e)
                {
                    if (Configuration.Contents.SuppressWarnings == false)
                    {
                        LogManager.Write(LogLevel.Warning, () => $"Failed to remove expired content '{this.content.Parent}': {e.ToString()}", this.content.Parent, e.ToString());
                    }
                }
                return;
            }
            // Any other state, such as available (2), needs no work.
            if (this.content.State != StatePending)
            {
                return;
            }
            // A file that is already stored is marked available without downloading it.
            if (storage.FileExists(this.content.Parent))
            {
                ContentStates.Modify(new DAL.ContentState
                {
                    Entity = Database.ServerID,
                    Parent = this.content.Parent,
                    State = StateAvailable
                });
                return;
            }
            Boolean downloaded = false;
            // Sources are tried in order. The first full download breaks the loop, and each failed
            // source is logged before the next one is tried.
            foreach (Uri source in ContentStates.Sources(Database.ServerID, this.content.Parent))
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Headers.Add("User-Agent", ContentReplicator.ServerName);
                        Stream file = storage.CreateTempFile(this.content.Parent);
                        using (Stream response = client.OpenRead(new Uri(source, $"download/{this.content.Parent.ToString()}/get")))
                        {
                            response.CopyTo(file);
                        }
                        file.Close();
                    }
                    downloaded = true;
                    break;
                }
                catch (Exception e)
                {
                    if (Configuration.Contents.SuppressWarnings == false)
                    {
                        LogManager.Write(LogLevel.Warning, () => $"Failed to download content '{this.content.Parent}' from '{source}': {e.ToString()}", this.content.Parent, source, e.ToString());
                    }
                }
            }
            if (!downloaded)
            {
                // The state stays pending, and any partial temp file is discarded, with errors
                // from that cleanup ignored.
                LogManager.Write(LogLevel.Error, () => $"Content '{this.content.Parent}' not available from known sources", this.content.Parent);
                try
                {
                    if (storage.TempFileExists(this.content.Parent))
                    {
                        storage.RemoveTempFile(this.content.Parent);
                    }
                }
                catch { }
                // Pausing five seconds before returning keeps IsFinished false for that time after
                // a fully failed attempt.
                global::System.Threading.Thread.Sleep(5000);
                return;
            }
            try
            {
                if (storage.CommitTempFile(this.content.Parent) == false)
                {
                    // A failed commit is turned into an exception so it is logged the same way as
                    // other commit errors, and the state stays pending.
                    throw new Exception("Failed to commit file");
                }
                ContentStates.Modify(new DAL.ContentState
                {
                    Entity = Database.ServerID,
                    Parent = this.content.Parent,
                    State = StateAvailable
                });
            } catch (Exception e)
            {
                LogManager.Write(LogLevel.Error, () => $"Failed to retrieve content '{this.content.Parent}': {e.ToString()}", this.content.Parent, e);
            }
        }

        private void run()
        {
            replicate();
        }
    }
}
