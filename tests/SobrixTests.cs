/*
 * xUnit tests that start the host once on the repo's mod folder and check dosing, ticking, the
 * settings window, saving and reloading, and how settings reach the Sobrix defs. The static
 * constructor writes a settings file with duration 0.12 and cost 0.05 but no effectiveness. It
 * then starts the host and records the decay and recipe counts before any test can change them.
 * Every test shares one mod, one settings object and the static Listing_Standard queues. Dispose
 * runs after each test and writes (0.04, 0.12, 0.05) back through WriteSettings, so the file and
 * the defs start each test the same.
 */
using System.Xml.Linq;
using AlcoholRehabSobrix;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

// The host starts once a process on the repo's mod folder; Dispose puts the settings back after each test.
public class SobrixTests : IDisposable
{
    /// <summary>
    /// The Guid gives each run a new folder, so only this run's file is in it and
    /// Directory.GetFiles(config).Single() can find it.
    /// </summary>
    static readonly string config = Path.Combine(Path.GetTempPath(), "sobrix-tests-" + Guid.NewGuid());
    static readonly AlcoholRehabSobrix.AlcoholRehabSobrix mod;
    static readonly AlcoholRehabSobrixSettings settings;
    static readonly float startDecay;
    static readonly float[] startCounts;

    static SobrixTests()
    {
        string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        Directory.CreateDirectory(config);
        // The name is built like Mod's settings path, from the root folder's name and the settings
        // type, so startup loads this file.
        File.WriteAllText(Path.Combine(config, $"Mod_{Path.GetFileName(root)}_AlcoholRehabSobrixSettings.xml"),
            "<SettingsBlock><duration>0.12</duration><recipeNeutroamineCost>0.05</recipeNeutroamineCost></SettingsBlock>");
        Host.Start(root, config, typeof(Hediff_SobrixActive).Assembly);
        (startDecay, startCounts) = (Decay, Counts);
        mod = LoadedModManager.GetMod<AlcoholRehabSobrix.AlcoholRehabSobrix>();
        settings = mod.GetSettings<AlcoholRehabSobrixSettings>();
    }

    public void Dispose()
    {
        (settings.sobrixEffectiveness, settings.duration, settings.recipeNeutroamineCost) = (0.04f, 0.12f, 0.05f);
        mod.WriteSettings();
    }

    static float Decay => HediffDef.Named("SobrixActive").comps.OfType<HediffCompProperties_SeverityPerDay>().Single().severityPerDay;
    static float[] Counts => DefDatabase<RecipeDef>.AllDefs.Select(r => r.ingredients[0].GetBaseCount()).ToArray();
    static (float, float, float) Values(AlcoholRehabSobrixSettings s) => (s.sobrixEffectiveness, s.duration, s.recipeNeutroamineCost);
    /// <summary>
    /// A new mod has no cached settings, so GetSettings reads them back from the file on disk.
    /// </summary>
    static AlcoholRehabSobrixSettings Reload() => new AlcoholRehabSobrix.AlcoholRehabSobrix(mod.Content).GetSettings<AlcoholRehabSobrixSettings>();
    /// <summary>
    /// Gives 0 when the pawn has no SobrixActive.
    /// </summary>
    static float Active(Pawn pawn) => pawn.health.hediffSet.GetFirstHediffOfDef(HediffDef.Named("SobrixActive"))?.Severity ?? 0;

    static Pawn Ingest(Pawn pawn, params int[] counts)
    {
        var sobrix = DefDatabase<ThingDef>.GetNamed("Sobrix");
        foreach (int count in counts) sobrix.ingestible.outcomeDoers.ForEach(d => d.DoIngestionOutcome(pawn, new Thing { def = sobrix }, count));
        return pawn;
    }

    static Hediff Add(Pawn pawn, string defName, float severity)
    {
        var hediff = HediffMaker.MakeHediff(HediffDef.Named(defName), pawn);
        hediff.Severity = severity;
        pawn.health.AddHediff(hediff);
        return hediff;
    }

    [Fact]
    public void FirstDoseAddsHediffAndFillsAlcoholNeed()
    {
        var need = new Need_Chemical { def = DefDatabase<NeedDef>.GetNamed("Chemical_Alcohol"), CurLevel = 0.3f };
        var pawn = new Pawn { needs = new Pawn_NeedsTracker { AllNeeds = { need } } };
        Assert.Equal(1f, Active(Ingest(pawn, 1)));
        Assert.Equal(1f, need.CurLevel);
    }

