// A stand-in for the game's defs and its XML def loader: only the members the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;

namespace Verse
{
    public class Def { public string defName; }
    public class NeedDef : Def { }
    public class HediffCompProperties { }
    public class HediffCompProperties_SeverityPerDay : HediffCompProperties { public float severityPerDay; }
    public class IngestibleProperties { public List<IngestionOutcomeDoer> outcomeDoers; }
    public class ThingDef : Def { public IngestibleProperties ingestible; }
    public class ThingFilter { public List<ThingDef> thingDefs = new List<ThingDef>(); public bool Allows(ThingDef def) => thingDefs.Contains(def); }
    public class ThingDefCountClass { public ThingDef thingDef; public int count; }
    public class RecipeDef : Def { public List<IngredientCount> ingredients; public List<ThingDefCountClass> products; }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public List<HediffCompProperties> comps = new List<HediffCompProperties>();
        public static HediffDef Named(string defName) => DefDatabase<HediffDef>.GetNamed(defName);
    }

    public class IngredientCount
    {
        public ThingFilter filter;
        private float count;
        public void SetBaseCount(float count) => this.count = count;
        public float GetBaseCount() => count;
    }

    public static class DefDatabase<T> where T : Def
    {
        public static IEnumerable<T> AllDefs => DefLoader.defs.OfType<T>();
        /// <summary>
        /// A name that is not loaded throws from First in this stub, while the game's GetNamed logs
        /// an error and returns null.
        /// </summary>
        public static T GetNamed(string defName) => AllDefs.First(d => d.defName == defName);
    }

    // Reads the game's XML def format by reflection. Every def is created before any is filled,
    // so a reference by defName finds its def wherever it stands.
    public static class DefLoader
    {
        internal static readonly List<Def> defs = new List<Def>();
        internal static Assembly[] assemblies;

        public static void Load(IEnumerable<XDocument> docs)
        {
            var read = docs.SelectMany(doc => doc.Root.Elements()).Select(e => (def: (Def)Activator.CreateInstance(FindType(e.Name.LocalName)), e)).ToList();
            foreach (var (def, e) in read) { def.defName = e.Element("defName").Value; defs.Add(def); }
            foreach (var (def, e) in read) Fill(def, e);
        }

        static Type FindType(string name) => assemblies.SelectMany(a => a.GetTypes()).First(t => t.FullName == name || t.Name == name);

        static Def Named(string defName, Type type) => defs.First(d => d.defName == defName && type.IsInstanceOfType(d));

        static void Fill(object obj, XElement e)
        {
            foreach (var child in e.Elements())
            {
                var field = obj.GetType().GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // An XML element with no matching field is skipped silently here, while the game's
                // loader reports it as an XML error.
                field?.SetValue(obj, Read(child, field.FieldType));
            }
        }

        static object Read(XElement e, Type type)
        {
            if (type == typeof(Type)) return FindType(e.Value);
            if (typeof(Def).IsAssignableFrom(type)) return Named(e.Value, type);
            if (type == typeof(ThingDefCountClass)) return new ThingDefCountClass { thingDef = (ThingDef)Named(e.Name.LocalName, typeof(ThingDef)), count = int.Parse(e.Value) };
            if (type == typeof(string) || type.IsPrimitive) return Convert.ChangeType(e.Value, type, CultureInfo.InvariantCulture);
            if (typeof(IList).IsAssignableFrom(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var li in e.Elements()) list.Add(Read(li, type.GetGenericArguments()[0]));
                return list;
            }
            var obj = Activator.CreateInstance(e.Attribute("Class") is XAttribute c ? FindType(c.Value) : type);
            Fill(obj, e);
            return obj;
        }
    }
}
