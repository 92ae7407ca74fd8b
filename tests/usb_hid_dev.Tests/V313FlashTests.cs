/*
 * Runs V313_Flash against the board that Board.Start provides: the fixture puts its path in
 * V313_HID, so usb_hid_dev opens it as a device file. Write starts a flash write and polls its
 * percent, and Read fetches data back. The tests check round trips, split answers, closing empty
 * pieces, refused blocks and reads past the end.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using V313Board;
using Xunit;

namespace usb_hid_dev.Tests;

// One stand-in board for the whole class: V313_Flash keeps its device and threads in static fields.
public sealed class BoardFixture : IDisposable
{
    public BoardFixture() => Environment.SetEnvironmentVariable("V313_HID", Board.Start());

    /// <summary>
    /// V313_Flash.m_Is_t1_run is static, so it is cleared once, after all tests of the class.
    /// </summary>
    public void Dispose() => V313_Flash.m_Is_t1_run = false;
}

public class V313FlashTests : IClassFixture<BoardFixture>
{
    readonly V313_Flash flash = new V313_Flash();

    /// <summary>
    /// Each test gets its own V313_Flash and fails at once if InitOpen does not succeed.
    /// </summary>
    public V313FlashTests() => Assert.True(flash.InitOpen());

    static byte[] RandomBytes(int length, int seed)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    /// <summary>
    /// Polls every 20 ms while the percent is 0 to 99 and gives up after 30 s; 100 means done and
    /// -1 means the board refused a block.
    /// </summary>
    float Write(uint address, byte[] data)
    {
        flash.StartWriteSpiFlash(address, data, data.Length);
        var clock = Stopwatch.StartNew();
        while (flash.Get_D0_Percent() >= 0 && flash.Get_D0_Percent() < 100 && clock.ElapsedMilliseconds < 30000)
            Thread.Sleep(20);
        return flash.Get_D0_Percent();
    }

    byte[] Read(uint address, uint size)
    {
        flash.ReadSpiFlash(address, size);
        return flash.Get_SpiFlashData_by_Read();
    }

    [Fact]
    public void VersionComesFromTheBoard()
    {
        Assert.True(flash.IsPlusUsb());
        Assert.Equal(Board.Version, flash.Init());
        Assert.Equal(Board.Version, flash.Init_Once());
    }

    [Fact]
    public void WrittenBytesReadBackAtOnce()
    {
        byte[] data = RandomBytes(1000, 1);
        Assert.Equal(100, Write(0x1234, data));
        Assert.Equal(data, Read(0x1234, 1000));

        // The same read, with each chunk's answer sent as several messages.
        Board.MessageSize = 100;
        try
        {
            Assert.Equal(data, Read(0x1234, 1000));
        }
        finally
        {
            // Restored even if the assert fails, because Board is shared by every test in the
            // class.
            Board.MessageSize = int.MaxValue;
        }
    }

    [Fact]
    public void LargeReadRunsOnTheReadThread()
    {
        byte[] data = RandomBytes(150000, 2);
        Assert.Equal(100, Write(0x20000, data));
        Assert.Equal(data, Read(0x20000, 150000));
        // Both checks run after ReadSpiFlash has returned, so the read must be complete by then.
        Assert.Equal(100, flash.Get_D0_Percent());
        Assert.False(flash.Get_Is_t2_run());
    }

    [Fact]
    public void MessagesOfWholePiecesEndWithAnEmptyPiece()
    {
        // A write of 57 bytes is a 63-byte message; a read of 62 bytes is a 63-byte answer.
        byte[] data = RandomBytes(57, 3);
        Assert.Equal(100, Write(0x300000, data));
        byte[] back = Read(0x300000, 62);
        Assert.Equal(data, back.Take(57));
        // The five bytes past the 57 written ones read back as 0xFF.
        Assert.All(back.Skip(57), b => Assert.Equal(0xFF, b));
    }

    [Fact]
    public void WriteThreadReportsARefusedBlockAndStartsAgainAfterItEnds()
    {
        // The board refuses the block that runs past the end of the flash.
        Assert.Equal(-1, Write(Board.FlashSize - 100, RandomBytes(264, 4)));

        // The static flag is cleared and 500 ms pass before the next write, which must then reach
        // 100.
        V313_Flash.m_Is_t1_run = false;
        Thread.Sleep(500);
        Assert.Equal(100, Write(0x3000, RandomBytes(10, 5)));
    }

    [Fact]
    public void ReadBeyondTheFlashGivesNoData()
    {
        // A read that runs past the end of the flash gives null, not partial data.
        Assert.Null(Read(Board.FlashSize - 100, 1000));
    }

    [Fact]
    public void MissingDeviceFileIsNoBoard()
    {
        // The board path is kept and put back in finally, since the fixture set it for every test.
        string board = Environment.GetEnvironmentVariable("V313_HID");
        Environment.SetEnvironmentVariable("V313_HID", "/nonexistent/v313");
        try
        {
            var device = new usb_hid_dev();
            Assert.False(device.IsPlusUsb());
            Assert.False(device.Init());
        }
        finally
        {
            Environment.SetEnvironmentVariable("V313_HID", board);
        }
    }
}
