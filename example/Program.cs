// Does the game's part: starts the host on the repo's mod folder, drives the settings window and feeds pawns Sobrix.
using System.Globalization;
using RimWorld;
using UnityEngine;
using Verse;

// A fixed name in the temp folder, so settings saved in one run are read back by the next.
string config = Path.Combine(Path.GetTempPath(), "AlcoholRehabSobrix");
Console.WriteLine($"Settings folder: {config}");
// The mod's root is taken as four levels up from the build output; the host loads that root's Defs
// and Languages/English/Keyed folders.
Host.Start(Path.Combine(AppContext.BaseDirectory, "../../../.."), config, typeof(AlcoholRehabSobrix.AlcoholRehabSobrix).Assembly);
var mod = LoadedModManager.GetMod<AlcoholRehabSobrix.AlcoholRehabSobrix>();
var sobrix = DefDatabase<ThingDef>.GetNamed("Sobrix");
var active = HediffDef.Named("SobrixActive");
Console.WriteLine($"Settings category: {mod.SettingsCategory()}");
PrintDefs();

// The arguments are the user's slider drags, in the window's units, or a click on Reset.
if (args.Length == 3) foreach (var arg in args) Listing_Standard.Drags.Enqueue(float.Parse(arg, CultureInfo.InvariantCulture) / 100f);
// A first argument of reset queues a click on the window's Reset to Defaults button instead of
// slider drags.
if (args.FirstOrDefault() == "reset") Listing_Standard.Clicks.Add("Reset to Defaults");
// This first draw uses up the queued drags or click. WriteSettings saves the settings only when
// arguments were given. The second draw and PrintDefs then show the result.
mod.DoSettingsWindowContents(new Rect());
if (args.Length > 0) { mod.WriteSettings(); Console.WriteLine("Saved."); }
mod.DoSettingsWindowContents(new Rect());
PrintDefs();

var pawn = new Pawn { needs = new Pawn_NeedsTracker() };
var need = new Need_Chemical { def = DefDatabase<NeedDef>.GetNamed("Chemical_Alcohol"), CurLevel = 0.3f };
pawn.needs.AllNeeds.Add(need);
var addiction = HediffMaker.MakeHediff(HediffDef.Named("AlcoholAddiction"), pawn);
addiction.Severity = 0.9f;
pawn.health.AddHediff(addiction);
Ingest(pawn, 1);
// Each pass runs one hour of 2500 ticks. The loop ends once HealthTick removes SobrixActive, which
// happens when its severity reaches zero or below.
for (int hour = 0; pawn.health.hediffSet.GetFirstHediffOfDef(active) is Hediff hediff; hour++)
{
    Console.WriteLine($"Hour {hour}: SobrixActive {hediff.Severity:F3}, addiction {addiction.Severity:F3}, alcohol need {need.CurLevel:F2}");
    if (hour == 3) Ingest(pawn, 2);
    for (int tick = 0; tick < 2500; tick++) pawn.health.HealthTick();
}
var animal = new Pawn();
Ingest(animal, 1);
// A pawn whose needs are null still gets SobrixActive from a dose, so its severity can be read
// here.
Console.WriteLine($"A pawn with no needs: SobrixActive {animal.health.hediffSet.GetFirstHediffOfDef(active).Severity}");

void Ingest(Pawn eater, int count)
{
    foreach (var doer in sobrix.ingestible.outcomeDoers) doer.DoIngestionOutcome(eater, new Thing { def = sobrix }, count);
}

void PrintDefs()
{
    Console.WriteLine($"SobrixActive decay per day: {active.comps.OfType<HediffCompProperties_SeverityPerDay>().First().severityPerDay}");
    foreach (var recipe in DefDatabase<RecipeDef>.AllDefs.Where(r => r.products.Any(p => p.thingDef == sobrix)))
        Console.WriteLine($"{recipe.defName}: {recipe.ingredients[0].GetBaseCount()} neutroamine");
}
