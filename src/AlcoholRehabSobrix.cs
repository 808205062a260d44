/*
 * Adds a medicine effect that lowers alcohol addiction severity on every tick while it is active
 * and fills the alcohol need when the medicine is taken. Strength, duration and neutroamine cost
 * come from player settings. Ingesting the item runs the outcome doer, which adds or tops up the
 * active hediff and raises the alcohol need. The hediff's Tick then reads the effectiveness
 * setting on every tick. The duration and cost updaters run at startup and again after each save
 * through WriteSettings, pushing the duration into the hediff def's decay rate and the cost into
 * matching recipes.
 */
using UnityEngine;
using Verse;
using RimWorld;
using System.Linq;

namespace AlcoholRehabSobrix
{
    public class Hediff_SobrixActive : HediffWithComps
    {
        private const int TicksPerHour = 2500;
        private const float NaturalLossPerDay = 0.0333f;
        private const int TicksPerDay = 60000;

        public override void Tick()
        {
            base.Tick();

            var settings = LoadedModManager.GetMod<AlcoholRehabSobrix>().GetSettings<AlcoholRehabSobrixSettings>();
            // The setting is rounded to a whole percent and spread over one hour's ticks, so 0.04
            // gives 0.04 / 2500 = 0.000016 per tick, or 0.04 severity per in-game hour.
            float reductionPerTick = Mathf.Round(settings.sobrixEffectiveness * 100f) / 100f / TicksPerHour;
            // This is the per-tick share of 0.0333 per day, about 0.00000056.
            float naturalLossPerTick = NaturalLossPerDay / TicksPerDay;
            // The addiction is looked up every tick, and a pawn without the addiction, or whose
            // hediff is not a Hediff_Addiction, is left unchanged.
            var alcoholAddiction = pawn.health.hediffSet.GetFirstHediffOfDef(HediffDef.Named("AlcoholAddiction")) as Hediff_Addiction;
            if (alcoholAddiction != null)
            {
                // The net removal is the setting share minus the natural share, so at the default
                // it is about 0.04 - 0.0014 = 0.0386 severity per hour.
                alcoholAddiction.Severity -= reductionPerTick - naturalLossPerTick;
                // Clamping stops severity going negative when the per-tick removal is larger than
                // what is left.
                alcoholAddiction.Severity = Mathf.Clamp(alcoholAddiction.Severity, 0f, 1f);
            }
        }
    }

    public class IngestionOutcomeDoer_Sobrix : IngestionOutcomeDoer
    {
        protected override void DoIngestionOutcomeSpecial(Pawn pawn, Thing ingested, int ingestedCount)
        {
            if (pawn == null) return;

            // Check or add Sobrix Hediff
            HediffDef hediffDef = GetHediffForPawn(pawn);
            ApplyOrUpdateHediff(pawn, hediffDef, ingestedCount);

            // Apply "Alcohol" need adjustment
            ApplySobrixAlcoholNeed(pawn);
        }

        private HediffDef GetHediffForPawn(Pawn pawn)
        {
            return HediffDef.Named("SobrixActive");
        }

        private void ApplyOrUpdateHediff(Pawn pawn, HediffDef hediffDef, int ingestedCount)
        {
            // A repeat dose tops up the existing hediff rather than adding a second one.
            Hediff existingHediff = pawn.health.hediffSet.GetFirstHediffOfDef(hediffDef);
            if (existingHediff != null)
            {
                //effect isn't linear, but just incrementing by 2% of base severity
                existingHediff.Severity += 0.02f * ingestedCount;
                // Severity 1.19 plus one dose gives 1.21, which is cut to 1.2, so repeat doses can
                // rise at most 0.2 above a fresh dose's 1.0.
                if (existingHediff.Severity > 1.2f)
                {
                    existingHediff.Severity = 1.2f;
                }
            }
            else
            {
                Hediff newHediff = HediffMaker.MakeHediff(hediffDef, pawn);
                // A first dose starts at 1.0, and with the default decay of -1 per day set by the
                // duration updater, it falls to 0 over about 24 hours.
                newHediff.Severity = 1.0f;
                pawn.health.AddHediff(newHediff);
            }
        }

