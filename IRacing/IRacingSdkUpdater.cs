using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace IRacing
{
    /// <summary>
    /// Polls the simulator's shared memory and raises events for its connection, session info and telemetry.
    /// </summary>
    public class IRacingSdkUpdater
    {
        private const string memMapFileName = @"Local\IRSDKMemMapFileName";
        private const int connectedStatus = 1;
        private const int varHeaderSize = 144;
        private const int bufferEntryOffset = 48;
        private const int bufferEntrySize = 16;

        private readonly ManualResetEvent stopping = new ManualResetEvent(false);
        private SynchronizationContext context;
        private Thread thread;
        private MemoryMappedFile memoryMappedFile;
        private MemoryMappedViewAccessor view;
        private bool connected;
        private int? sessionInfoUpdate;
        private Dictionary<string, int> varOffsets;

        /// <summary>
        /// Polls per second.
        /// </summary>
        public double TelemetryUpdateFrequency { get; set; } = 60d;

        public event EventHandler Connected;

        public event EventHandler Disconnected;

        public event EventHandler<SessionInfoUpdatedEventArgs> SessionInfoUpdated;

        public event EventHandler<TelemetryUpdatedEventArgs> TelemetryUpdated;

        public void Start()
        {
            // Raise events through the caller's context, and poll on a thread of our own.
            context = SynchronizationContext.Current;
            stopping.Reset();
            thread = new Thread(Run) { IsBackground = true, Name = "iRacing SDK updater" };
            thread.Start();
        }

        public void Stop()
        {
            // End polling; the thread closes the map.
            stopping.Set();
            thread?.Join();
            thread = null;
        }

        private void Run()
        {
            do
            {
                Poll();
            }
            while (!stopping.WaitOne(TimeSpan.FromSeconds(1d / TelemetryUpdateFrequency)));
            Close();
        }

        private void Poll()
        {
            // Open the map while the simulator runs.
            if (view == null)
            {
                try
                {
                    memoryMappedFile = MemoryMappedFile.OpenExisting(memMapFileName, MemoryMappedFileRights.Read);
                    view = memoryMappedFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                }
                catch (FileNotFoundException)
                {
                    // Not running: try again at the next poll.
                }
            }

            // Disconnect when the status goes off or the map is gone, and close the map to find a restarted simulator.
            if (view == null || (view.ReadInt32(4) & connectedStatus) == 0)
            {
                Close();
                if (connected)
                {
                    connected = false;
                    Raise(() => Disconnected?.Invoke(this, EventArgs.Empty));
                }
                return;
            }

            // Connect and read the variables' offsets.
            if (!connected)
            {
                connected = true;
                sessionInfoUpdate = null;
                varOffsets = ReadVarOffsets();
                Raise(() => Connected?.Invoke(this, EventArgs.Empty));
            }

            // Update session info when it changes.
            int update = view.ReadInt32(12);
            if (update != sessionInfoUpdate)
            {
                sessionInfoUpdate = update;
                var sessionInfo = new YamlQuery(ReadText(view.ReadInt32(20), view.ReadInt32(16), Encoding.GetEncoding("ISO-8859-1")));
                Raise(() => SessionInfoUpdated?.Invoke(this, new SessionInfoUpdatedEventArgs(sessionInfo)));
            }

            // Update telemetry from the latest row.
            var telemetryInfo = new TelemetryInfo(varOffsets, ReadLatestRow());
            Raise(() => TelemetryUpdated?.Invoke(this, new TelemetryUpdatedEventArgs(telemetryInfo)));
        }

        private Dictionary<string, int> ReadVarOffsets()
        {
            // Map each variable's name to its offset within a row.
            var offsets = new Dictionary<string, int>();
            int numVars = view.ReadInt32(24);
            int varHeaderOffset = view.ReadInt32(28);
            for (int i = 0; i < numVars; i++)
            {
                int header = varHeaderOffset + i * varHeaderSize;
                offsets[ReadText(header + 16, 32, Encoding.ASCII)] = view.ReadInt32(header + 4);
            }
            return offsets;
        }

        private byte[] ReadLatestRow()
        {
            // Find the buffer with the highest tick count.
            int numBuf = view.ReadInt32(32);
            int latest = bufferEntryOffset;
            for (int i = 1; i < numBuf; i++)
            {
                int entry = bufferEntryOffset + i * bufferEntrySize;
                if (view.ReadInt32(entry) > view.ReadInt32(latest)) latest = entry;
            }

            // Copy its row.
            var row = new byte[view.ReadInt32(36)];
            view.ReadArray(view.ReadInt32(latest + 4), row, 0, row.Length);
            return row;
        }

        private string ReadText(int offset, int length, Encoding encoding)
        {
            // Read text up to the first NUL.
            var bytes = new byte[length];
            view.ReadArray(offset, bytes, 0, length);
            int end = Array.IndexOf(bytes, (byte)0);
            return encoding.GetString(bytes, 0, end < 0 ? length : end);
        }

        private void Close()
        {
            view?.Dispose();
            memoryMappedFile?.Dispose();
            view = null;
            memoryMappedFile = null;
        }

        private void Raise(Action raise)
        {
            // Raise through the context, else on the polling thread.
            if (context != null)
                context.Post(state => raise(), null);
            else
                raise();
        }

        public class SessionInfoUpdatedEventArgs : EventArgs
        {
            public SessionInfoUpdatedEventArgs(YamlQuery sessionInfo)
            {
                SessionInfo = sessionInfo;
            }

            public YamlQuery SessionInfo { get; }
        }

        public class TelemetryUpdatedEventArgs : EventArgs
        {
            public TelemetryUpdatedEventArgs(TelemetryInfo telemetryInfo)
            {
                TelemetryInfo = telemetryInfo;
            }

            public TelemetryInfo TelemetryInfo { get; }
        }
    }
}
