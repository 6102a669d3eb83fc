namespace HikariDenwaSimulator.Tests;

public class FaxTests
{
    private const string FaxNumber = "0311112222";
    private static readonly TimeSpan Transfer = TimeSpan.FromSeconds(120);

    /// <summary>
    /// The simulator faxes itself: the PBX contact registered is its own fax receive number, so the
    /// test call's sending bridge talks T.30 over loopback RTP to the receiving one.
    /// </summary>
    [Fact]
    public async Task FaxTestCall_ToFaxReceiveNumber_SendsThePages_ThatAreReceivedIntoTiff()
    {
        using var bed = await FaxBedAsync();
        var tiff = Path.Combine(Path.GetTempPath(), $"fax-{Guid.NewGuid():N}.tif");
        File.WriteAllBytes(tiff, Tiff(pages: 2, rows: 40));
        var received = new TaskCompletionSource<(string path, int pages, bool success)>();
        bed.Simulator.OnFaxReceived += (path, pages, success) => received.TrySetResult((path, pages, success));
        try
        {
            // A missing TIFF holds no channel: else the receiver would find both taken and refuse.
            Assert.False(await bed.Simulator.PlaceTestFaxCallToPbxAsync(FaxNumber, SipTestBed.PbxCaller, tiff + ".none"));
            var sending = bed.Simulator.PlaceTestFaxCallToPbxAsync(FaxNumber, SipTestBed.PbxCaller, tiff);
            Assert.False(await bed.Simulator.PlaceTestFaxCallToPbxAsync(FaxNumber, SipTestBed.PbxCaller, tiff));

            Assert.True(await sending.WaitAsync(Transfer));
            Assert.True(bed.Logged("[網→PBX試験発信(FAX)] 送信完了。2ページ送信"));
            // Phase B and D tell the T.30 status, and a good transfer has no error in it.
            Assert.True(bed.Logged("[網→PBX試験発信(FAX)] [T30 PhaseD] 0(OK)"));
            Assert.DoesNotContain(bed.Log, l => l.Contains("[T30 Phase") && !l.EndsWith("0(OK)"));
            var (path, pages, success) = await received.Task.WaitAsync(Transfer);
            Assert.True(success);
            Assert.Equal(2, pages);
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, SipCallSimulator.FaxReceiveFolderName), Path.GetDirectoryName(path));
            Assert.Equal(2, CountPages(File.ReadAllBytes(path)));
            File.Delete(path);
            // Both legs end and give their channels back.
            for (var i = 0; i < 100 && !bed.Logged("[チャンネル] 使用中 0/2ch"); i++) await Task.Delay(100);
            Assert.True(bed.Logged("[チャンネル] 使用中 0/2ch"));
            Assert.False(bed.Simulator.IsCallActive);
        }
        finally
        {
            File.Delete(tiff);
        }
    }

    /// <summary>The hang-up button mid-transfer ends the fax test call and frees its channel for the next one.</summary>
    [Fact]
    public async Task FaxTestCall_HungUpMidTransfer_Returns_AndTheNextFaxTestCallGoesThrough()
    {
        using var bed = await FaxBedAsync();
        var tiff = Path.Combine(Path.GetTempPath(), $"fax-{Guid.NewGuid():N}.tif");
        File.WriteAllBytes(tiff, Tiff(pages: 2, rows: 40));
        try
        {
            var sending = bed.Simulator.PlaceTestFaxCallToPbxAsync(FaxNumber, SipTestBed.PbxCaller, tiff);
            for (var i = 0; i < 600 && !bed.Logged("[網→PBX試験発信(FAX)] [T30 PhaseD]"); i++) await Task.Delay(100);
            bed.Simulator.HangupFaxTestCall();

            Assert.True(await sending.WaitAsync(Transfer));
            Assert.False(bed.Logged("送信完了"));
            // The receiving leg logs the BYE last, after both channels are back.
            for (var i = 0; i < 100 && !bed.Logged("受信中に相手が切断しました"); i++) await Task.Delay(100);
            Assert.True(bed.Logged("受信中に相手が切断しました"));
            Assert.True(bed.Logged("[チャンネル] 使用中 0/2ch"));
            Assert.False(bed.Simulator.IsFaxTestCallInProgress);

            Assert.True(await bed.Simulator.PlaceTestFaxCallToPbxAsync(FaxNumber, SipTestBed.PbxCaller, tiff).WaitAsync(Transfer));
            Assert.True(bed.Logged("[網→PBX試験発信(FAX)] 送信完了。2ページ送信"));
        }
        finally
        {
            File.Delete(tiff);
            foreach (var path in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, SipCallSimulator.FaxReceiveFolderName)))
                File.Delete(path);
        }
    }

    /// <summary>Two channels, and the PBX contact registered is the simulator's own fax receive number.</summary>
    private static async Task<SipTestBed> FaxBedAsync()
    {
        var bed = new SipTestBed(c =>
        {
            c.SimulatorContractedNumber = c.FaxReceiveNumber = FaxNumber;
            c.ContractedChannelCount = 2;
        });
        await bed.RegisterAsync(contact: $"{FaxNumber}@127.0.0.1:{SipTestBed.SimPort}");
        return bed;
    }

    /// <summary>An uncompressed bilevel little-endian TIFF of white pages, 1728 pixels wide at 204×98 dpi.</summary>
    private static byte[] Tiff(int pages, int rows)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write("II*\0"u8);
        w.Write(8);
        for (var page = 0; page < pages; page++)
        {
            // 12 entries, the next-IFD offset, two resolutions, then the one strip.
            var resolutions = (int)stream.Position + 2 + 12 * 12 + 4;
            var strip = resolutions + 16;
            w.Write((short)12);
            foreach (var (tag, type, value) in new (short, short, int)[]
            {
                (256, 4, 1728), (257, 4, rows), (258, 3, 1), (259, 3, 1), (262, 3, 0), (273, 4, strip),
                (277, 3, 1), (278, 4, rows), (279, 4, 216 * rows), (282, 5, resolutions), (283, 5, resolutions + 8), (296, 3, 2),
            })
            {
                w.Write(tag);
                w.Write(type);
                w.Write(1);
                w.Write(value);
            }
            w.Write(page == pages - 1 ? 0 : strip + 216 * rows);
            w.Write(204); w.Write(1); w.Write(98); w.Write(1);
            w.Write(new byte[216 * rows]);
        }
        return stream.ToArray();
    }

    /// <summary>The IFDs in a little-endian TIFF, one per page.</summary>
    private static int CountPages(byte[] tiff)
    {
        Assert.Equal("II"u8.ToArray(), tiff[..2]);
        var count = 0;
        for (var ifd = BitConverter.ToInt32(tiff, 4); ifd != 0; count++)
            ifd = BitConverter.ToInt32(tiff, ifd + 2 + 12 * BitConverter.ToUInt16(tiff, ifd));
        return count;
    }
}
