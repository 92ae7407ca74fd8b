using System;
using System.Diagnostics;
using System.Timers;
using System.Linq;
using System.Threading;

namespace usb_hid_dev
{
    public class V313_Flash
    {
        public float Get_D0_Percent() { return m_Do_Percent; }
        public bool Get_Is_t2_run() { return m_Is_t2_run; }

        public bool IsPlusUsb()
        {
            if (usb_dev == null)
                usb_dev = new usb_hid_dev();
            return usb_dev.IsPlusUsb();
        }

        public bool InitOpen()
        {
            return OpendDevice();
        }

        public string Init()
        {
            return GetDeviceVersion();
        }

        public string Init_Once()
        {
            if (OpendDevice() == false)
                return "";

            return GetDeviceVersion_base();
        }

        static bool OpendDevice()
        {
            if (usb_dev == null)
                usb_dev = new usb_hid_dev();

            if (usb_dev.Init() == false)
            {
                Console.Write("Error: usb hid init failed!!!\r\n");
                Debug.WriteLine("Error: usb hid init failed!!!\r\n");
                return false;
            }

            return true;
        }

        static byte[] ChecksumThenRemoveIt(byte[] buf_in)
        {
            byte sum = 0;
            for (int i = 0; i < buf_in.Length - 1; i++)
            {
                sum += buf_in[i];
            }

            if (sum == buf_in[buf_in.Length - 1])
            {
                byte[] newbuf = new byte[buf_in.Length - 1];
                for (int i = 0; i < buf_in.Length - 1; i++)
                    newbuf[i] = buf_in[i];
                return newbuf;
            }
            return null;
        }

        public string GetDeviceVersion()
        {

            if (usb_dev == null) return "";

            long start_tick = System.Environment.TickCount;
            while ((System.Environment.TickCount - start_tick) < 300)
            {
                string ret = GetDeviceVersion_base();
                if (ret.Length > 0)
                {
                    return ret;
                }

            }
            return "";
        }

        static string GetDeviceVersion_base()
        {

            Console.Write("\r\n_________________________\r\n");
            Console.Write("Get Device version\r\n");

            byte[] send = new byte[1];
            send[0] = (byte)USB_CMD_Enum.USB_CMD_GetVersin;
            SendBytes(send, true);

            string ret = "";
            byte[] rcv = null;
            if (usb_dev != null)
                rcv = usb_dev.GetRcvBuf(1000);
            else
                Console.Write("Error: usb_dev == null!\r\n");
            if ((rcv != null) && (rcv.Length > 0))
            {
                if ((rcv = ChecksumThenRemoveIt(rcv)) != null)
                {
                    ret = System.Text.Encoding.Default.GetString(rcv);
                    Console.WriteLine("IN: " + ret);
                }
            }

            if (rcv == null)
            {
                Console.Write("Error:rcv == null\r\n");
            }
            else
            {
                Console.Write("rcv.Length = " + rcv.Length + "\r\n");
            }
            Console.Write("----------get versoin end----------- ret = -" + ret + "-\r\n");

            return ret;
        }

