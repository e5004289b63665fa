// Stand-in for the game: things and pawns on a map with rooms, walls and line of sight, the tick
// counter, letters, messages, filth, random numbers, and the recipe and thought workers' bases.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace Verse
{
    public class Thing
    {
        public ThingDef def;

        public IntVec3 Position { get; set; }
        public Map Map { get; set; }
        public bool Spawned => Map != null;
    }

    public class Pawn : Thing
    {
        public string name;
        public Pawn_HealthTracker health;
        public Pawn_SkillTracker skills = new Pawn_SkillTracker();
        public Building_Bed bed;

        public Pawn()
        {
            health = new Pawn_HealthTracker(this);
        }

        public bool Dead { get; set; }
        public bool IsColonist { get; set; }
        public RaceProperties RaceProps => def.race;
        public string LabelShort => name;

        public bool InBed() => bed != null;
        public Building_Bed CurrentBed() => bed;
    }

    public class Building_Bed : Thing
    {
        public bool Medical { get; set; }
    }

    public class Pawn_SkillTracker
    {
        private readonly Dictionary<SkillDef, SkillRecord> skills = new Dictionary<SkillDef, SkillRecord>();

        public SkillRecord GetSkill(SkillDef def)
        {
            if (!skills.TryGetValue(def, out var record))
                skills[def] = record = new SkillRecord();
            return record;
        }
    }

    public class SkillRecord
    {
        public int Level { get; set; }
    }

    public struct IntVec3
    {
        public int x, z;

        public IntVec3(int x, int z)
        {
            this.x = x;
            this.z = z;
        }

        public float DistanceTo(IntVec3 other) => (float)Math.Sqrt((x - other.x) * (x - other.x) + (z - other.z) * (z - other.z));

        public override string ToString() => $"({x}, {z})";
    }

    public class Map
    {
        public MapPawns mapPawns = new MapPawns();
        public List<Room> rooms = new List<Room>();
        public HashSet<IntVec3> walls = new HashSet<IntVec3>();
        public List<(IntVec3 cell, ThingDef def)> filth = new List<(IntVec3, ThingDef)>();

        public void Spawn(Thing thing, IntVec3 cell)
        {
            thing.Map = this;
            thing.Position = cell;
            if (thing is Pawn pawn)
                mapPawns.AllPawnsSpawned.Add(pawn);
        }
    }

    public class MapPawns
    {
        public List<Pawn> AllPawnsSpawned = new List<Pawn>();

        public List<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(p => p.IsColonist).ToList();
    }

    public enum RegionType { Set_All }

    public class Room
    {
        public readonly Map Map;
        public Dictionary<RoomStatDef, float> stats = new Dictionary<RoomStatDef, float>();
        private readonly IntVec3 min, max;

        public Room(Map map, IntVec3 min, IntVec3 max)
        {
            Map = map;
            this.min = min;
            this.max = max;
            map.rooms.Add(this);
            for (int x = min.x - 1; x <= max.x + 1; x++)
                for (int z = min.z - 1; z <= max.z + 1; z++)
                    if (!Contains(new IntVec3(x, z))) map.walls.Add(new IntVec3(x, z));
        }

        public bool Contains(IntVec3 c) => c.x >= min.x && c.x <= max.x && c.z >= min.z && c.z <= max.z;
        public bool IsHuge => (max.x - min.x + 1) * (max.z - min.z + 1) > 1000;
        /// <summary>
        /// This gives whatever was stored in stats, or 0 when nothing was set, unlike the game,
        /// which computes room stats from the room's contents.
        /// </summary>
        public float GetStat(RoomStatDef def) => stats.TryGetValue(def, out var value) ? value : 0f;
    }

    public static class GridsUtility
    {
        /// <summary>
        /// allowedRegionTypes is ignored here and the first room whose rectangle holds the cell is
        /// taken. The game instead finds the room through the cell's region, limited to the allowed
        /// region types.
        /// </summary>
        public static Room GetRoom(this Thing thing, RegionType allowedRegionTypes) =>
            thing.Map?.rooms.FirstOrDefault(r => r.Contains(thing.Position));
    }

    public static class GenSight
    {
        public static bool LineOfSight(IntVec3 start, IntVec3 end, Map map)
        {
            int steps = Math.Max(Math.Abs(end.x - start.x), Math.Abs(end.z - start.z));
            for (int i = 1; i < steps; i++)
            {
                var cell = new IntVec3(
                    start.x + (int)Math.Round((end.x - start.x) * (double)i / steps),
                    start.z + (int)Math.Round((end.z - start.z) * (double)i / steps));
                if (map.walls.Contains(cell)) return false;
            }
            return true;
        }
    }

    public static class Find
    {
        public static TickManager TickManager { get; } = new TickManager();
        public static LetterStack LetterStack { get; } = new LetterStack();
        public static List<Map> Maps { get; } = new List<Map>();
    }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        public void DoSingleTick()
        {
            TicksGame++;
            foreach (var map in Find.Maps)
                foreach (var pawn in map.mapPawns.AllPawnsSpawned.ToList())
                    pawn.health.HealthTick();
        }
    }

    public class LetterStack
    {
        public List<(string label, string text, LetterDef def, Thing target)> letters = new List<(string, string, LetterDef, Thing)>();

        public void ReceiveLetter(string label, string text, LetterDef textLetterDef, Thing lookTargets)
        {
            letters.Add((label, text, textLetterDef, lookTargets));
            // The letter is only recorded and printed to the console, unlike the game, which shows
            // it on screen.
            Console.WriteLine($"Letter [{textLetterDef.defName}] {label}: {text}");
        }
    }

    public static class Messages
    {
        public static List<(string text, MessageTypeDef def)> received = new List<(string, MessageTypeDef)>();

        public static void Message(string text, Thing lookTargets, MessageTypeDef def, bool historical = true)
        {
            received.Add((text, def));
            // The message is only recorded and printed, and historical is ignored, unlike the
            // game, which shows it on screen.
            Console.WriteLine($"Message [{def.defName}] {text}");
        }
    }

    public static class FilthMaker
    {
        public static bool TryMakeFilth(IntVec3 c, Map map, ThingDef filthDef)
        {
            map.filth.Add((c, filthDef));
            Console.WriteLine($"Filth {filthDef.defName} at {c}");
            // This always reports success, unlike the game, which returns false when no filth can
            // be placed at the cell.
            return true;
        }
    }

    public static class Rand
    {
        private static Random random = new Random();

        public static int Seed
        {
            set => random = new Random(value);
        }

        public static float Value => (float)random.NextDouble();
        public static bool Chance(float chance) => Value < chance;
        public static float Range(float min, float max) => min + (max - min) * Value;

        public static T RandomElement<T>(this IList<T> list) => list[random.Next(list.Count)];
    }

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public static class StatExtension
    {
        /// <summary>
        /// This reads only the def's base value, or the stat's default, unlike the game, whose stat
        /// workers also apply factors and offsets.
        /// </summary>
        public static float GetStatValue(this Thing thing, StatDef stat) =>
            thing.def.statBases.FirstOrDefault(s => s.stat == stat)?.value ?? stat.defaultBaseValue;
    }

    public class RecipeWorker
    {
        public RecipeDef recipe;

        public virtual IEnumerable<BodyPartRecord> GetPartsToApplyOn(Pawn pawn, RecipeDef recipe) => Enumerable.Empty<BodyPartRecord>();
        public virtual bool AvailableOnNow(Thing thing, BodyPartRecord part = null) => true;
        public virtual void ApplyOnPawn(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill) { }
    }

    public class Bill { }
}

namespace RimWorld
{
    /// <summary>
    /// Empty in this stub, while the game's Recipe_Surgery adds surgery helpers such as the failure
    /// check.
    /// </summary>
    public class Recipe_Surgery : RecipeWorker { }

    public abstract class ThoughtWorker
    {
        public ThoughtDef def;

        public ThoughtState CurrentState(Pawn p) => CurrentStateInternal(p);
        protected abstract ThoughtState CurrentStateInternal(Pawn p);
    }

    public struct ThoughtState
    {
        public bool Active;
        public int StageIndex;

        public static ThoughtState Inactive => new ThoughtState();
        public static ThoughtState ActiveAtStage(int stageIndex) => new ThoughtState { Active = true, StageIndex = stageIndex };
    }
}
