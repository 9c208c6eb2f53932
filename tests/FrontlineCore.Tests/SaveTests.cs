/*
 * Round-trips a generated three-country game through SaveGame in memory and checks that the loaded
 * state has the same hash and keeps it as both copies run on. It also checks that the metadata
 * header can be read from a truncated file, that damaged or newer-version files throw
 * SaveFormatException, and that writing an older version leaves out fields that version lacks.
 * Save writes to a MemoryStream at a chosen version, and Load reads it back and discards the
 * metadata.
 */
using System;
using System.IO;
using Frontline.Core.Save;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Xunit;

namespace Frontline.Core.Tests;

public class SaveTests
{
    const ulong Seed = 5;

    static Simulation NewGame() => GameSetup.Create(
        WorldGenerator.Generate(new WorldGenSettings { Seed = Seed, WidthKm = 500, HeightKm = 350, Countries = 3, Rich = true }),
        Seed, new NewGameOptions { PlayerCountry = 1, Difficulty = 2 });

    static void Run(Simulation sim, int ticks)
    {
        for (int i = 0; i < ticks; i++) sim.Step();
    }

    /// <summary>
    /// Version defaults to the current one; an older one writes that older layout.
    /// </summary>
    static byte[] Save(Simulation sim, int version = SaveGame.Version)
    {
        var meta = new SaveMeta
        {
            Name = "ранний старт", CountryName = sim.World.Countries[1].Name, PlayerCountry = 1, GameDate = "2 января",
            Tick = sim.Tick, Difficulty = sim.Difficulty, Seed = Seed
        };
        var stream = new MemoryStream();
        SaveGame.Write(stream, sim, meta, version);
        return stream.ToArray();
    }

    static Simulation Load(byte[] file) => SaveGame.Read(new MemoryStream(file), out _);

    [Fact]
    public void LoadedGame_HasTheSavedHash_AndRunsOnToTheSameHash()
    {
        var sim = NewGame();
        // A war moves the front, so territory, combat and the AI's plans are in the saved state.
        Assert.Equal(DeclareWarResult.Ok, sim.DeclareWar(new CountryId(0), new CountryId(1), true));
        Run(sim, 300);
        ulong saved = sim.StateHash();
        var loaded = Load(Save(sim));
        Assert.Equal(saved, loaded.StateHash());

        Run(sim, 300);
        Run(loaded, 300);
        // The hash must change as the game runs, or equal hashes after 300 more ticks would prove
        // nothing.
        Assert.NotEqual(saved, sim.StateHash());
        Assert.Equal(sim.StateHash(), loaded.StateHash());
    }

    [Fact]
    public void MetaIsReadFromTheHeaderAlone_CutOrForeignOrNewerFilesAreRefused()
    {
        var sim = NewGame();
        byte[] file = Save(sim);
        // Keeps the first half of the bytes.
        byte[] cut = file[..(file.Length / 2)];

        // Half the file is enough for the header, not for the game.
        SaveMeta meta = SaveGame.ReadMetaOnly(new MemoryStream(cut));
        // Tick is 0 because this game was saved before any Step; Difficulty 2 comes from NewGame's
        // options.
        Assert.Equal(("ранний старт", sim.World.Countries[1].Name, "2 января", 0L, 2, Seed),
            (meta.Name, meta.CountryName, meta.GameDate, meta.Tick, meta.Difficulty, meta.Seed));
        Assert.Throws<SaveFormatException>(() => Load(cut));

        byte[] garbled = (byte[])file.Clone();
        // Seeded random bytes over the first 64 bytes damage the header, so even the metadata read
        // must be refused.
        new Random(1).NextBytes(garbled.AsSpan(0, 64));
        Assert.Throws<SaveFormatException>(() => Load(garbled));
        Assert.Throws<SaveFormatException>(() => SaveGame.ReadMetaOnly(new MemoryStream(garbled)));

        byte[] newer = (byte[])file.Clone();
        // Writes the current version plus one into bytes 4 to 7, in the machine's byte order.
        BitConverter.TryWriteBytes(newer.AsSpan(4, 4), SaveGame.Version + 1);
        Assert.Throws<SaveFormatException>(() => Load(newer));
        Assert.Throws<SaveFormatException>(() => SaveGame.ReadMetaOnly(new MemoryStream(newer)));
    }

    [Fact]
    public void OlderFile_LeavesFieldsNewerThanItAtTheirDefault()
    {
        var sim = NewGame();
        Assert.True(sim.World.Map.Rich);
        // The raster flag of WorldMap is saved since version 6.
        Assert.True(Load(Save(sim, 6)).World.Map.Rich);
        // A version 5 file carries no Rich flag, so the loaded map falls back to false.
        Assert.False(Load(Save(sim, 5)).World.Map.Rich);
    }
}
