/*
 * Builds run folders in a temporary root the way the instrument leaves them (plate setup, protocol
 * and numbered plate read files) and checks what Glob makes of them. The tests cover complete data
 * files, partial updates that report what changed, a raw CSV dump, a data file from a zipped run
 * and the ordering of read files. AddRead writes values that encode cycle, channel and well, and
 * Reads prints one well of one channel per cycle, so a single string shows which reads were
 * loaded, copied or interpolated. xUnit builds a new instance for each test, so every test gets
 * its own root, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using PriviNor.Common;
using PriviNor.Persistence;
using PriviNor.PCR.Data.ExperimentalData2;
using PriviNor.PCR.Data.PlateSetups;
using PriviNor.PCR.Glob;
using PriviNor.WinCE.PCR.InstrumentData;
using Xunit;

public class GlobTests : IDisposable
{
    const Glob.RIPFolderInstrumentType C1000 = Glob.RIPFolderInstrumentType.C1000;
    readonly string m_Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "globtests." + Guid.NewGuid())).FullName;

    public void Dispose()
    {
        Directory.Delete(m_Root, true);
    }

    // A run folder as the instrument leaves it: plate setup, protocol and plate reads of step 2.
    string RunFolder(string name, bool withPlate, params int[] cycles)
    {
        string dir = Path.Combine(m_Root, name);
        Directory.CreateDirectory(dir);
        if (withPlate)
        {
            PlateSetup2 plate = new PlateSetup2 { RowsCount = 8, ColumnsCount = 12, Fluors = new[] { new Fluorophor { FluorName = "FAM" } }, WellGroups = new List<WellGroup> { new WellGroup { Name = "Samples" } } };
            PersistenceUtility.PersistableDataStoreWrite(plate, Path.Combine(dir, "plate.pltd"), false, typeof(PlateSetup2));
        }
        // The protocol is written every time, from a fixed run definition string; only the plate
        // setup is optional.
        PersistenceUtility.PersistableDataStoreWrite(Protocol2.UnserilizeRunDefinition("TEMP 95,10;TEMP 60,30;PLATEREAD;GOTO 0,39;END;"), Path.Combine(dir, "qpcr.prcl"), false, typeof(Protocol2));
        foreach (int cycle in cycles)
        {
            // The read value is 100 per cycle, so cycle n shows as n * 100 + 1005 in Reads, e.g.
            // 1105 for cycle 1.
            AddRead(dir, cycle, 100 * cycle);
        }
        return dir;
    }

    // Well w of channel c reads value + 1000 * c + w.
    static void AddRead(string dir, int cycle, float value)
    {
        // Two channels of 96 wells sit in one flat array of 192, channel by channel.
        IO.PlateReadDataBundle bundle = new IO.PlateReadDataBundle { StepNumber = 2, CycleNumber = cycle, ChannelCount = 2, WellsCount = 96, Values = new float[192] };
        for (int i = 0; i < bundle.Values.Length; i++)
        {
            // Index i is channel i / 96 and well i % 96; i = 101 is channel 1, well 5, stored as
            // value + 1005.
            bundle.Values[i] = value + 1000 * (i / 96) + i % 96;
        }
        // Names pad the cycle to five digits, e.g. Read00004.Plateread.
        IO.PlateReadFileSerialize(Path.Combine(dir, "Read" + cycle.ToString("00000") + ".Plateread"), bundle);
    }

    static string Reads(ExperimentalData2 edo2)
    {
        // Arguments 1 and 5 pick the well AddRead stores at value + 1005, so cycle 2 written with
        // 200 prints 2:1205.
        return string.Join(" ", edo2.RunData.PlateReadsData.Select(r => r.CycleNumber + ":" + r.GetWellAvg(1, 5)));
    }

    [Fact]
    public void CreateDatafileFromRIPFolder_WritesTheRunWithTheMissingCycleInterpolated()
    {
        string dir = RunFolder("run", true, 1, 2, 4);
        string dataFile = Path.Combine(m_Root, "run.pcrd");

        Assert.True(Glob.CreateDatafileFromRIPFolder(dir, dataFile, C1000).IsSuccess());

        ExperimentalData2 edo2 = (ExperimentalData2)PersistenceUtility.PersistableDataStoreRead(dataFile, typeof(ExperimentalData2));
        // Cycle 3 was never read; its 1305 lies midway between cycles 2 and 4.
        Assert.Equal("1:1105 2:1205 3:1305 4:1405", Reads(edo2));
        Assert.Equal("FAM", edo2.PlateSetup2Data.Fluors.Single().FluorName);
        // globberfiles1.txt inside the run folder lists the read files taken in.
        Assert.Contains(Path.Combine(dir, "Read00004.Plateread"), File.ReadAllLines(Path.Combine(dir, "globberfiles1.txt")));

        string noPlate = RunFolder("noplate", false, 1);
        Results results = Glob.CreateDatafileFromRIPFolder(noPlate, Path.Combine(m_Root, "noplate.pcrd"), C1000);
        // Without a plate setup the run fails, its message lands in the run folder's error file
        // and no data file is written.
        Assert.True(results.IsFailed());
        Assert.Equal(results.Message, File.ReadAllText(Path.Combine(noPlate, Glob.c_GlobErrorFilename)));
        Assert.False(File.Exists(Path.Combine(m_Root, "noplate.pcrd")));
        Assert.True(Glob.CreateDatafileFromRIPFolder(Path.Combine(m_Root, "none"), Path.Combine(m_Root, "none.pcrd"), C1000).IsFailed());
    }

    [Fact]
    public void GlobRIPFolderPartial_AddsTheNewReadsInPlaceOfInterpolatedOnes()
    {
        string dir = RunFolder("run", true, 1, 2, 4);
        ExperimentalData2 edo2 = new ExperimentalData2();
        Glob.PartialGlobDifference difference;
        Assert.True(Glob.GlobRIPFolderPartial(dir, C1000, ref edo2, out difference).IsSuccess());
        Assert.Equal("1:1105 2:1205 3:1305 4:1405", Reads(edo2));

        // 900 + 1005 = 1905 takes the place of the interpolated 1305.
        AddRead(dir, 3, 900);
        Assert.True(Glob.GlobRIPFolderPartial(dir, C1000, ref edo2, out difference).IsSuccess());

        Assert.True(difference.HavePlatereadsChanged());
        Assert.Equal("1:1105 2:1205 3:1905 4:1405", Reads(edo2));
    }

    [Fact]
    public void GlobRIPFolderPartial_LoadsAgainTheNewReadsOfAFailedUpdate()
    {
        string dir = RunFolder("run", true, 1, 2);
        ExperimentalData2 edo2 = new ExperimentalData2();
        Glob.PartialGlobDifference difference;
        Glob.GlobRIPFolderPartial(dir, C1000, ref edo2, out difference);

        // Read 4 is still being written when the update looks.
        AddRead(dir, 3, 900);
        // A file holding only "<" stands for a half-written read, so this update fails although
        // read 3 is good.
        File.WriteAllText(Path.Combine(dir, "Read00004.Plateread"), "<");
        Assert.True(Glob.GlobRIPFolderPartial(dir, C1000, ref edo2, out difference).IsFailed());

        AddRead(dir, 4, 400);
        // The rewritten read gets a write time later than the one seen during the failed update.
        File.SetLastWriteTime(Path.Combine(dir, "Read00004.Plateread"), DateTime.Now.AddMinutes(1));
        Assert.True(Glob.GlobRIPFolderPartial(dir, C1000, ref edo2, out difference).IsSuccess());
        // Read 3, taken in during the failed update, is loaded again: 1905 rather than the
        // interpolated 1305.
        Assert.Equal("1:1105 2:1205 3:1905 4:1405", Reads(edo2));
    }

    [Fact]
    public void DumpRawPlateReadData_WritesEachWellAndChannelAcrossTheCycles()
    {
        string dir = RunFolder("run", false, 1, 2, 4);
        string csv = Path.Combine(m_Root, "raw.csv");

        Assert.True(Glob.DumpRawPlateReadData(dir, csv, C1000).IsSuccess());

        string[] lines = File.ReadAllLines(csv);
        // One header line, then one line per well and channel.
        Assert.Equal(1 + 96 * 2, lines.Length);
        // Index 1 + 5 * 2 + 1 is the second channel line of well 5; cycle 3 stays empty here, so
        // the dump does not interpolate.
        Assert.EndsWith(" 2,1105,1205,,1405,", lines[1 + 5 * 2 + 1]);
    }

    [Fact]
    public void StandAloneRunFileProcessor_MakesADataFileFromAZippedRunFolder()
    {
        string dir = RunFolder("run", false, 1, 2);
        // Without qpcr.prcl the protocol has to come from RunInfo.xml.
        File.Delete(Path.Combine(dir, "qpcr.prcl"));
        PersistenceUtility.PersistableDataStoreWrite(new CalibrationData { FluorName = "HEX", RowsCount = 8, ColumnsCount = 12, ChannelsCount = 6 }, Path.Combine(dir, "HEX.Dcal"), false, typeof(CalibrationData));
        // Even items become keys that open a KeyValuePairs element and odd items become values
        // that close it, giving three key/value pairs.
        File.WriteAllText(Path.Combine(dir, "RunInfo.xml"), "<RunInfo>" + string.Concat(new[] { "RunDefinition", "TEMP 95,10;PLATEREAD;GOTO 0,39;END;", "NumberPlateRows", "8", "NumberPlateColumns", "12" }
            .Select((s, i) => i % 2 == 0 ? "<KeyValuePairs><Key>" + s + "</Key>" : "<Value>" + s + "</Value></KeyValuePairs>")) + "</RunInfo>");
        string runFile = Path.Combine(m_Root, "run.zpcr");
        new FastZip().CreateZip(runFile, dir, false, null);
        string dataFile = Path.Combine(m_Root, "run.pcrd");

        // The set of zpcr.* temp folders before the processor runs must be the same after
        // disposal, so it removes what it extracted.
        string[] tempFolders = Directory.GetDirectories(ApplicationPath.TempDirectory, "zpcr.*");
        using (StandAloneRunFileProcessor processor = new StandAloneRunFileProcessor(runFile))
        {
            Assert.Equal("TEMP 95,10;PLATEREAD;GOTO 0,39;END;", processor.GetProtocol().RunDefinition);
            // There is no plate setup yet, so the data file cannot be made until
            // AddDefaultPlateSetup adds one.
            Assert.True(processor.CreateDatafile(dataFile).IsFailed());

            processor.AddDefaultPlateSetup();
            Assert.True(processor.CreateDatafile(dataFile).IsSuccess());
        }
        Assert.Equal(tempFolders, Directory.GetDirectories(ApplicationPath.TempDirectory, "zpcr.*"));

        ExperimentalData2 edo2 = (ExperimentalData2)PersistenceUtility.PersistableDataStoreRead(dataFile, typeof(ExperimentalData2));
        // The fluor comes from the calibration file, since the run folder never had a plate setup.
        Assert.Equal("HEX", edo2.PlateSetup2Data.Fluors.Single().FluorName);
        Assert.Equal("1:1105 2:1205", Reads(edo2));
    }

    [Fact]
    public void GetOrderedPlateReadFiles_OrdersC1000ReadsByTheirNumber()
    {
        // The files need not exist; only the names matter, with varying padding and case, plus
        // Read0, readX, a .txt file and the plate setup.
        FileInfo[] files = new[] { "Read00001.Plateread", "read2.Plateread", "Read00010.Plateread", "Read0.Plateread", "readX.Plateread", "Read00003.PLATEREAD", "Read00004.txt", "plate.pltd" }
            .Select(name => new FileInfo(Path.Combine(m_Root, name))).ToArray();

        List<FileInfo> ordered = Glob.GetOrderedPlateReadFiles(files, C1000);

        // Reads are ordered by number, not by name; the number 0, a non-number, another extension
        // and non-read files are left out.
        Assert.Equal(new[] { "Read00001.Plateread", "read2.Plateread", "Read00003.PLATEREAD", "Read00010.Plateread" }, ordered.Select(f => f.Name));
    }

    [Fact]
    public void Glob_InterpolatesMissingCyclesAtTheStartInTheMiddleAndBeforeTheLastRead()
    {
        string dir = RunFolder("run", true, 2, 4, 7);
        GlobData globData = new GlobData();
        // A default GlobData file goes into the run folder before the complete glob.
        File.WriteAllText(Path.Combine(dir, Shared.c_GlobDataFileName), globData.ToXml());
        ExperimentalData2 edo2 = new ExperimentalData2();

        Assert.True(Glob.GlobRIPFolderComplete(dir, C1000, ref edo2).IsSuccess());

        // Cycle 1 takes cycle 2's value, cycle 3 is midway between 2 and 4, and cycles 5 and 6
        // step evenly from 1405 to 1705.
        Assert.Equal("1:1205 2:1205 3:1305 4:1405 5:1505 6:1605 7:1705", Reads(edo2));
        // The log names every filled-in cycle.
        Assert.Contains(edo2.DiagnosticLogItemsArray, item => item.Message.EndsWith("Step - 3 : Cycles - 1, 3, 5, 6"));
    }

    [Fact]
    public void GlobRIPFolderPartial_ReportsOnlyWhatChanged()
    {
        string dir = RunFolder("run", true, 1, 2);
        ExperimentalData2 edo2 = new ExperimentalData2();
        Glob.PartialGlobDifference difference;
        Glob.GlobRIPFolderPartial(dir, C1000, ref edo2, out difference);
        // The first look at a folder counts everything as changed.
        Assert.True(difference.HavePlatereadsChanged() && difference.HasPlateSetupChanged());

        Glob.GlobRIPFolderPartial(dir, C1000, ref edo2, out difference);
        Assert.False(difference.HavePlatereadsChanged() || difference.HasPlateSetupChanged());

        // Only the plate setup's write time moves, and only the plate setup is reported.
        File.SetLastWriteTime(Path.Combine(dir, "plate.pltd"), DateTime.Now.AddMinutes(1));
        Glob.GlobRIPFolderPartial(dir, C1000, ref edo2, out difference);
        Assert.False(difference.HavePlatereadsChanged());
        Assert.True(difference.HasPlateSetupChanged());
    }
}
