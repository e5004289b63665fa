/*
 * Shared helpers imported with using static. The static constructor walks up from the test
 * binaries to the folder holding About/About.xml, then loads the mod against the stub Core.
 * Parallel runs are disabled because the helpers change global game state, such as Find, Rand and
 * Messages.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NecroticFever.Tests
{
    public static class World
    {
        public static readonly string Root;
        public static readonly HediffDef Fever;

        static World()
        {
            Root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "About", "About.xml")))
                Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            LoadedModManager.LoadMods(Path.Combine(Root, "stubs", "Core"), Root);
            Fever = Def<HediffDef>("NecroticFever");
        }

        /// <summary>
        /// The new map replaces every other map. Letters and received messages are cleared, so each
        /// test sees only its own.
        /// </summary>
        public static Map NewMap()
        {
            var map = new Map();
            Find.Maps.Clear();
            Find.Maps.Add(map);
            Find.LetterStack.letters.Clear();
            Messages.received.Clear();
            return map;
        }

        public static Pawn NewPawn(string race = "Human") => new Pawn { def = Def<ThingDef>(race), name = "Ada" };

        public static Pawn Spawn(Map map, int x, int z, string race = "Human")
        {
            var pawn = NewPawn(race);
            map.Spawn(pawn, new IntVec3(x, z));
            return pawn;
        }

        /// <summary>
        /// Matches on customLabel. First throws if no part carries the label.
        /// </summary>
        public static BodyPartRecord Part(Pawn pawn, string label) => pawn.RaceProps.body.AllParts.First(p => p.customLabel == label);

        /// <summary>
        /// A null label makes a whole-body fever.
        /// </summary>
        public static Hediff Infect(Pawn pawn, string partLabel, float severity)
        {
            var part = partLabel == null ? null : Part(pawn, partLabel);
            var hediff = HediffMaker.MakeHediff(Fever, pawn, part);
            hediff.Severity = severity;
            pawn.health.AddHediff(hediff, part);
            return hediff;
        }

        public static Hediff FeverOf(Pawn pawn) => pawn.health.hediffSet.GetFirstHediffOfDef(Fever);

        /// <summary>
        /// Finds the comp by type name, and Single throws unless exactly one matches.
        /// </summary>
        public static HediffComp Spread(Hediff hediff) => ((HediffWithComps)hediff).comps.Single(c => c.GetType().Name == "HediffComp_NecroticSpread");

        /// <summary>
        /// Returns the lowest seed in 0–999,999 whose first Rand.Value lies in [min, max). For
        /// example, SeedFor(0f, 0.01f) yields a sure infection roll. It leaves Rand.Seed changed,
        /// so callers set it again before use.
        /// </summary>
        public static int SeedFor(float min, float max) => Enumerable.Range(0, 1000000).First(seed =>
        {
            Rand.Seed = seed;
            float value = Rand.Value;
            return value >= min && value < max;
        });

        public static void Ticks(int count)
        {
            for (int i = 0; i < count; i++)
                Find.TickManager.DoSingleTick();
        }

        /// <summary>
        /// Steps to the tick just before a multiple of 600, seeds the roll, then runs the tick that
        /// reaches the multiple. If already there, it only seeds and ticks.
        /// </summary>
        public static void TickToRoll(float min, float max)
        {
            while (Find.TickManager.TicksGame % 600 != 599)
                Find.TickManager.DoSingleTick();
            Rand.Seed = SeedFor(min, max);
            Find.TickManager.DoSingleTick();
        }

        public static T Def<T>(string defName) where T : Def => DefDatabase<T>.GetNamed(defName);
    }
}
