using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WF6000MultiDownLoader.Tests
{
    /// <summary>
    /// The board's side of a serial line: the master of a pseudo-terminal. PortName is the slave,
    /// which the program opens as its serial port.
    /// </summary>
    sealed class Board : IDisposable
    {
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);

        readonly FileStream _master;
        public readonly string PortName;

        public Board()
        {
            _master = new FileStream("/dev/ptmx", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            int fd = (int)_master.SafeFileHandle.DangerousGetHandle();
            if (grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("no pseudo-terminal");
            PortName = Marshal.PtrToStringAnsi(ptsname(fd));
        }

        public void Write(params byte[] bytes)
        {
            _master.Write(bytes, 0, bytes.Length);
            _master.Flush();
        }

        public void Write(string text) => Write(System.Text.Encoding.ASCII.GetBytes(text));

        /// <summary>Blocks until count bytes have come from the program.</summary>
        public byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            for (int got = 0; got < count; )
                got += _master.Read(bytes, got, count - got);
            return bytes;
        }

        public void Dispose() => _master.Dispose();
    }
}
