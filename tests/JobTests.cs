/*
 * Drives the player's scene end to end against Unit, a simulated device whose storage is a
 * temporary folder, and checks the firmware, sample and preset jobs, the port's life and the reply
 * framing. Rig is built once for the "player" collection: it seeds preferences, plugs the unit and
 * starts the player. xUnit builds a new JobTests for each test, and its constructor waits in Ready
 * until the port is open and every job is idle. Tests click buttons by name through
 * Player.Command, answer the dialogs through Console.In, and step frames in RunUntil until a
 * status text or flag shows the result. Parallel test runs are turned off for the assembly, since
 * the tests share static managers, preferences and the console.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The player's MainScene with the hardware stand-in attached, started once for the jobs' tests.
public sealed class Rig : IDisposable
{
    /// <summary>
    /// The stub's Application.dataPath is the base directory plus "Data", so its parent is the
    /// program's own folder, where PlayerPrefs.txt lives and where a preset read saves its files.
    /// </summary>
    public static readonly string ProgramFolder = Path.GetDirectoryName(Application.dataPath);
    /// <summary>
    /// One folder for the Rig's whole life, so Plug can swap in a new Unit and the files that
    /// earlier tests left on the unit are still there.
    /// </summary>
    public readonly string unitFolder = NewFolder();
    public Unit unit;

    /// <summary>
    /// The file is deleted and the two keys are saved before Plug and Player.Start, so the player
    /// starts with exactly these two preferences and with the unit already plugged in.
    /// </summary>
    public Rig()
    {
        // One preference kept from an earlier run; the others are missing.
        File.Delete(Path.Combine(ProgramFolder, "PlayerPrefs.txt"));
        PlayerPrefs.SetString("current_FW_version", "1.4.2");
        PlayerPrefs.SetString("actual_lang", "DE");
        PlayerPrefs.Save();
        Plug();
        Player.Start();
    }

    // A flash of 1 MiB.
    public void Plug()
    {
        // 1 << 20 is 1,048,576 bytes; the sample test's file of (1 << 20) + 1 bytes is one byte
        // larger than this.
        unit = new Unit(unitFolder, 1 << 20);
        unit.Start();
    }

    public void Dispose()
    {
        // Runs once, after every test in the collection has finished.
        unit.Stop();
    }

    public string OnUnit(params string[] path)
    {
        // For example, OnUnit("samples", "kick.wav") gives unitFolder/samples/kick.wav.
        return Path.Combine(new[] { unitFolder }.Concat(path).ToArray());
    }

    public static string NewFolder()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call makes a new, empty
        // folder.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static byte[] Bytes(int count)
    {
        // Byte i is i * 7 cut to 8 bits, so i = 37 gives 259, which becomes 3. Because 7 is odd,
        // the first 256 bytes are all different, so 256 or more bytes hold every byte value.
        return Enumerable.Range(0, count).Select(i => (byte)(i * 7)).ToArray();
    }

    public static void RunUntil(Func<bool> done, int seconds = 20)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Frames run back to back with no sleep, so the timeout is measured in wall-clock time
        // rather than in frames.
        while (!done() && clock.Elapsed.TotalSeconds < seconds)
        {
            Player.Frame();
        }
        // done is checked once more after the loop, so a condition that became true on the last
        // frame still passes; a timeout fails the test with "timed out".
        Assert.True(done(), "timed out");
    }

    // The port open, no transfer under way, and the panels' buttons enabled.
    public static void Ready()
    {
        // USBManager.Instance is checked for null first, because the instance may not exist yet in
        // the first frames. The button list has one button from each panel.
        RunUntil(() => USBManager.Instance != null && USBManager.Instance.isConnected()
            && FWBinaryManager.updateState == FWBinaryManager.UpdateState.idle
            && SamplesManager.fileUploadState == SamplesManager.FileUploadState.idle
            && PresetsManager.fileUploadState == PresetsManager.FileUploadState.idle
            && new[] { "Firmware/LoadFile", "Samples/Erase", "Presets/Read" }.All(b => Player.buttons[b].interactable));
    }

    // A click; answer is the line typed into the dialog that it opens.
    public static void Click(string button, string answer = null)
    {
        // Clicking a disabled button fails the test here, before any input is queued.
        Assert.True(Player.buttons[button].interactable, button + " is not interactable");
        // When answer is null, the concatenation gives just "\n", so the dialog reads an empty
        // line.
        Console.SetIn(new StringReader(answer + "\n"));
        Assert.True(Player.Command("click " + button));
    }
}

/// <summary>
/// This definition makes xUnit build one Rig and share it with every class marked
/// [Collection("player")], then dispose of it when they are done.
/// </summary>
[CollectionDefinition("player")]
public class PlayerCollection : ICollectionFixture<Rig>
{
}

[Collection("player")]
public class JobTests
{
    readonly Rig rig;

    public JobTests(Rig rig)
    {
        this.rig = rig;
        Rig.Ready();
    }

    [Fact]
    public void StartSeedsMissingPreferences()
    {
        // The stub's PlayerPrefs returns "" for a missing key, so these single spaces show that
        // the player wrote the two missing keys on start and left the saved firmware version as it
        // was.
        Assert.Equal(" ", PlayerPrefs.GetString("app_hash_commit_installed"));
        Assert.Equal(" ", PlayerPrefs.GetString("previous_FW_version"));
        Assert.Equal("1.4.2", PlayerPrefs.GetString("current_FW_version"));
    }

    [Fact]
    public void HeaderClearsItsMenusAndRefreshesTheTools()
    {
        Assert.Empty(Player.dropdowns["Header/Help"].options);
        Dropdown tools = Player.dropdowns["Header/Tools"];
        Assert.Empty(tools.options);
        // currentLang is private and static, so it is read through reflection; it must be the "DE"
        // that Rig saved.
        Assert.Equal("DE", typeof(HeaderPanel).GetField("currentLang", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));

        // A leftover option is added first, so the refresh must clear the list rather than just
        // leave it empty.
        tools.AddOptions(new List<string> { "Old tool" });
        HeaderPanel.mustUpdateToolsMenu = true;
        // The flag is raised by hand, and the wait ends once a frame clears it.
        Rig.RunUntil(() => !HeaderPanel.mustUpdateToolsMenu);
        Assert.Empty(tools.options);
    }

    [Fact]
    public void HardwareIsFoundOpenedAndLost()
    {
        Text status = USBManager.Instance.statusTextComponent;
        Rig.RunUntil(() => status.text.EndsWith("Port: " + Unit.PortLink));
        // Stopping the unit takes the hardware away while the player keeps running frames.
        rig.unit.Stop();
        try
        {
            Rig.RunUntil(() => !USBManager.Instance.isConnected());
            Assert.EndsWith(" disconnected", status.text);
            Assert.Null(USBManager.USBPort);
        }
        finally
        {
            // Plug runs even if an assertion fails, so the next test's Ready can find the hardware
            // again.
            rig.Plug();
        }
    }

    // The image holds every byte value, so the framing's escaped bytes go out too.
    [Theory]
    [InlineData(StaticVars.MCU_FILE_NAME, "mcu")]
    [InlineData(StaticVars.ESP32_FILE_NAME, "esp32")]
    [InlineData(StaticVars.SATELLITE_FILE_NAME, "satellite")]
    [InlineData(@"C:\Firmware\" + StaticVars.MCU_FILE_NAME, "mcu")]
    public void FirmwareUpdateSendsTheImageToTheChipThatItsNameNames(string prefix, string chip)
    {
        // In the last case a Windows folder path comes before the prefix, and the chip is still
        // expected to be mcu.
        string image = Path.Combine(Rig.NewFolder(), prefix + "_2.0.1.bin");
        // Byte i is i plus the chip name's length, cut to 8 bits: for esp32 (length 5) the bytes
        // start at 5, and byte 251 wraps to 0.
        File.WriteAllBytes(image, Enumerable.Range(0, 300).Select(i => (byte)(i + chip.Length)).ToArray());
        Rig.Click("Firmware/LoadFile", image);
        // After the dialog, the status text shows the chosen path.
        Assert.Equal(image, FWUpdaterPanel.statusText);
        Rig.Click("Firmware/Update");
        Rig.RunUntil(() => FWUpdaterPanel.statusText == "Firmware was updated successfully!");
        // The unit keeps each chip's image as firmware/<chip>.bin, and it must match the source
        // file byte for byte.
        Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(rig.OnUnit("firmware", chip + ".bin")));
    }

    [Fact]
    public void FirmwareFileNamedForNoChipIsNotSent()
    {
        string image = Path.Combine(Rig.NewFolder(), "firmware_2.0.1.bin");
        File.WriteAllBytes(image, Rig.Bytes(100));
        // The folder is created so that GetFiles cannot throw, and the list taken before the job
        // is compared with the one taken after it.
        Directory.CreateDirectory(rig.OnUnit("firmware"));
        string[] before = Directory.GetFiles(rig.OnUnit("firmware"));
        Rig.Click("Firmware/LoadFile", image);
        Rig.Click("Firmware/Update");
        Rig.RunUntil(() => FWUpdaterPanel.statusText.StartsWith("File name does not correspond"));
        Assert.Equal(before, Directory.GetFiles(rig.OnUnit("firmware")));
    }

    [Fact]
    public void SampleUploadOfAFolderPutsEachSampleOnTheUnit()
    {
        string folder = Rig.NewFolder();
        File.WriteAllBytes(Path.Combine(folder, "kick.wav"), Rig.Bytes(500));
        // A .bin file counts as a sample alongside the .wav; the .txt file must be left out.
        File.WriteAllBytes(Path.Combine(folder, "factory.bin"), Rig.Bytes(130));
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a sample");
        Rig.Click("Samples/SelectFolder", folder);
        // The status is cleared so that a success message left by an earlier upload can't end the
        // wait.
        SamplesPanel.statusText = "";
        Rig.Click("Samples/Upload");
        Rig.RunUntil(() => SamplesPanel.statusText == "Files uploaded successfully!");
        // Each child of the scroll view is one entry, and its label is the first Text found under
        // it.
        string[] entries = SamplesPanel.Instance.scrollViewContent.transform.Cast<Transform>().Select(t => t.GetComponentInChildren<Text>().text).ToArray();
        Assert.Equal(new[] { "factory.bin", "kick.wav" }, entries);
        foreach (string name in entries)
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, name)), File.ReadAllBytes(rig.OnUnit("samples", name)));
        }
        Assert.False(File.Exists(rig.OnUnit("samples", "notes.txt")));

        // A desktop path's folders are not sent, and a name is cut to the request's 58 bytes.
        Rig.Ready();
        string desktopPath = Path.Combine(folder, @"C:\Samples\snare.wav");
        // 60 x's plus ".wav" is 64 characters; cut to 58 bytes, only 58 x's remain and the
        // extension is lost.
        string longName = Path.Combine(folder, new string('x', 60) + ".wav");
        File.WriteAllBytes(desktopPath, Rig.Bytes(70));
        File.WriteAllBytes(longName, Rig.Bytes(60));
        // Several files are given in one dialog answer, separated by semicolons.
        Rig.Click("Samples/SelectFiles", desktopPath + ";" + longName);
        SamplesPanel.statusText = "";
        Rig.Click("Samples/Upload");
        Rig.RunUntil(() => SamplesPanel.statusText == "Files uploaded successfully!");
        Assert.Equal(Rig.Bytes(70), File.ReadAllBytes(rig.OnUnit("samples", "snare.wav")));
        Assert.Equal(Rig.Bytes(60), File.ReadAllBytes(rig.OnUnit("samples", new string('x', 58))));

        Rig.Ready();
        string tooLong = Path.Combine(folder, "long.wav");
        // One byte more than the unit's 1 MiB flash, so the upload must fail and leave no file
        // behind.
        File.WriteAllBytes(tooLong, new byte[(1 << 20) + 1]);
        Rig.Click("Samples/SelectFiles", tooLong);
        Rig.Click("Samples/Upload");
        Rig.RunUntil(() => SamplesPanel.statusText == "There was an error while sending the file!");
        Assert.False(File.Exists(rig.OnUnit("samples", "long.wav")));
    }

    [Fact]
    public void SampleEraseEmptiesTheUnitsSamples()
    {
        Directory.CreateDirectory(rig.OnUnit("samples"));
        File.WriteAllBytes(rig.OnUnit("samples", "old.wav"), Rig.Bytes(10));
        SamplesPanel.statusText = "";
        Rig.Click("Samples/Erase");
        Rig.RunUntil(() => SamplesPanel.statusText == "Samples erased successfully!");
        // Erase removes the whole samples folder, not just its files.
        Assert.False(Directory.Exists(rig.OnUnit("samples")));
    }

    [Fact]
    public void PresetUploadToUserPutsTheFilesInTheUserPartition()
    {
        string folder = Rig.NewFolder();
        string[] files = new[] { "a.json", "b.json", "slots.json" }.Select(f => Path.Combine(folder, f)).ToArray();
        File.WriteAllText(files[0], "{\"gain\": 3}");
        File.WriteAllText(files[1], "{\"gain\": 4}");
        File.WriteAllText(files[2], "[{\"file\": \"a.json\"}, {\"file\": \"b.json\"}]");
        // The presets folder is removed first, so the factory check at the end shows what this
        // upload wrote.
        if (Directory.Exists(rig.OnUnit("presets")))
        {
            Directory.Delete(rig.OnUnit("presets"), true);
        }
        // Option 1 of the partition dropdown is the one whose files are expected under
        // presets/user.
        Player.Command("select Presets/Partition 1");
        Rig.Click("Presets/SelectFiles", string.Join(";", files));
        PresetsPanel.statusText = "";
        Rig.Click("Presets/Upload");
        Rig.RunUntil(() => PresetsPanel.statusText == "Files uploaded successfully!");
        foreach (string file in files)
        {
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(rig.OnUnit("presets", "user", Path.GetFileName(file))));
        }
        Assert.False(Directory.Exists(rig.OnUnit("presets", "factory")));
    }

    [Fact]
    public void PresetEraseOfUserEmptiesThatPartitionAlone()
    {
        foreach (string partition in new[] { "user", "factory" })
        {
            Directory.CreateDirectory(rig.OnUnit("presets", partition));
            File.WriteAllText(rig.OnUnit("presets", partition, "a.json"), "{}");
        }
        Player.Command("select Presets/Partition 1");
        Rig.Click("Presets/Erase");
        Rig.RunUntil(() => PresetsPanel.statusText == "User presets erased successfully!");
        Assert.False(Directory.Exists(rig.OnUnit("presets", "user")));
        // The factory partition's file is untouched.
        Assert.True(File.Exists(rig.OnUnit("presets", "factory", "a.json")));
    }

    // a.json's reply takes several fragments and holds bytes that the framing escapes.
    [Fact]
    public void PresetReadSavesSlotsAndEachFileItListsBesideTheProgram()
    {
        var onUnit = new Dictionary<string, string>
        {
            ["slots.json"] = "[{\"file\": \"a.json\"}, {\"bank\": 2}, {\"file\": \"b.json\"}]",
            ["a.json"] = "{\"name\": \"<lead>\u007f\", \"notes\": \"" + new string('x', 100) + "\"}",
            ["b.json"] = "{\"gain\": 4}",
        };
        Directory.CreateDirectory(rig.OnUnit("presets", "user"));
        foreach (var file in onUnit)
        {
            File.WriteAllText(rig.OnUnit("presets", "user", file.Key), file.Value);
            // Old copies beside the program are deleted so that the assertions below see only the
            // files this read saved.
            File.Delete(Path.Combine(Rig.ProgramFolder, file.Key));
        }
        Rig.Click("Presets/Read");
        Rig.RunUntil(() => PresetsPanel.statusText == "Files saved to: " + Rig.ProgramFolder);
        foreach (var file in onUnit)
        {
            // slots.json itself is saved too, and each saved text must equal the unit's exactly.
            Assert.Equal(file.Value, File.ReadAllText(Path.Combine(Rig.ProgramFolder, file.Key)));
        }

        // With no slots.json on the unit, the read must end in an error.
        File.Delete(rig.OnUnit("presets", "user", "slots.json"));
        Rig.Ready();
        Rig.Click("Presets/Read");
        Rig.RunUntil(() => PresetsPanel.statusText == "There was an error while reading the presets!");

        // A file that can't be saved beside the program is an error, not a success.
        File.WriteAllText(rig.OnUnit("presets", "user", "slots.json"), onUnit["slots.json"]);
        string inTheWay = Path.Combine(Rig.ProgramFolder, "b.json");
        File.Delete(inTheWay);
        // A folder named b.json stands where the file would be saved.
        Directory.CreateDirectory(inTheWay);
        try
        {
            Rig.Ready();
            // The status is cleared because the last case ended with this same error text.
            PresetsPanel.statusText = "";
            Rig.Click("Presets/Read");
            Rig.RunUntil(() => PresetsPanel.statusText == "There was an error while reading the presets!");
        }
        finally
        {
            // The folder is removed even on failure, so later runs can save b.json again.
            Directory.Delete(inTheWay);
        }
    }

    [Fact]
    public void FragmentWithAWrongChecksumIsDropped()
    {
        // Code 39 followed by four bytes, the reply form that CommManagerTests also uses.
        byte[] freeFlash = { 39, 0, 1, 0, 0 };
        byte[] broken = Unit.Frame(freeFlash);
        // Byte 5 of the frame is read as the payload's length, and the byte just past the payload,
        // which starts at 6, is raised by one.
        broken[6 + broken[5]]++;
        SamplesManager.receivedAck = false;
        foreach (byte[] packet in new[] { broken, Unit.Frame(freeFlash) })
        {
            // Checked before each packet, so a broken packet that set the flag fails here, before
            // the good packet arrives.
            Assert.False(SamplesManager.receivedAck);
            rig.unit.Write(packet);
            Stopwatch clock = Stopwatch.StartNew();
            // A busy wait of up to two seconds for at least 64 bytes. No frame runs here, so
            // receiveUSBData is called directly.
            while (USBManager.USBPort.BytesToRead < 64 && clock.ElapsedMilliseconds < 2000)
            {
            }
            USBManager.Instance.receiveUSBData();
        }
        Assert.True(SamplesManager.receivedAck);
        // The flag is cleared so that no later job's worker picks it up.
        SamplesManager.receivedAck = false;
    }

    // Run as a user runs it: the player under mono, taking typed commands.
    [Fact]
    public void QuitDuringAnUploadStopsItAndClosesThePort()
    {
        string folder = Rig.NewFolder();
        // 600,000 bytes, more than half the unit's flash.
        File.WriteAllBytes(Path.Combine(folder, "long.wav"), Rig.Bytes(600000));
        // This process lets go of the port, and runs no frame that would open it again.
        USBManager.Instance.Close();

        // The player runs in its own folder, with its input and output redirected so the test can
        // type commands and read the log.
        ProcessStartInfo start = new ProcessStartInfo("mono", "Player.exe")
        {
            WorkingDirectory = Rig.ProgramFolder,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // Output lines arrive on another thread; a null line, sent when the stream ends, is stored
        // as "".
        BlockingCollection<string> lines = new BlockingCollection<string>();
        StringBuilder output = new StringBuilder();
        using (Process player = Process.Start(start))
        {
            player.OutputDataReceived += (sender, e) => lines.Add(e.Data ?? "");
            player.BeginOutputReadLine();
            void WaitFor(string prefix)
            {
                string line = "";
                // Each take waits up to 20 seconds. On a timeout TryTake sets line to null, the
                // loop ends, and the assertion below fails. Every line taken, the matching one
                // included, goes into output.
                while (!line.StartsWith(prefix) && lines.TryTake(out line, 20000))
                {
                    output.AppendLine(line);
                }
                Assert.StartsWith(prefix, line);
            }
            try
            {
                WaitFor("USB/Status: ");
                // One write holds three lines: the folder click, the folder path as that dialog's
                // answer, and the upload click.
                player.StandardInput.WriteLine("click Samples/SelectFolder\n" + folder + "\nclick Samples/Upload");
                WaitFor("Samples/Status: Please wait while file is uploaded");
                player.StandardInput.WriteLine("quit");
                Assert.True(player.WaitForExit(20000));
            }
            finally
            {
                if (!player.HasExited)
                {
                    // A player that has not quit is killed, so it can't go on holding the port.
                    player.Kill();
                }
            }
            player.WaitForExit();
        }
        // Lines still queued are added to the log; joining the collection reads them without
        // taking them out.
        output.AppendLine(string.Join("\n", lines));
        Assert.Contains("End File upload process", output.ToString());
        Assert.Contains("Port was closed successfully", output.ToString());
        // The upload stopped before any file was written on the unit.
        Assert.False(File.Exists(rig.OnUnit("samples", "long.wav")));
    }
}
