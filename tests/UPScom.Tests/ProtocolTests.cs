/*
 * Checks the binary protocol models without a device: answer frames parsed into values, request
 * frames compared byte for byte, recovery after bad bytes, size checks on parameter fields, and
 * formatting of milli values. Answer builds frames of the form SOH, size, index, command, data,
 * EOT, where size is the data length plus three.
 */
using UPScom.Lib.Models.Bases;
using UPScom.Lib.Models.UpsDevices;
using UPScom.Lib.Protocols.Binary;

namespace UPScom.Tests;

public class ProtocolTests
{
    private static byte[] Answer(byte index, byte cmd, params byte[] data) => [0x01, (byte)(data.Length + 3), index, cmd, .. data, 0x04];

    [Fact]
    public void AnswerFramesFedByteByByteAndSplitSetTheValues()
    {
        var ups = new Upsi_1208_2406();
        // Flags 0b1101 set the charging, power and battery bits (1, 4 and 8) but not discharging
        // (2). 0xC0 0x5D is 0x5DC0, which is 24000 little-endian. 0x18 0xFC read as a short is
        // -1000. The parameter data is id 3, min 10, max 3600 (0x0E10), std 60, enabled 1 and
        // value 120.
        byte[] stream = [
            .. Answer(0x01, 0x40, 0b0000_1101),
            .. Answer(0x01, 0x41, 0xC0, 0x5D),
            .. Answer(0x01, 0x46, 0x18, 0xFC),
            .. Answer(0x01, 0x62, [.. "UPSI-2406"u8, 0x00]),
            .. Answer(0x07, 0x03, 0x03, 0x0A, 0x00, 0x10, 0x0E, 0x3C, 0x00, 0x01, 0x78, 0x00),
            .. Answer(0x01, 0x4B, 0x06)];
        // Splitting the stream mid-frame, and feeding part of it byte by byte, shows that the
        // parser keeps its state between calls.
        int split = stream.Length / 2;
        foreach (byte b in stream[..split])
            ups.Parse(b);
        ups.Parse(stream.AsSpan(split));

        Assert.True(ups.UpsStatusFlags.Value.IsCharging);
        Assert.False(ups.UpsStatusFlags.Value.IsDischarging);
        Assert.True(ups.UpsStatusFlags.Value.IsPowerPresent);
        Assert.True(ups.UpsStatusFlags.Value.IsBatteryPresent);
        Assert.Equal(24000, ups.Input.Voltage.Value);
        Assert.Equal(-1000, ups.Battery.Current.Value);
        Assert.Equal("UPSI-2406", ups.DeviceInfo.DeviceModel.Value);
        UpsParameter timer = ups.Parameter.OsShutdownByTimer.Value;
        Assert.Equal((10, 3600, 60, true, 120), (timer.MinVal, timer.MaxVal, timer.StdVal, timer.IsEnabled, timer.Value));
        Assert.Equal(6, ups.LedErrorCode.Value.ErrorCode);
        Assert.Equal("No battery detected", ups.LedErrorCode.Value.ErrorText);
        // After the last full frame the transfer state is Packet_Complete.
        Assert.Equal(TransferErrors.Packet_Complete, ups.TransferError);
    }

    [Fact]
    public void RequestFramesAreByteExact()
    {
        var std = new StdUpsGen2();
        var upsi = new Upsi_1208_2406();
        Assert.Equal(new byte[] { 0x01, 0x03, 0x01, 0x62, 0x04 }, std.Get_CmdDeviceName().ToArray());
        Assert.Equal(new byte[] { 0x01, 0x03, 0x01, 0x40, 0x04 }, std.GetCommandUpsStatusFlags().ToArray());
        // The UPSI model adds a request for the LED error code (0x4B) after the status flags
        // request.
        Assert.Equal(new byte[] { 0x01, 0x03, 0x01, 0x40, 0x04, 0x01, 0x03, 0x01, 0x4B, 0x04 }, upsi.GetCommandUpsStatusFlags().ToArray());
        Assert.Equal(new byte[] { 0x01, 0x03, 0x01, 0x2F, 0x04 }, std.GetCommandSetShutdownSignal().ToArray());
        Assert.Equal(new byte[] { 0x01, 0x03, 0x01, 0x7A, 0x04 }, std.GetCommandResetParameters().ToArray());
        // Nine parameter read requests of five bytes each.
        Assert.Equal(9 * 5, std.GetCommandParameter().Length);

        // A parameter as a client sends it back: found by its name among the device's own parameters
        var sent = new UpsValue<UpsParameter>{ Name = std.Parameter.OsShutdownBySoc.Name, Value = new UpsParameter { IsEnabled = true, Value = 0x0123 } };
        // Size 6 is three data bytes plus three. Index 0x07 marks a parameter and 0x07 is this
        // parameter's id. Then come the enabled flag 1 and the value 0x0123, low byte first.
        Assert.Equal(new byte[] { 0x01, 0x06, 0x07, 0x07, 0x01, 0x23, 0x01, 0x04 }, std.GetCommandSetParameter(sent).ToArray());
    }

    [Fact]
    public void BadBytesBeforeAFrameDoNotLoseIt()
    {
        var ups = new StdUpsGen2();
        ups.Parse(new byte[] { 0x55 });
        Assert.Equal(TransferErrors.Invalid_Start_Byte, ups.TransferError);
        // A start byte followed by a size of 2, which is below the three that index, command and
        // end byte take, must not swallow the next frame.
        ups.Parse(new byte[] { 0x01, 0x02 });
        ups.Parse([.. Answer(0x01, 0x47, 0x50)]);
        Assert.Equal(80, ups.Battery.Soc.Value);

    }

    [Fact]
    public void ParameterSetOfAnotherSizeIsRefused()
    {
        var parameter = new UpsParameter();
        Assert.Throws<ArgumentException>(() => parameter.SetParameterFields(new byte[11]));
        // The parameter data read above is ten bytes with its id, and neither 11 nor 8 bytes is
        // accepted.
        Assert.Throws<ArgumentException>(() => parameter.SetParameterFields(new byte[8]));
    }

    [Fact]
    public void MilliValuesAreShownInWholeUnitsWithTheirFraction()
    {
        // 12340 thousandths become "12.34", and the negative -1500 becomes "-1.50" with its sign
        // and two decimals.
        Assert.Equal("12.34", UpsValue.ConvertMilliValueToDeciString(new UpsValue<ushort> { Value = 12340 }));
        Assert.Equal("-1.50", UpsValue.ConvertMilliValueToDeciString(new UpsValue<short> { Value = -1500 }));
    }
}
