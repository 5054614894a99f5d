// Stand-in for PegApp.exe, the PC program that plays a pipette for the Nimbus library's PegAppConnection.
// It connects to the pipes NimbusRemote (command frames in) and NimbusOut (reply frames out) and runs
// stubs/pipette (pipette.py beside it, --stdio) as the pipette: each frame (int32 length + text) goes to
// the pipette as a line, and the pipette's output goes back in frames of at most 1024 bytes. When the PC
// closes, it sends a zero length frame, stops the pipette and ends.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace PegApp
{
    internal static class Program
    {
        private static bool ReadFull(Stream stream, byte[] buffer, int count)
        {
            for (int done = 0, n; done < count; done += n)
            {
                if ((n = stream.Read(buffer, done, count - done)) <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static void Main()
        {
            var commands = new NamedPipeClientStream(".", "NimbusRemote", PipeDirection.In);
            var replies = new NamedPipeClientStream(".", "NimbusOut", PipeDirection.Out);
            commands.Connect();
            replies.Connect();
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pipette.py");
            Process pipette = Process.Start(new ProcessStartInfo("/usr/bin/python3", "\"" + script + "\" --stdio")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            new Thread(() =>
            {
                var buffer = new byte[1024];
                Stream output = pipette.StandardOutput.BaseStream;
                for (int n; (n = output.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    replies.Write(BitConverter.GetBytes(n), 0, 4);
                    replies.Write(buffer, 0, n);
                    replies.Flush();
                }
            }) { IsBackground = true }.Start();

            var length = new byte[4];
            Stream input = pipette.StandardInput.BaseStream;
            while (ReadFull(commands, length, 4))
            {
                var command = new byte[BitConverter.ToInt32(length, 0)];
                if (!ReadFull(commands, command, command.Length))
                {
                    break;
                }
                input.Write(command, 0, command.Length);
                input.WriteByte((byte)'\n');
                input.Flush();
            }
            try
            {
                replies.Write(new byte[4], 0, 4);
            }
            catch (IOException)
            {
                // The PC side is already gone.
            }
            pipette.Kill();
        }
    }
}