    [Fact]
    public void RepeatDosesTopUpToCapAndSkipMissingNeedsOrPawn()
    {
        // Doses of 1 then 3 give 1.06. Doses of 1, 5 and 10 stop at the 1.2 cap. Both pawns have
        // null needs.
        Assert.Equal(1.06f, Active(Ingest(new Pawn(), 1, 3)), 5);
        Assert.Equal(1.2f, Active(Ingest(new Pawn(), 1, 5, 10)));
        // A null pawn must not throw.
        Ingest(null, 1);
    }

    [Fact]
    public void TickLowersAddictionBySettingShare()
    {
        var pawn = new Pawn();
        var addiction = Add(pawn, "AlcoholAddiction", 0.5f);
        Add(pawn, "SobrixActive", 1f).Tick();
        // The expected drop is 0.04 spread over the 2500 ticks of an hour, less 0.0333 spread over
        // the 60000 ticks of a day.
        Assert.Equal(0.5f - (0.04f / 2500 - 0.0333f / 60000), addiction.Severity, 7);
    }

    [Fact]
    public void TickClampsAddictionAtZeroAndLeavesPawnWithoutIt()
    {
        var pawn = new Pawn();
        var addiction = Add(pawn, "AlcoholAddiction", 0.00001f);
        Add(pawn, "SobrixActive", 1f).Tick();
        Assert.Equal(0f, addiction.Severity);
        var clean = new Pawn();
        Add(clean, "SobrixActive", 1f).Tick();
        // No addiction is created when the pawn had none.
        Assert.Single(clean.health.hediffSet.hediffs);
    }

    [Fact]
    public void WindowSlidersSetSettingsAndResetRestoresDefaults()
    {
        // The three sliders take these drags in order: effectiveness, duration, cost.
        foreach (float drag in new[] { 0.1f, 0.2f, 0.07f }) Listing_Standard.Drags.Enqueue(drag);
        mod.DoSettingsWindowContents(new Rect());
        Assert.Equal((0.1f, 0.2f, 0.07f), Values(settings));
        Listing_Standard.Clicks.Add("Reset to Defaults");
        mod.DoSettingsWindowContents(new Rect());
        Assert.Equal((0.04f, 0.24f, 0.04f), Values(settings));
    }

    [Fact]
    public void SavedSettingsLoadInNewModAndMissingKeyTakesDefault()
    {
        (settings.sobrixEffectiveness, settings.duration) = (0.2f, 0.06f);
        mod.WriteSettings();
        Assert.Equal((0.2f, 0.06f, 0.05f), Values(Reload()));
        string file = Directory.GetFiles(config).Single();
        var xml = XElement.Load(file);
        xml.Element("sobrixEffectiveness").Remove();
        xml.Save(file);
        // The removed key falls back to 0.04, and the other keys keep their saved values.
        Assert.Equal((0.04f, 0.06f, 0.05f), Values(Reload()));
    }

    [Fact]
    public void SettingsCategoryComesFromKeyedFile() => Assert.Equal("Alcohol Rehab Sobrix", mod.SettingsCategory());

    [Fact]
    public void WriteSettingsPushesDurationAndCostIntoDefs()
    {
        (settings.duration, settings.recipeNeutroamineCost) = (0.06f, 0.07f);
        mod.WriteSettings();
        // Halving duration from 0.12 to 0.06 doubles the decay from -2 to -4. A cost of 0.07 gives
        // counts of 7 and 28, where 0.05 gave 5 and 20.
        Assert.Equal(-4f, Decay);
        Assert.Equal(new[] { 7f, 28f }, Counts);
    }

    [Fact]
    public void StartupAppliesLoadedSettingsToDefs()
    {
        Assert.Equal(-2f, startDecay);
        Assert.Equal(new[] { 5f, 20f }, startCounts);
    }

    [Fact]
    public void RecipeWithoutNeutroamineIsLeftAsItIs()
    {
        var ingredient = DefDatabase<RecipeDef>.GetNamed("Make_Sobrix").ingredients[0];
        var filter = ingredient.filter;
        (ingredient.filter, settings.recipeNeutroamineCost) = (new ThingFilter(), 0.07f);
        ingredient.SetBaseCount(9);
        AlcoholRehabSobrixRecipeUpdater.UpdateAlcoholRehabSobrixRecipeCost();
        // The filter is put back before asserting. The count of 9 stays until Dispose's
        // WriteSettings runs the update again.
        ingredient.filter = filter;
        Assert.Equal(new[] { 9f, 28f }, Counts);
    }
}
