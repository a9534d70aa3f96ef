// Stand-in for a Velrara Turbine HUB on the far end of a pseudo-terminal pair, and for the DataReceived event that
// Mono's SerialPort never raises: it runs the program in this process and raises that event on the program's port.
// HubStandIn.exe PTY IMAGE MEASURES VERSION
namespace IxviTro
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    internal static class HubStandIn
    {
        private const int RecordLength = 69;
        private static byte[] memory = new byte[2033 * RecordLength];
        private static readonly byte[] ReverseClau = new byte[0x100];
        private static int writePosition;

        [STAThread]
        private static void Main(string[] args)
        {
            for (int i = 0; i < 0x100; i++)
            {
                ReverseClau[Form1.Clau[i]] = (byte)i;
            }
            FileStream line = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite);
            new Thread(() => Serve(line, args[1], args[2], args[3])) { IsBackground = true }.Start();
            new Thread(RaiseDataReceived) { IsBackground = true }.Start();
            typeof(Form1).Assembly.EntryPoint.Invoke(null, null);
        }

        private static void Serve(Stream line, string image, string measures, string version)
        {
            byte[] frame = new byte[0x100];
            int count = 0;
            bool escaped = false;
            int b;
            while ((b = line.ReadByte()) >= 0)
            {
                if (b == 0x3e || b == 0x3d)
                {
                    count = b == 0x3e ? 1 : 0;
                    frame[0] = (byte)b;
                    escaped = false;
                    continue;
                }
                if (count == 0)
                {
                    continue;
                }
                if (escaped)
                {
                    escaped = false;
                    if (b < 1 || b > 3)
                    {
                        count = 0;
                        continue;
                    }
                    b = new[] { 0, 0x3e, 0x3d, 0xfd }[b];
                }
                else if (b == 0xfd)
                {
                    escaped = true;
                    continue;
                }
                if (count >= 2)
                {
                    b = ReverseClau[(b - (7 * count) - (count > 4 ? Form1.Clau[frame[4]] : 0)) & 0xff];
                }
                frame[count++] = (byte)b;
                if (count > 6 && count == frame[2])
                {
                    count = 0;
                    int crc = (frame[4] << 8) | frame[5];
                    frame[4] = 0;
                    frame[5] = 0;
                    if (crc == Kermit(frame, frame[2]))
                    {
                        Answer(line, frame[1], frame.Skip(6).Take(frame[2] - 6).ToArray(), image, measures, version);
                    }
                }
            }
        }

        private static void Answer(Stream line, int address, byte[] payload, string image, string measures, string version)
        {
            if (address == 0x80 && Encoding.ASCII.GetString(payload) == "Hola")
            {
                Send(line, Encoding.ASCII.GetBytes(version));
            }
            else if (address == 0x83 && payload[0] == 2)
            {
                memory = Enumerable.Repeat((byte)0xff, memory.Length).ToArray();
                writePosition = 0;
                Send(line, new byte[] { 2, 0 });
            }
            else if (address == 0x83 && payload[0] == 3)
            {
                Array.Copy(payload, 1, memory, writePosition * RecordLength, RecordLength);
                writePosition++;
                Send(line, new byte[] { 3, 0 });
            }
            else if (address == 0x83 && payload[0] == 4)
            {
                File.WriteAllBytes(image, memory);
            }
            else if (address == 0x83 && payload[0] == 5)
            {
                int set = (payload[1] << 8) | payload[2];
                string[] lines = File.ReadAllLines(measures);
                int index = Math.Max(0, set - 0x5dc0);
                Send(line, Encoding.ASCII.GetBytes((index < lines.Length ? lines[index] : string.Empty) + "\r\n"));
            }
        }

        private static void Send(Stream line, byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 5];
            frame[0] = 0x3d;
            frame[1] = 0x83;
            frame[2] = (byte)frame.Length;
            payload.CopyTo(frame, 5);
            int crc = Kermit(frame, frame.Length);
            frame[3] = (byte)(crc >> 8);
            frame[4] = (byte)crc;
            List<byte> output = new List<byte> { frame[0] };
            for (int i = 1; i < frame.Length; i++)
            {
                int b = i < 2 ? frame[i] : (Form1.Clau[frame[i]] + (7 * i) + (i > 4 ? Form1.Clau[frame[4]] : 0)) & 0xff;
                if (b == 0x3e || b == 0x3d || b == 0xfd)
                {
                    output.Add(0xfd);
                    b = b == 0x3e ? 1 : (b == 0x3d ? 2 : 3);
                }
                output.Add((byte)b);
            }
            line.Write(output.ToArray(), 0, output.Count);
            line.Flush();
        }

        private static int Kermit(byte[] bytes, int length)
        {
            int crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc = (crc >> 4) ^ (((crc ^ bytes[i]) & 0x0f) * 0x1081);
                crc = (crc >> 4) ^ (((crc ^ (bytes[i] >> 4)) & 0x0f) * 0x1081);
            }
            return crc;
        }

        private static void RaiseDataReceived()
        {
            Form1 form = null;
            while (form == null)
            {
                Thread.Sleep(10);
                try
                {
                    form = Application.OpenForms.OfType<Form1>().FirstOrDefault();
                }
                catch (InvalidOperationException)
                {
                }
            }
            SerialPort port = (SerialPort)typeof(Form1).GetField("serialPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
            object chars = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { SerialData.Chars }, null);
            while (true)
            {
                Thread.Sleep(1);
                try
                {
                    if (port.IsOpen && port.BytesToRead > 0)
                    {
                        raise.Invoke(port, new[] { chars });
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
