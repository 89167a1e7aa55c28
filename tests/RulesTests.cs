/*
 * Tests the reply dispatcher, the message box and the file entries' labels by calling them
 * directly, with no serial port and no frames. CommManagerTests passes one decoded reply to
 * CommManager.processCmd and reports which of the three managers' static ack and nak flags it set.
 * The MessageBox tests read which buttons are active and what their labels say, and check that
 * each button hides the box and calls its own delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class CommManagerTests : IDisposable
{
    // No flag is left for the jobs' workers to take.
    public void Dispose()
    {
        // xUnit calls Dispose after each test, and Process calls it before each message.
        FWBinaryManager.receivedAck = FWBinaryManager.receivedNak = false;
        SamplesManager.receivedAck = SamplesManager.receivedNak = false;
        PresetsManager.receivedAck = PresetsManager.receivedNak = false;
    }

    string Process(params byte[] message)
    {
        Dispose();
        // The count is passed separately from the list, and EmptyMessageIsIgnored shows that the
        // count decides.
        CommManager.processCmd(message.Length, message.ToList());
        var flags = new[]
        {
            ("firmware ack", FWBinaryManager.receivedAck), ("firmware nak", FWBinaryManager.receivedNak),
            ("samples ack", SamplesManager.receivedAck), ("samples nak", SamplesManager.receivedNak),
            ("presets ack", PresetsManager.receivedAck), ("presets nak", PresetsManager.receivedNak),
        };
        // Set flags are named in a fixed order: firmware, samples, presets, with ack before nak.
        // For example, an unknown reply outside an upgrade gives "samples nak presets nak".
        return string.Join(" ", flags.Where(f => f.Item2).Select(f => f.Item1));
    }

    [Fact]
    public void EachReplyCodeSetsItsManagersAckOrNak()
    {
        var expected = new Dictionary<byte, string>
        {
            [33] = "firmware ack", [34] = "firmware ack", [35] = "firmware nak",
            [36] = "samples ack", [37] = "samples ack", [39] = "samples ack", [40] = "samples ack", [105] = "samples ack",
            [38] = "samples nak", [41] = "samples nak", [106] = "samples nak",
            [93] = "presets ack", [94] = "presets ack", [96] = "presets ack",
            [95] = "presets nak", [97] = "presets nak", [100] = "presets nak",
            [7] = "",
        };
        foreach (var pair in expected)
        {
            // 39 carries the free flash bytes after its code.
            Assert.Equal(pair.Value, Process(pair.Key, 0, 1, 0, 0));
        }
    }

    [Fact]
    public void UnknownCommandReplyGoesToTheFirmwareAloneDuringAnUpgrade()
    {
        // The mode is saved and restored in finally, so a failed assertion can't leave an upgrade
        // switched on for other tests.
        bool upgrading = CommManager.firmwareUpgradeMode;
        try
        {
            CommManager.firmwareUpgradeMode = true;
            Assert.Equal("firmware nak", Process(42));
            CommManager.firmwareUpgradeMode = false;
            Assert.Equal("samples nak presets nak", Process(42));
        }
        finally
        {
            CommManager.firmwareUpgradeMode = upgrading;
        }
    }

    [Fact]
    public void EmptyMessageIsIgnored()
    {
        Process();
        // A count of 0 with 33, a firmware ack code, in the list: no flag may be set.
        CommManager.processCmd(0, new List<byte> { 33 });
        Assert.False(FWBinaryManager.receivedAck);
    }
}

public class MessageBoxTests
{
    static string Buttons(MessageBox box)
    {
        // Only active buttons are listed, in the order right, left, center, each with the text of
        // its child label.
        var buttons = new[] { ("right", box.rightButton), ("left", box.leftButton), ("center", box.centerButton) };
        return string.Join(" ", buttons.Where(b => b.Item2.gameObject.activeSelf)
            .Select(b => b.Item1 + ":" + b.Item2.GetComponentInChildren<Text>().text));
    }

    [Fact]
    public void ShowLaysOutNoOneOrTwoButtons()
    {
        MessageBox box = Player.NewMessageBox();
        // Show's arguments are the message, the left button's label and the right button's label.
        box.Show("Please wait", "", "");
        Assert.True(box.gameObject.activeSelf);
        Assert.Equal("Please wait", box.messageToShow.text);
        Assert.Equal("", Buttons(box));
        box.Show("Done", "", "OK");
        // With one label, the center button shows it, whichever side it was given for.
        Assert.Equal("center:OK", Buttons(box));
        box.Show("Done", "Close", "");
        Assert.Equal("center:Close", Buttons(box));
        box.Show("Update now?", "No", "Yes");
        Assert.Equal("right:Yes left:No", Buttons(box));
    }

    [Fact]
    public void ButtonsHideTheBoxAndCallTheirOwnCallback()
    {
        MessageBox box = Player.NewMessageBox();
        string called = "";
        box.Show("Update now?", "No", "Yes");
        // With no delegate set, the button still hides the box, and nothing is called.
        box.RightButtonOnPointerUp();
        Assert.False(box.gameObject.activeSelf);
        Assert.Equal("", called);

        box.setRightBtnDelegate(() => called += "right ");
        box.setLeftBtnDelegate(() => called += "left ");
        box.Show("Update now?", "No", "Yes");
        box.LeftButtonOnPointerUp();
        Assert.False(box.gameObject.activeSelf);
        // The right button still calls its delegate while the box is hidden, so called ends as
        // "left right ".
        box.RightButtonOnPointerUp();
        Assert.Equal("left right ", called);
    }
}

public class FileInformationTests
{
    [Fact]
    public void EntryLabelIsTheNameWithoutItsFolder()
    {
        // The label is the file name with no folder; the folder's label is its last name, and the
        // icon passed in is kept as the very same instance.
        Assert.Equal("kick.wav", new FileInformation(new FileInfo("/tmp/samples/kick.wav")).gc.text);
        Texture2D icon = new Texture2D();
        DirectoryInformation folder = new DirectoryInformation(new DirectoryInfo("/tmp/samples"), icon);
        Assert.Equal("samples", folder.gc.text);
        Assert.Same(icon, folder.gc.image);
    }
}
