/*
 * Talks to the V313 board over USB HID, or over the file named by the V313_HID environment
 * variable when that is set. Send wraps each piece of at most 63 bytes in a 65-byte report. A
 * background thread started by Init reads reports back, joins their pieces into whole answers and
 * queues them for GetRcvBuf. An answer ends at the first piece shorter than 63 bytes, so an answer
 * whose length is a multiple of 63 ends with an empty piece. Until Init succeeds, Send does
 * nothing.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using HidSharp;

namespace usb_hid_dev
{
    public class usb_hid_dev
    {
        // The V313 board's USB IDs.
        public const int VID = 0x0483;
        public const int PID = 0x5750;

        // One report: report ID 0, then [piece length][63 bytes].
        const int REPORT_SIZE = 65;
        const int PIECE_SIZE = 63;

        // Names a device file to use in place of the USB board.
        const string DEVICE_FILE_SETTING = "V313_HID";

        public bool IsPlusUsb()
        {
            string device_file = Environment.GetEnvironmentVariable(DEVICE_FILE_SETTING);
            if (device_file != null)
                return File.Exists(device_file);

            return DeviceList.Local.GetHidDeviceOrNull(VID, PID) != null;
        }

        public bool Init()
        {
            // A repeat call after a success returns at once and starts no second receive thread.
            if (m_stream != null)
                return true;

            string device_file = Environment.GetEnvironmentVariable(DEVICE_FILE_SETTING);
            if (device_file != null)
            {
                if (File.Exists(device_file) == false)
                    return false;
                m_stream = new FileStream(device_file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            }
            else
            {
                HidDevice device = DeviceList.Local.GetHidDeviceOrNull(VID, PID);
                HidStream hid_stream;
                if ((device == null) || (device.TryOpen(out hid_stream) == false))
                    return false;
                // Reads wait for a report instead of timing out, because the receive thread blocks
                // on them.
                hid_stream.ReadTimeout = Timeout.Infinite;
                m_stream = hid_stream;
            }

            Thread t = new Thread(new ThreadStart(Thread_Receive));
            t.IsBackground = true;
            t.Start();
            return true;
        }

        public void Send(byte[] piece)
        {
            if (m_stream == null)
                return;

            byte[] report = new byte[REPORT_SIZE];
            // Byte 0 stays 0 as the report ID; a 10-byte piece gives 10 in byte 1, its data in
            // bytes 2 to 11 and zeros after that.
            report[1] = (byte)piece.Length;
            Array.Copy(piece, 0, report, 2, piece.Length);
            m_stream.Write(report, 0, REPORT_SIZE);
        }

        public byte[] GetRcvBuf(int timeout_ms)
        {
            byte[] rcv;
            if (m_rcv_answers.TryTake(out rcv, timeout_ms))
                return rcv;
            return null;
        }

        void Thread_Receive()
        {
            byte[] report = new byte[REPORT_SIZE];
            MemoryStream answer = new MemoryStream();
            try
            {
                while (true)
                {
                    // A read may return only part of a report, so bytes are gathered until all 65
                    // are in; end of stream stops the thread.
                    for (int got = 0; got < REPORT_SIZE;)
                    {
                        int n = m_stream.Read(report, got, REPORT_SIZE - got);
                        if (n <= 0)
                            return;
                        got += n;
                    }

                    answer.Write(report, 2, report[1]);
                    // A 130-byte answer comes as pieces of 63, 63 and 4 and is queued when the 4
                    // arrives.
                    if (report[1] < PIECE_SIZE)
                    {
                        m_rcv_answers.Add(answer.ToArray());
                        answer.SetLength(0);
                    }
                }
            }
            catch (IOException)
            {
                Console.Write("Error: usb hid device closed\r\n");
            }
        }

        Stream m_stream = null;
        BlockingCollection<byte[]> m_rcv_answers = new BlockingCollection<byte[]>();
    }
}