        public void ReadSpiFlash(UInt32 Address_in, UInt32 size_in)
        {
            if (size_in < (1024 * 100))
            {
                Address = Address_in;
                size = size_in;
                Console.Write("\r\n_________________________\r\n");
                Console.WriteLine("ReadSpiFlash(UInt32 Address, UInt32 size)\r\n");
                m_ReadData_to_Ret = new byte[size];
                long start_tick = System.Environment.TickCount;
                long current_tick = System.Environment.TickCount;
                for (int i = 0; i < size; i += 264)
                {
                    if (System.Environment.TickCount - current_tick > 1000)
                    {
                        current_tick = System.Environment.TickCount;
                        m_Do_Percent = i * 100F / size;
                    }

                    int size_one = ((int)size - i) > 264 ? 264 : ((int)size - i); //最后剩余的小于264的总量 

                    byte[] rcv = ReadSpiFlash_base(Address, (UInt32)size_one);
                    if (rcv == null)
                    {
                        m_ReadData_to_Ret = null;
                        Console.Write("----------read no data!!\r\n");
                        return;
                    }
                    Address += 264;
                    for (int j = 0; j < size_one; j++)
                    {
                        m_ReadData_to_Ret[i + j] = rcv[j];
                    }
                }

                Console.WriteLine("Use {0}ms\r\n", (System.Environment.TickCount - start_tick));
                m_Do_Percent = 100;
                Console.Write("----------read end -----------\r\n");
            }
            else
            {
                m_Do_Percent = 0;
                Address = Address_in;
                size = size_in;
                m_Is_t2_run = true;
                if (m_t2_Read.IsAlive == false)
                {
                    if (m_t2_Read.ThreadState == System.Threading.ThreadState.Stopped)
                        m_t2_Read = new Thread(new ThreadStart(Thread_ReadSpiFlash));
                    m_t2_Read.Start();

                }
                Start_To_Read = true;
            }

        }
        public byte[] Get_SpiFlashData_by_Read()
        {
            if (m_Is_t2_run == true)
            {
                while (m_Do_Percent < 100)
                {

                }
                m_Is_t2_run = false;

            }
            return m_ReadData_to_Ret;


        }

        static void Thread_ReadSpiFlash()
        {
            while (m_Is_t2_run)
            {
                if (Start_To_Read)
                {
                    Start_To_Read = false;
                    Console.Write("\r\n_________________________\r\n");
                    Console.WriteLine("ReadSpiFlash(UInt32 Address, UInt32 size)\r\n");
                    m_ReadData_to_Ret = new byte[size];
                    long start_tick = System.Environment.TickCount;
                    long current_tick = System.Environment.TickCount;
                    for (int i = 0; i < size; i += 264)
                    {
                        if (System.Environment.TickCount - current_tick > 1000)
                        {
                            current_tick = System.Environment.TickCount;
                            m_Do_Percent = i * 100F / size;
                        }

                        int size_one = ((int)size - i) > 264 ? 264 : ((int)size - i); //最后剩余的小于264的总量 

                        byte[] rcv = ReadSpiFlash_base(Address, (UInt32)size_one);
                        if (rcv == null)
                        {
                            m_ReadData_to_Ret = null;
                            Console.Write("----------read no data!!\r\n");
                            break;
                        }
                        Address += 264;
                        for (int j = 0; j < size_one; j++)
                        {
                            m_ReadData_to_Ret[i + j] = rcv[j];
                        }
                    }

                    Console.WriteLine("Use {0}ms\r\n", (System.Environment.TickCount - start_tick));
                    m_Do_Percent = 100;
                    Console.Write("----------read end -----------\r\n");
                }
            }
        }

        static byte[] ReadSpiFlash_base(UInt32 Address, UInt32 size)
        {
            byte[] send = new byte[9];
            send[0] = (byte)USB_CMD_Enum.USB_CMD_ReadSpiFlash;
            send[1] = (byte)(Address);
            send[2] = (byte)(Address >> 8);
            send[3] = (byte)(Address >> 16);
            send[4] = (byte)(Address >> 24);
            send[5] = (byte)(size);
            send[6] = (byte)(size >> 8);
            send[7] = (byte)(size >> 16);
            send[8] = (byte)(size >> 24);
            SendBytes(send, false);
            byte[] ret_total = new byte[size];

            int cur_pos = 0;
            while (true)
            {
                byte[] ret = ReceiveBytes((int)size + 1, false);
                if ((ret != null) && (ret.Length > 0))
                {
                    if ((ret = ChecksumThenRemoveIt(ret)) != null)
                    {

                        for (int i = 0; i < ret.Length; i++)
                            ret_total[cur_pos++] = ret[i];

                        if (cur_pos >= (int)size)
                        {
                            break;
                        }
                    }
                    else return null;
                }
                else return null;


            }
            return ret_total;

        }


