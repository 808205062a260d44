// A stand-in for the game's pawns, hediffs and needs: only the members the mod calls, and the host's per-tick call.
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace Verse
{
    public class Thing { public ThingDef def; }
    public class Pawn : Thing { public Pawn_HealthTracker health = new Pawn_HealthTracker(); public Pawn_NeedsTracker needs; }
    public class Pawn_NeedsTracker { public List<Need> AllNeeds = new List<Need>(); }
    /// <summary>
    /// CurLevel takes any value in this stub, while the game's Need clamps it to between zero and
    /// MaxLevel.
    /// </summary>
    public class Need { public NeedDef def; public virtual float CurLevel { get; set; } }

    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;
        public virtual float Severity { get; set; }
        public virtual void Tick() { }
    }

    public class HediffWithComps : Hediff
    {
        public override void Tick()
        {
            foreach (var comp in def.comps.OfType<HediffCompProperties_SeverityPerDay>()) Severity += comp.severityPerDay / 60000f;
        }
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class Pawn_HealthTracker
    {
        public HediffSet hediffSet = new HediffSet();
        public void AddHediff(Hediff hediff) => hediffSet.hediffs.Add(hediff);

        // The host calls this once a tick.
        public void HealthTick()
        {
            foreach (var hediff in hediffSet.hediffs.ToList()) hediff.Tick();
            hediffSet.hediffs.RemoveAll(h => h.Severity <= 0);
        }
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            return hediff;
        }
    }
}

namespace RimWorld
{
    public class Need_Chemical : Need { }
    public class Hediff_Addiction : HediffWithComps { }

    public abstract class IngestionOutcomeDoer
    {
        public void DoIngestionOutcome(Pawn pawn, Thing ingested, int count) => DoIngestionOutcomeSpecial(pawn, ingested, count);
        protected abstract void DoIngestionOutcomeSpecial(Pawn pawn, Thing ingested, int ingestedCount);
    }
}
