// Stand-in for the game: the def classes, the def database and the DefOf classes that the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;

        public virtual void ResolveReferences() { }
    }

    public static class GenDefDatabase
    {
        private static readonly Dictionary<Type, Dictionary<string, Def>> defs = new Dictionary<Type, Dictionary<string, Def>>();

        public static void Add(Type type, Def def)
        {
            if (!defs.TryGetValue(type, out var named))
                defs[type] = named = new Dictionary<string, Def>();
            named[def.defName] = def;
        }

        public static Def GetDefSilentFail(Type type, string defName) =>
            defName != null && defs.TryGetValue(type, out var named) && named.TryGetValue(defName, out var def) ? def : null;

        public static IEnumerable<Def> AllDefs => defs.Values.SelectMany(named => named.Values);
    }

    public static class DefDatabase<T> where T : Def
    {
        public static T GetNamedSilentFail(string defName) => (T)GenDefDatabase.GetDefSilentFail(typeof(T), defName);

        /// <summary>
        /// A missing name throws a KeyNotFoundException in this stub, unlike the game's
        /// DefDatabase.GetNamed, which logs an error and returns null.
        /// </summary>
        public static T GetNamed(string defName) =>
            GetNamedSilentFail(defName) ?? throw new KeyNotFoundException($"No {typeof(T).Name} named {defName}");
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public float initialSeverity = 0.5f;
        public float lethalSeverity = -1f;
        public bool tendable;
        public List<HediffStage> stages;
        public List<HediffCompProperties> comps = new List<HediffCompProperties>();
    }

    public class HediffStage
    {
        public float minSeverity;
        public string label;
    }

    public class ThingDef : Def
    {
        public RaceProperties race;
        public BuildingProperties building;
        public List<StatModifier> statBases = new List<StatModifier>();

        public bool IsMedicine => statBases.Any(s => s.stat == StatDefOf.MedicalPotency);
    }

    public class RaceProperties
    {
        public BodyDef body;
        public FleshTypeDef fleshType;

        public FleshTypeDef FleshType => fleshType;
    }

    public class BuildingProperties
    {
        public bool bed_humanlike;
    }

    public class FleshTypeDef : Def
    {
        public bool isOrganic;
    }

    public class BodyPartDef : Def { }

    public class BodyDef : Def
    {
        public BodyPartRecord corePart;
        private readonly List<BodyPartRecord> allParts = new List<BodyPartRecord>();

        public List<BodyPartRecord> AllParts => allParts;

        public override void ResolveReferences() => AddPart(corePart, null);

        private void AddPart(BodyPartRecord part, BodyPartRecord parent)
        {
            part.parent = parent;
            allParts.Add(part);
            foreach (var child in part.parts)
                AddPart(child, part);
        }
    }

    public class BodyPartRecord
    {
        public BodyPartDef def;
        public string customLabel;
        public List<BodyPartRecord> parts = new List<BodyPartRecord>();
        public BodyPartRecord parent;

        public string Label => customLabel ?? def.label;
    }

    public class RecipeDef : Def
    {
        public Type workerClass = typeof(RecipeWorker);
        public float workAmount;
        public SkillDef workSkill;
        public List<IngredientCount> ingredients = new List<IngredientCount>();
        public ThingFilter fixedIngredientFilter;
        public List<ThingDef> recipeUsers = new List<ThingDef>();
        private RecipeWorker worker;

        public RecipeWorker Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (RecipeWorker)Activator.CreateInstance(workerClass);
                    worker.recipe = this;
                }
                return worker;
            }
        }
    }

    public class IngredientCount
    {
        public ThingFilter filter;
        public float count = 1f;
    }

    public class ThingFilter
    {
        public List<string> categories = new List<string>();
    }
}

namespace RimWorld
{
    public class ThoughtDef : Def
    {
        public Type workerClass;
        public List<ThoughtStage> stages = new List<ThoughtStage>();
        private ThoughtWorker worker;

        public ThoughtWorker Worker
        {
            get
            {
                if (worker == null)
                {
                    worker = (ThoughtWorker)Activator.CreateInstance(workerClass);
                    worker.def = this;
                }
                return worker;
            }
        }
    }

    public class ThoughtStage
    {
        public string label;
        public string description;
        public float baseMoodEffect;
    }

    public class SkillDef : Def { }

    public class StatDef : Def
    {
        public float defaultBaseValue = 1f;
    }

    public class RoomStatDef : Def { }

    public class LetterDef : Def { }

    public class MessageTypeDef : Def { }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    [DefOf]
    public static class HediffDefOf
    {
        public static HediffDef MissingBodyPart;
    }

    [DefOf]
    public static class LetterDefOf
    {
        public static LetterDef ThreatBig;
    }

    [DefOf]
    public static class SkillDefOf
    {
        public static SkillDef Medicine;
    }

    [DefOf]
    public static class StatDefOf
    {
        public static StatDef MedicalPotency;
    }

    [DefOf]
    public static class RoomStatDefOf
    {
        public static RoomStatDef Cleanliness;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef NegativeHealthEvent;
        public static MessageTypeDef PositiveEvent;
    }
}
