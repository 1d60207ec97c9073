// Stands in for the iRacing simulator: publishes the shared memory that the simulator's SDK
// describes, with the status connected, a session info and one variable, IsReplayPlaying, in one row.
using System;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace IRacingSim
{
    public sealed class SimulatorMemoryMap : IDisposable
    {
        private const string memMapFileName = @"Local\IRSDKMemMapFileName";
        private const int bufferEntryOffset = 48;
        private const int varHeaderOffset = 112;
        private const int rowOffset = 256;
        private const int rowLength = 4;
        private const int sessionInfoOffset = 512;
        private const int sessionInfoLength = 0x20000;

        private readonly MemoryMappedFile memoryMappedFile;
        private readonly MemoryMappedViewAccessor view;
        private int sessionInfoUpdate;
        private int tickCount;

        public SimulatorMemoryMap(string sessionInfo)
        {
            // Create the map.
            memoryMappedFile = MemoryMappedFile.CreateNew(memMapFileName, sessionInfoOffset + sessionInfoLength);
            view = memoryMappedFile.CreateViewAccessor();

            // Write the header: version, tick rate, session info, one variable and one buffer.
            view.Write(0, 2);
            view.Write(8, 60);
            view.Write(16, sessionInfoLength);
            view.Write(20, sessionInfoOffset);
            view.Write(24, 1);
            view.Write(28, varHeaderOffset);
            view.Write(32, 1);
            view.Write(36, rowLength);
            view.Write(bufferEntryOffset + 4, rowOffset);

            // Write the variable's header: a bool at the start of the row.
            byte[] name = Encoding.ASCII.GetBytes("IsReplayPlaying");
            view.Write(varHeaderOffset, 1);
            view.Write(varHeaderOffset + 4, 0);
            view.Write(varHeaderOffset + 8, 1);
            view.WriteArray(varHeaderOffset + 16, name, 0, name.Length);

            // Publish the session info and connect.
            SetSessionInfo(sessionInfo);
            view.Write(4, 1);
        }

        public bool ReplayPlaying
        {
            get => view.ReadByte(rowOffset) != 0;
            set
            {
                view.Write(rowOffset, (byte)(value ? 1 : 0));
                view.Write(bufferEntryOffset, ++tickCount);
            }
        }

        public void SetSessionInfo(string sessionInfo)
        {
            // Write the text padded with NULs, then bump its update count.
            var bytes = new byte[sessionInfoLength];
            Encoding.GetEncoding("ISO-8859-1").GetBytes(sessionInfo, 0, sessionInfo.Length, bytes, 0);
            view.WriteArray(sessionInfoOffset, bytes, 0, bytes.Length);
            view.Write(12, ++sessionInfoUpdate);
        }

        public void Stop() => view.Write(4, 0);

        public void Dispose()
        {
            view.Dispose();
            memoryMappedFile.Dispose();
        }
    }
}
