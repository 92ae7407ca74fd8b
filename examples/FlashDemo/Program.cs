// The library's example: detects the V313 board and prints its version, then
// "write ADDR FILE" writes a file into its SPI flash, "read ADDR SIZE FILE" reads flash into a file.
using System;
using System.IO;
using System.Threading;
using usb_hid_dev;

var flash = new V313_Flash();
if (flash.IsPlusUsb() == false)
{
    Console.WriteLine("The board is not plugged in.");
    return 1;
}
Console.WriteLine("The board is plugged in.");
if (flash.InitOpen() == false)
    return 1;
Console.WriteLine("Version: " + flash.Init());

int result = 0;
if (args.Length == 3 && args[0] == "write")
{
    byte[] data = File.ReadAllBytes(args[2]);
    flash.StartWriteSpiFlash(ParseNumber(args[1]), data, data.Length);
    while (flash.Get_D0_Percent() >= 0 && flash.Get_D0_Percent() < 100)
        Thread.Sleep(50);
    if (flash.Get_D0_Percent() < 0)
    {
        Console.WriteLine("The board refused the data.");
        result = 1;
    }
    else
        Console.WriteLine("Wrote " + data.Length + " bytes at " + args[1]);
}
else if (args.Length == 4 && args[0] == "read")
{
    flash.ReadSpiFlash(ParseNumber(args[1]), ParseNumber(args[2]));
    byte[] data = flash.Get_SpiFlashData_by_Read();
    if (data == null)
    {
        Console.WriteLine("The board gave no data.");
        result = 1;
    }
    else
    {
        File.WriteAllBytes(args[3], data);
        Console.WriteLine("Read " + data.Length + " bytes from " + args[1] + " into " + args[3]);
    }
}
V313_Flash.m_Is_t1_run = false;
return result;

static uint ParseNumber(string text) =>
    text.StartsWith("0x") ? Convert.ToUInt32(text, 16) : Convert.ToUInt32(text, 10);