        private void ApplySobrixAlcoholNeed(Pawn pawn)
        {
            // The ?. makes the whole chain null when pawn.needs is null, so such pawns skip the
            // adjustment.
            Need_Chemical alcoholNeed = pawn.needs?.AllNeeds
                .OfType<Need_Chemical>()
                .FirstOrDefault(n => n.def.defName == "Chemical_Alcohol");
            if (alcoholNeed != null)
            {
                // Adding 1 and then clamping fills the need to its maximum of 1 from any starting
                // level.
                alcoholNeed.CurLevel += 1f;
                alcoholNeed.CurLevel = Mathf.Clamp(alcoholNeed.CurLevel, 0f, 1f); // Keep within bounds
            }
        }
    }

    // Settings class
    public class AlcoholRehabSobrixSettings : ModSettings
    {
        /// <summary>
        /// Each value is stored as a hundredth of what the window shows, so 0.04 here is 4% per
        /// hour.
        /// </summary>
        public float sobrixEffectiveness = 0.04f;
        /// <summary>
        /// 0.24 is 24 hours.
        /// </summary>
        public float duration = 0.24f;
        /// <summary>
        /// 0.04 is 4 neutroamine per recipe.
        /// </summary>
        public float recipeNeutroamineCost = 0.04f;

        public override void ExposeData()
        {
            // The third argument is the value used when the saved data lacks the key.
            Scribe_Values.Look(ref sobrixEffectiveness, "sobrixEffectiveness", 0.04f);
            Scribe_Values.Look(ref duration, "duration", 0.24f);
            Scribe_Values.Look(ref recipeNeutroamineCost, "recipeNeutroamineCost", 0.04f);
            base.ExposeData();
        }
    }

    // Mod class
    public class AlcoholRehabSobrix : Mod
    {
        private AlcoholRehabSobrixSettings settings;

        public AlcoholRehabSobrix(ModContentPack content) : base(content)
        {
            settings = GetSettings<AlcoholRehabSobrixSettings>();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listingStandard = new Listing_Standard();
            listingStandard.Begin(inRect);

            // Labels multiply by 100 and print no decimals, so the stored fraction appears as a
            // whole number.
            listingStandard.Label($"Sobrix effectiveness (Alcohol adictiveness lost) per hour: {(settings.sobrixEffectiveness * 100).ToString("F0")}%");
            settings.sobrixEffectiveness = listingStandard.Slider(settings.sobrixEffectiveness, 0.01f, 1.00f);
            listingStandard.GapLine();
            listingStandard.Label($"Sobrix duration in hours: {(settings.duration * 100).ToString("F0")}");
            // A range of 0.01 to 0.28 means 1 to 28 hours, and the 0.01 minimum keeps the divisor
            // in the duration updater at 1 or more for values set here.
            settings.duration = listingStandard.Slider(settings.duration, 0.01f, 0.28f);
            listingStandard.GapLine();
            listingStandard.Label($"Neutroamine Cost: {(settings.recipeNeutroamineCost * 100).ToString("F0")}");
            // This is 1 to 10 neutroamine, before the fourfold scaling in the recipe updater.
            settings.recipeNeutroamineCost = listingStandard.Slider(settings.recipeNeutroamineCost, 0.01f, 0.1f);
            listingStandard.GapLine();

            if (listingStandard.ButtonText("Reset to Defaults"))
            {
                // This resets only the in-memory values, and the defs change the next time
                // WriteSettings runs.
                ResetSettings();
            }

            listingStandard.End();
            base.DoSettingsWindowContents(inRect);
        }

        private void ResetSettings()
        {
            settings.sobrixEffectiveness = 0.04f;
            settings.duration = 0.24f;
            settings.recipeNeutroamineCost = 0.04f;
        }

        public override string SettingsCategory()
        {
            return "AlcoholRehabSobrix".Translate();
        }

