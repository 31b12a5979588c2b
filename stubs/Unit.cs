// Stand-in for the unit at the far end of the serial line, not the device itself: it plays the
// unit's bootloader frames and text commands on the pseudo-terminal named as its argument, so the
// program's serial jobs can run without hardware. Every answer comes from what was sent to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Unit
{
    public class Unit
    {
        // Chunks keyed by address << 8 | page, so key order is the order the program writes them.
        public SortedDictionary<int, Byte[]> memory = new SortedDictionary<int, Byte[]>();
        public String channel = "0";
        public String pan = "0";
        public String id = "0";

        private Stream input;
        private Stream output;

        public Unit(String path)
        {
            input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        }

        static void Main(string[] args)
        {
            new Unit(args[0]).Run();
        }

        /// <summary>
        /// Answers commands until the line closes
        /// </summary>
        public void Run()
        {
            StringBuilder line = new StringBuilder();
            try
            {
                int b;
                while ((b = input.ReadByte()) >= 0)
                {
                    if (line.Length == 0 && b == 0xfe)
                    {
                        Frame();
                    }
                    else if (line.Length == 0 && b == 0xf8)
                    {
                        Console.WriteLine("F8: bootloader");
                    }
                    else if (b == '\n')
                    {
                        Text(line.ToString().TrimEnd('\r'));
                        line.Clear();
                    }
                    else
                    {
                        line.Append((char)b);
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        private void Frame()
        {
            // Length of data, CMD1, command, data, checksum.
            int length = input.ReadByte();
            Byte[] frame = new Byte[length + 4];
            frame[0] = (Byte)length;
            Byte checksum = frame[0];
            for (int i = 1; i < frame.Length; i++)
            {
                frame[i] = (Byte)input.ReadByte();
                if (i < frame.Length - 1) checksum ^= frame[i];
            }
            if (checksum != frame[frame.Length - 1])
            {
                Console.WriteLine("dropped: checksum");
                return;
            }

            Byte cmd = frame[2];
            List<Byte> payload = new List<Byte>();
            switch (cmd)
            {
                case 0x01:
                    Byte[] data = new Byte[frame.Length - 6];
                    Array.Copy(frame, 5, data, 0, data.Length);
                    memory[frame[4] << 8 | frame[3]] = data;
                    Console.WriteLine("WRITE page " + frame[3] + " address " + frame[4] + ": " + data.Length + " bytes");
                    break;
                case 0x02:
                    payload.Add(frame[3]);
                    payload.Add(frame[4]);
                    Byte[] stored;
                    if (memory.TryGetValue(frame[4] << 8 | frame[3], out stored)) payload.AddRange(stored);
                    Console.WriteLine("READ page " + frame[3] + " address " + frame[4]);
                    break;
                case 0x10:
                    int size = 0;
                    foreach (Byte[] chunk in memory.Values) size += chunk.Length;
                    Console.WriteLine("REBOOT: holding " + size + " bytes");
                    break;
                default:
                    Console.WriteLine("command " + cmd);
                    break;
            }

            // FE, 1 + payload length, 4D, 80|command, status 00, payload, XOR of all after FE.
            List<Byte> reply = new List<Byte> { 0xfe, (Byte)(1 + payload.Count), 0x4d, (Byte)(0x80 | cmd), 0x00 };
            reply.AddRange(payload);
            checksum = 0;
            for (int i = 1; i < reply.Count; i++) checksum ^= reply[i];
            reply.Add(checksum);
            output.Write(reply.ToArray(), 0, reply.Count);
            output.Flush();
        }

        private void Text(String command)
        {
            String[] words = command.Split(',');
            Console.WriteLine(command);
            switch (words[0])
            {
                case "SET" when words.Length == 4:
                    channel = words[1];
                    pan = words[2];
                    id = words[3];
                    Answer("ACK");
                    break;
                case "GET":
                    Answer("GET," + channel + "," + pan + "," + id);
                    break;
                case "LOAD":
                case "HIT":
                    Answer("ACK");
                    break;
            }
        }

        private void Answer(String text)
        {
            Byte[] bytes = Encoding.ASCII.GetBytes(text + "\r\n");
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }
    }
}