        public void StartWriteSpiFlash(UInt32 Address_in, byte[] strSpiFlashData_in, int BinTableLength)
        {

            Console.Write("=============tStartWriteSpiFlash\r\n");

            m_Do_Percent = 0;
            m_Address_Write = Address_in;
            m_strSpiFlashData_Write = strSpiFlashData_in;
            m_strSpiFlashData_Write_Length = BinTableLength;
            Console.Write("thread isalive = {0}\r\n", m_t1_Write.IsAlive);
            Console.Write("thread sta = {0}\r\n", m_t1_Write.ThreadState);
            m_Is_t1_run = true;
            if (m_t1_Write.IsAlive == false)
            {
                if (m_t1_Write.ThreadState == System.Threading.ThreadState.Stopped)
                    m_t1_Write = new Thread(new ThreadStart(Thread_WriteSpiFlash));
                m_t1_Write.Start();
            }

            Start_To_Write = true;
        }
        public static void Thread_WriteSpiFlash()
        {
            while (m_Is_t1_run)
            {
                if (Start_To_Write)
                {
                    Start_To_Write = false;
                    Console.Write("\r\n_________________________\r\n");
                    Console.WriteLine("WriteSpiFlash(UInt32 Address, byte[] strSpiFlashData)\r\n");
                    long start_tick = System.Environment.TickCount;
                    long current_tick = System.Environment.TickCount;
                    for (int i = 0; i < m_strSpiFlashData_Write_Length; i += 264)
                    {
                        if (System.Environment.TickCount - current_tick > 1000)
                        {
                            current_tick = System.Environment.TickCount;
                            m_Do_Percent = i * 100F / m_strSpiFlashData_Write_Length;
                        }

                        int size_one = (m_strSpiFlashData_Write_Length - i) > 264 ? 264 : (m_strSpiFlashData_Write_Length - i); //最后剩余的小于264的总量 
                        var strSpiFlashData_splite = new byte[size_one];
                        for (int j = 0; j < size_one; j++)
                            strSpiFlashData_splite[j] = m_strSpiFlashData_Write[i + j];
                        if (V313_Flash.WriteSpiFlash_base(V313_Flash.m_Address_Write, strSpiFlashData_splite, true) == false)
                        {
                            m_Do_Percent = -1; // 写失败
                            Console.Write("----------write failed!!\r\n");
                            break;
                        }

                        m_Address_Write += 264;
                    }

                    Console.WriteLine("Use {0}ms\r\n", (System.Environment.TickCount - start_tick));
                    if (m_Do_Percent >= 0)
                        m_Do_Percent = 100;
                    Console.Write("----------write end -----------\r\n");
                }
                Thread.Sleep(200);
            }
        }
        static bool WriteSpiFlash_base(UInt32 Address, byte[] strSpiFlashData, bool IsDisplayUsbData)
        {
            UInt32 size = (UInt32)strSpiFlashData.Length;
            byte[] send = new byte[1 + 4 + size + 1];
            send[0] = (byte)USB_CMD_Enum.USB_CMD_WriteSpiFlash;
            send[1] = (byte)(Address);
            send[2] = (byte)(Address >> 8);
            send[3] = (byte)(Address >> 16);
            send[4] = (byte)(Address >> 24);
            for (int i = 0; i < size; i++)
            {
                send[5 + i] = strSpiFlashData[i];
            }
            byte sum = 0;
            for (int i = 0; i < send.Length - 1; i++)
                sum += send[i];
            send[send.Length - 1] = sum;

            for (int i = 0; i < 3; i++)
            {
                SendBytes(send, false);
                byte[] rcv = usb_dev.GetRcvBuf(1000);
                if ((rcv != null) && (rcv.Length > 0))
                {
                    return true;
                }
            }

            return false;

        }