        public override void WriteSettings()
        {
            base.WriteSettings();
            // Saving first and then re-applying pushes the new duration and cost into the loaded
            // defs without a restart.
            AlcoholRehabSobrixEffectivenessUpdater.UpdateAlcoholRehabSobrixEffectiveness();
            AlcoholRehabSobrixDurationUpdater.UpdateAlcoholRehabSobrixDuration();
            AlcoholRehabSobrixRecipeUpdater.UpdateAlcoholRehabSobrixRecipeCost();
        }
    }

    // Apply these settings when the game loads
    [StaticConstructorOnStartup]
    public static class AlcoholRehabSobrixEffectivenessUpdater
    {
        /// <summary>
        /// The attribute makes RimWorld run this once at startup, after defs are loaded.
        /// </summary>
        static AlcoholRehabSobrixEffectivenessUpdater()
        {
            UpdateAlcoholRehabSobrixEffectiveness();
        }

        public static void UpdateAlcoholRehabSobrixEffectiveness()
        {
            var settings = LoadedModManager.GetMod<AlcoholRehabSobrix>().GetSettings<AlcoholRehabSobrixSettings>();
        }
    }

    [StaticConstructorOnStartup]
    public static class AlcoholRehabSobrixDurationUpdater
    {
        static AlcoholRehabSobrixDurationUpdater()
        {
            UpdateAlcoholRehabSobrixDuration();
        }

        public static void UpdateAlcoholRehabSobrixDuration()
        {
            var settings = LoadedModManager.GetMod<AlcoholRehabSobrix>().GetSettings<AlcoholRehabSobrixSettings>();
            var hediffDef = DefDatabase<HediffDef>.GetNamed("SobrixActive");
            // If the def has no SeverityPerDay comp, the decay rate stays as defined.
            var comp = hediffDef.comps.OfType<HediffCompProperties_SeverityPerDay>().FirstOrDefault();
            if (comp != null)
            {
                // The duration is rounded to whole hours, and a severity of 1.0 is spread over
                // them, so 0.24 gives -24 / 24 = -1 per day and 0.12 gives -2 per day, reaching 0
                // in 12 hours.
                comp.severityPerDay = -24f / Mathf.Round(settings.duration * 100f); // Adjust decay rate
            }
        }
    }

    [StaticConstructorOnStartup]
    public static class AlcoholRehabSobrixRecipeUpdater
    {
        static AlcoholRehabSobrixRecipeUpdater()
        {
            UpdateAlcoholRehabSobrixRecipeCost();
        }

        public static void UpdateAlcoholRehabSobrixRecipeCost()
        {
            var settings = LoadedModManager.GetMod<AlcoholRehabSobrix>().GetSettings<AlcoholRehabSobrixSettings>();
            var sobrixDef = DefDatabase<ThingDef>.GetNamed("Sobrix");

            // Every recipe with any Sobrix product is adjusted, not only the first.
            var sobrixRecipes = DefDatabase<RecipeDef>.AllDefs
                .Where(r => r.products.Any(p => p.thingDef == sobrixDef))
                .ToList();

            foreach (var recipe in sobrixRecipes)
            {
                var neutroamineDef = DefDatabase<ThingDef>.GetNamed("Neutroamine");
                // The first ingredient whose filter accepts neutroamine is the one rewritten, and
                // recipes with none are skipped.
                var neutroamineIngredient = recipe.ingredients
                    .FirstOrDefault(ingredient => ingredient.filter.Allows(neutroamineDef));

                if (neutroamineIngredient != null)
                {
                    // Multiply the cost by 4 if the recipe creates 4 Sobrix
                    if (recipe.products.Any(p => p.count == 4))
                    {
                        // The default 0.04 gives 4 * 4 = 16, and the count check looks at any
                        // product of the recipe, not just the Sobrix one.
                        neutroamineIngredient.SetBaseCount((int)Mathf.Round(settings.recipeNeutroamineCost * 100) * 4);
                    }
                    // Since cost is a percentage, we multiply by 100 to get an integer, e.g., 5% becomes 5
                    else neutroamineIngredient.SetBaseCount((int)Mathf.Round(settings.recipeNeutroamineCost * 100));
                }
            }
        }
    }

}
