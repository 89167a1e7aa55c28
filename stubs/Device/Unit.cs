/*
 * Stand-in for the hardware unit; it is not the unit's firmware. It opens a pseudo-terminal, links it
 * under /dev where USBManager looks for the unit, and answers each message that USBManager sends, in
 * the same framing: 64-byte link packets carrying 0x3C, the escaped message and its checksum, 0x3E.
 * What it receives it keeps in a folder: firmware/, samples/ and presets/user|factory/. Stopping it
 * removes the link, which is unplugging the unit.
 *
 *   mono Device.exe <folder> [flash capacity in bytes, 4 MiB by default]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

/// <summary>
/// Emulates the device end of the serial link. Start opens a raw pseudo-terminal and points
/// PortLink at its slave side, and a background thread polls the master side. That thread cuts the
/// stream into 64-byte packets, checks each packet's sum and unescapes the message between the
/// start and end bytes. Handle acts on the message's first byte: a request resets expected,
/// received and fileName, payloads append to received, and a finish or a complete payload writes
/// received under folder. Every answer goes back through Frame and Write in the same packet format.
/// </summary>
public class Unit
{
    // Mono lists only /dev/ttyS*, ttyUSB* and ttyACM* as serial ports, and USBManager takes the one
    // whose name holds this string.
    public const string PortLink = "/dev/ttyACM-Constellation";

    const int O_RDWR = 2, O_NOCTTY = 0x100;
    const short POLLIN = 1;
    const byte StartByte = 0x3C, EndByte = 0x3E, EscByte = 0x7F;

    [StructLayout(LayoutKind.Sequential)]
    struct PollFd
    {
        public int fd;
        public short events;
        public short revents;
    }

    [DllImport("libc")] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern int open(string path, int flags);
    [DllImport("libc")] static extern int close(int fd);
    [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc")] static extern int poll(ref PollFd fds, UIntPtr count, int timeout);
    [DllImport("libc")] static extern int tcgetattr(int fd, byte[] attributes);
    [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] attributes);
    [DllImport("libc")] static extern void cfmakeraw(byte[] attributes);
    [DllImport("libc")] static extern int symlink(string target, string link);
    [DllImport("libc")] static extern int unlink(string path);

    readonly string folder;
    readonly long capacity;
    int master = -1;
    int slave = -1;
    volatile bool running;
    Thread reader;

    readonly List<byte> packet = new List<byte>();
    readonly List<byte> message = new List<byte>();
    bool inMessage;
    bool escaped;

    // The transfer under way: how many bytes were announced, what has come, and where it goes.
    int expected;
    MemoryStream received = new MemoryStream();
    string fileName = "";
    int partition;

    public Unit(string folder, long capacity)
    {
        this.folder = folder;
        this.capacity = capacity;
    }

    public static void Main(string[] args)
    {
        Unit unit = new Unit(args.Length > 0 ? args[0] : "unit", args.Length > 1 ? long.Parse(args[1]) : 4 << 20);
        unit.Start();
        Console.WriteLine("Unit plugged in at " + PortLink + ", keeping files in " + Path.GetFullPath(unit.folder) + ". Ctrl+C unplugs it.");
        UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
        unit.Stop();
        Console.WriteLine("Unit unplugged.");
    }

    public void Start()
    {
        master = posix_openpt(O_RDWR | O_NOCTTY);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
        {
            throw new IOException("No pseudo-terminal could be opened");
        }
        string slavePath = Marshal.PtrToStringAnsi(ptsname(master));
        // Holding the other end open keeps the line up while the program closes and opens the port.
        slave = open(slavePath, O_RDWR | O_NOCTTY);
        byte[] attributes = new byte[256];
        tcgetattr(slave, attributes);
        cfmakeraw(attributes);
        tcsetattr(slave, 0, attributes);
        unlink(PortLink);
        if (symlink(slavePath, PortLink) != 0)
        {
            throw new IOException("Could not link " + PortLink);
        }
        running = true;
        reader = new Thread(Read) { IsBackground = true };
        reader.Start();
    }

    public void Stop()
    {
        running = false;
        reader.Join(1000);
        unlink(PortLink);
        close(slave);
        close(master);
    }

    void Read()
    {
        byte[] buffer = new byte[4096];
        while (running)
        {
            PollFd ready = new PollFd { fd = master, events = POLLIN };
            if (poll(ref ready, (UIntPtr)1, 100) <= 0)
            {
                continue;
            }
            int count = (int)read(master, buffer, (IntPtr)buffer.Length);
            for (int i = 0; i < count; i++)
            {
                packet.Add(buffer[i]);
                if (packet.Count == 64)
                {
                    Fragment(packet.ToArray());
                    packet.Clear();
                }
            }
        }
    }

    // Link layer: [0] sequence, [1..4] the framed message's length in a first fragment, [5] the
    // fragment's length, the fragment from [6], then the sum of the bytes before it.
    void Fragment(byte[] data)
    {
        int length = data[5];
        if (length > 57 || Sum(data, 6 + length) != data[6 + length])
        {
            Console.WriteLine("Dropped a fragment with a wrong checksum");
            return;
        }
        if ((data[1] | data[2] | data[3] | data[4]) != 0)
        {
            inMessage = false;
        }
        for (int i = 6; i < 6 + length; i++)
        {
            byte b = data[i];
            if (!inMessage)
            {
                inMessage = b == StartByte;
                escaped = false;
                message.Clear();
            }
            else if (escaped)
            {
                message.Add(b);
                escaped = false;
            }
            else if (b == EscByte)
            {
                escaped = true;
            }
            else if (b == EndByte)
            {
                inMessage = false;
                byte[] body = message.Take(message.Count - 1).ToArray();
                if (message.Count < 2 || Sum(body, body.Length) != message[message.Count - 1])
                {
                    Console.WriteLine("Dropped a message with a wrong checksum");
                }
                else
                {
                    Handle(body);
                }
            }
            else
            {
                message.Add(b);
            }
        }
    }

    void Handle(byte[] m)
    {
        byte command = m[0];
        switch (command)
        {
            case 0x12:
            case 0x15:
            case 0x18:
                Begin(BigEndian(m, 1), "");
                Reply(command, "firmware request for " + Chip(command, 0x12) + ", " + expected + " bytes", 33);
                break;
            case 0x13:
            case 0x16:
            case 0x19:
                received.Write(m, 1, m.Length - 1);
                Reply(command, "firmware payload, " + received.Length + " of " + expected + " bytes", 34);
                break;
            case 0x14:
            case 0x17:
            case 0x1A:
                if (received.Length == expected)
                {
                    Save(Path.Combine("firmware", Chip(command, 0x14) + ".bin"));
                    Reply(command, "firmware image for " + Chip(command, 0x14) + " saved", 34);
                }
                else
                {
                    Reply(command, "firmware finish after " + received.Length + " of " + expected + " bytes", 35);
                }
                break;
            case 27:
            case 103:
                if (m[5] > m.Length - 6)
                {
                    Reply(command, "a name of " + m[5] + " bytes does not fit in the request", 38);
                    break;
                }
                Begin(BigEndian(m, 1), Encoding.ASCII.GetString(m, 6, m[5]));
                if (expected > Free())
                {
                    Reply(command, fileName + " (" + expected + " bytes) does not fit in " + Free() + " free bytes", 38);
                }
                else
                {
                    Reply(command, "sample request for " + fileName + ", " + expected + " bytes", 36);
                }
                break;
            case 28:
            case 104:
                received.Write(m, 1, m.Length - 1);
                if (received.Length < expected)
                {
                    Reply(command, "sample payload, " + received.Length + " of " + expected + " bytes", 37);
                    break;
                }
                Save(Path.Combine("samples", fileName));
                byte[] free = BitConverter.GetBytes((int)Free()).Reverse().ToArray();
                Reply(command, fileName + " saved", new[] { command == 28 ? (byte)39 : (byte)105 }.Concat(free).ToArray());
                break;
            case 29:
                Empty("samples");
                Reply(command, "samples erased", 40);
                break;
            case 90:
                Begin(BigEndian(m, 1), Name(m, 6));
                partition = m[5];
                Reply(command, "preset request for " + fileName + ", " + expected + " bytes", 93);
                break;
            case 91:
                received.Write(m, 1, m.Length - 1);
                if (received.Length >= expected)
                {
                    foreach (string part in Partitions(partition))
                    {
                        Save(Path.Combine("presets", part, fileName));
                    }
                }
                Reply(command, "preset payload, " + received.Length + " of " + expected + " bytes", 94);
                break;
            case 92:
                foreach (string part in Partitions(m[1]))
                {
                    Empty(Path.Combine("presets", part));
                }
                Reply(command, "presets erased: " + string.Join(", ", Partitions(m[1])), 96);
                break;
            case 98:
                string name = Name(m, 2);
                string found = Partitions(m[1]).Select(p => Path.Combine(folder, "presets", p, name)).FirstOrDefault(File.Exists);
                if (found == null)
                {
                    Reply(command, "no preset " + name, 100);
                }
                else
                {
                    Reply(command, "read " + found, new byte[] { 99 }.Concat(File.ReadAllBytes(found)).ToArray());
                }
                break;
            default:
                Reply(command, "unknown command", 42);
                break;
        }
    }

    void Begin(int size, string name)
    {
        expected = size;
        fileName = Path.GetFileName(name);
        received = new MemoryStream();
    }

    void Save(string relativePath)
    {
        string path = Path.Combine(folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, received.ToArray());
    }

    void Empty(string relativePath)
    {
        string path = Path.Combine(folder, relativePath);
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }
    }

    long Free()
    {
        string samples = Path.Combine(folder, "samples");
        return capacity - (Directory.Exists(samples) ? Directory.GetFiles(samples).Sum(f => new FileInfo(f).Length) : 0);
    }

    // The three commands of each firmware step go satellite, ESP32, MCU.
    static string Chip(byte command, byte satelliteCommand)
    {
        return new[] { "satellite", "esp32", "mcu" }[(command - satelliteCommand) / 3];
    }

    static string[] Partitions(int partition)
    {
        return partition == 1 ? new[] { "user" } : partition == 2 ? new[] { "factory" } : new[] { "user", "factory" };
    }

    static int BigEndian(byte[] m, int index)
    {
        return m[index] << 24 | m[index + 1] << 16 | m[index + 2] << 8 | m[index + 3];
    }

    static string Name(byte[] m, int index)
    {
        return Encoding.ASCII.GetString(m, index, m.Length - index).Split('\0')[0];
    }

    static byte Sum(IList<byte> data, int count)
    {
        byte sum = 0;
        for (int i = 0; i < count; i++)
        {
            sum += data[i];
        }
        return sum;
    }

    void Reply(byte command, string what, params byte[] answer)
    {
        Console.WriteLine("Unit: " + command + " " + what + " -> " + answer[0]);
        Write(Frame(answer));
    }

    // App layer, then link layer, as USBManager.sendDataToHardware frames a message.
    public static byte[] Frame(byte[] data)
    {
        List<byte> framed = new List<byte> { StartByte };
        foreach (byte b in data.Concat(new[] { Sum(data, data.Length) }))
        {
            if (b == StartByte || b == EndByte || b == EscByte)
            {
                framed.Add(EscByte);
            }
            framed.Add(b);
        }
        framed.Add(EndByte);

        List<byte> packets = new List<byte>();
        for (int i = 0; i < framed.Count; i += 57)
        {
            byte[] fragment = new byte[64];
            int length = Math.Min(57, framed.Count - i);
            fragment[0] = data[0];
            if (i == 0)
            {
                BitConverter.GetBytes(framed.Count).CopyTo(fragment, 1);
            }
            fragment[5] = (byte)length;
            framed.CopyTo(i, fragment, 6, length);
            fragment[6 + length] = Sum(fragment, 6 + length);
            packets.AddRange(fragment);
        }
        return packets.ToArray();
    }

    public void Write(byte[] bytes)
    {
        for (int done = 0; done < bytes.Length;)
        {
            int count = (int)write(master, bytes.Skip(done).ToArray(), (IntPtr)(bytes.Length - done));
            if (count <= 0)
            {
                return;
            }
            done += count;
        }
    }
}