        static void SendBytes(byte[] buf, bool IsDisplayUsbData)
        {
            int fp_num = buf.Length / 63 + 1;
            for (int i = 0; i < fp_num; i++)
            {

                int size = (i == (fp_num - 1)) ? (buf.Length % 63) : 63;
                byte[] tmp = new byte[size];
                for (int j = 0; j < size; j++)
                {
                    tmp[j] = buf[63 * i + j];
                }
                if (usb_dev != null)
                    usb_dev.Send(tmp);
            }

        }

        static byte[] ReceiveBytes(int size, bool IsDisplayUsbData)
        {
            byte[] ret = new byte[size];
            int cur_pos = 0;
            long start_tick = System.Environment.TickCount;
            while ((System.Environment.TickCount - start_tick) < 2000)
            {
                byte[] rcv = usb_dev.GetRcvBuf(1000);
                if ((rcv != null) && (rcv.Length > 0))
                {
#if (DEBUG)
                    Console.Write("IN(%{0}): ", rcv.Length);
                    Console.WriteLine("hex_to_print_format(rcv)");
#endif
                }
                for (int i = 0; ((rcv != null) && (i < rcv.Length)); i++)
                {
                    if (cur_pos < size) // 避免数组越界
                        ret[cur_pos++] = rcv[i];
                    if (cur_pos >= size)
                    {
                        break;
                    }

                }

                if (cur_pos >= size)
                    return ret;

            }

            if (IsDisplayUsbData) Console.WriteLine("Error: ReceiveBytes is null!!! {0} {1}", cur_pos, size);
            return null;
        }

        static string u32_to_string(UInt32 data)
        {
            byte[] b = new byte[4];
            b[0] = (byte)data;
            b[1] = (byte)(data >> 8);
            b[2] = (byte)(data >> 16);
            b[3] = (byte)(data >> 24);
            return System.Text.Encoding.Default.GetString(b);
        }

        static byte hex_to_asc(byte ch_in)
        {
            int ch_out = ch_in;
            if (ch_out <= 9)
                ch_out += '0';
            else
                ch_out = ch_out - 10 + 'A';
            return (byte)(ch_out);
        }

        static string hex_to_print_format(string str_in)
        {
            byte[] b = new byte[str_in.Length * 3];
            for (int i = 0; i < str_in.Length; i++)
            {
                byte ch = (byte)str_in.ElementAt(i);
                b[3 * i] = hex_to_asc((byte)(ch >> 4));
                b[3 * i + 1] = hex_to_asc((byte)(ch & 0x0f));
                b[3 * i + 2] = ((byte)(' '));
            }
            return System.Text.Encoding.Default.GetString(b);
        }
        static string hex_to_print_format(byte[] buf_in)
        {
            byte[] b = new byte[buf_in.Length * 3];
            for (int i = 0; i < buf_in.Length; i++)
            {
                byte ch = buf_in.ElementAt(i);
                b[3 * i] = hex_to_asc((byte)(ch >> 4));
                b[3 * i + 1] = hex_to_asc((byte)(ch & 0x0f));
                b[3 * i + 2] = ((byte)(' '));
            }
            return System.Text.Encoding.Default.GetString(b);
        }

        static private usb_hid_dev usb_dev = null;

        private enum USB_CMD_Enum
        {
            USB_CMD_None = 0,
            USB_CMD_GetVersin = 1,
            USB_CMD_ReadSpiFlash,
            USB_CMD_WriteSpiFlash
        };

        static private Thread m_t1_Write = new Thread(new ThreadStart(Thread_WriteSpiFlash));
        static bool Start_To_Write = false;
        public static bool m_Is_t1_run = false;

        static private Thread m_t2_Read = new Thread(new ThreadStart(Thread_ReadSpiFlash));
        static bool Start_To_Read = false;
        static bool m_Is_t2_run = false;


        static uint m_Address_Write;
        static byte[] m_strSpiFlashData_Write;
        static int m_strSpiFlashData_Write_Length;

        static volatile float m_Do_Percent = 0;
        static UInt32 Address;
        static UInt32 size;
        static byte[] m_ReadData_to_Ret;
    }
}
