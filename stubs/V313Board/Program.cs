// Stand-in for the V313 USB board, not its firmware: a pseudo-terminal that speaks the board's
// HID report protocol, so usb_hid_dev can reach it through V313_HID=<the printed path>.
// It answers GetVersin, ReadSpiFlash and WriteSpiFlash from a 4 MiB flash held in memory.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace V313Board;

public static class Board
{
    public const string Version = "V313 stand-in 1.0";
    public const int FlashSize = 4 * 1024 * 1024;

    // Answers longer than this go out as several messages, as a board may send a long answer in parts.
    public static int MessageSize = int.MaxValue;

    const int ReportSize = 65;
    const int PieceSize = 63;

    public static void Main()
    {
        Console.WriteLine(Start());
        Thread.Sleep(Timeout.Infinite);
    }

    // Opens a raw pseudo-terminal, serves it on a background thread and returns its path.
    public static string Start()
    {
        if (openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            throw new IOException("openpty failed");
        var termios = new byte[256];
        if (tcgetattr(slave, termios) != 0)
            throw new IOException("tcgetattr failed");
        cfmakeraw(termios);
        if (tcsetattr(slave, 0, termios) != 0)
            throw new IOException("tcsetattr failed");

        string path = Marshal.PtrToStringAnsi(ttyname(slave)) ?? throw new IOException("ttyname failed");
        var port = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 1);
        new Thread(() => Serve(port)) { IsBackground = true }.Start();
        return path;
    }

    static void Serve(Stream port)
    {
        var flash = new byte[FlashSize];
        Array.Fill(flash, (byte)0xFF);
        var message = new MemoryStream();
        var report = new byte[ReportSize];
        while (true)
        {
            port.ReadExactly(report);
            message.Write(report, 2, report[1]);
            if (report[1] == PieceSize)
                continue;

            byte[]? answer = Answer(message.ToArray(), flash);
            message.SetLength(0);
            if (answer != null)
                SendAnswer(port, answer);
        }
    }

    static byte[]? Answer(byte[] message, byte[] flash)
    {
        switch (message.Length > 0 ? message[0] : 0)
        {
            case 1: // GetVersin
                return WithChecksum(Encoding.ASCII.GetBytes(Version));
            case 2 when message.Length == 9: // ReadSpiFlash [addr][size]
                long address = BinaryPrimitives.ReadUInt32LittleEndian(message.AsSpan(1));
                long size = BinaryPrimitives.ReadUInt32LittleEndian(message.AsSpan(5));
                if (address + size > FlashSize)
                    return null;
                return WithChecksum(flash.AsSpan((int)address, (int)size).ToArray());
            case 3 when message.Length >= 6: // WriteSpiFlash [addr][data][checksum]
                long at = BinaryPrimitives.ReadUInt32LittleEndian(message.AsSpan(1));
                int length = message.Length - 6;
                if (Sum(message.AsSpan(0, message.Length - 1)) != message[^1] || at + length > FlashSize)
                    return null;
                message.AsSpan(5, length).CopyTo(flash.AsSpan((int)at));
                return new byte[] { 3 };
            default:
                return null;
        }
    }

    static byte Sum(ReadOnlySpan<byte> bytes)
    {
        byte sum = 0;
        foreach (byte b in bytes)
            sum += b;
        return sum;
    }

    static byte[] WithChecksum(byte[] data) => [.. data, Sum(data)];

    static void SendAnswer(Stream port, byte[] answer)
    {
        for (int start = 0; start < answer.Length; start += MessageSize)
            SendMessage(port, answer[start..Math.Min(answer.Length, start + MessageSize)]);
    }

    // Pieces of 63 bytes, ended by a shorter one (zero-length after a whole number of pieces).
    static void SendMessage(Stream port, byte[] answer)
    {
        for (int at = 0; ; at += PieceSize)
        {
            int length = Math.Min(PieceSize, answer.Length - at);
            var report = new byte[ReportSize];
            report[1] = (byte)length;
            Array.Copy(answer, at, report, 2, length);
            port.Write(report);
            if (length < PieceSize)
                return;
        }
    }

    [DllImport("libc", SetLastError = true)]
    static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

    [DllImport("libc", SetLastError = true)]
    static extern int tcgetattr(int fd, byte[] termios);

    [DllImport("libc")]
    static extern void cfmakeraw(byte[] termios);

    [DllImport("libc", SetLastError = true)]
    static extern int tcsetattr(int fd, int optional_actions, byte[] termios);

    [DllImport("libc")]
    static extern IntPtr ttyname(int fd);
}
