// Stand-in for the game: hediffs with severity, stages and comps, the host comps for tending and
// severity growth, and a pawn's health.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class Hediff
    {
        public HediffDef def;
        public Pawn pawn;

        public BodyPartRecord Part { get; set; }
        /// <summary>
        /// This stub only stores the number, unlike the game's Hediff. The game clamps severity to
        /// the def's bounds, kills the pawn on reaching lethal severity and removes the hediff once
        /// severity falls to zero.
        /// </summary>
        public virtual float Severity { get; set; }

        public int CurStageIndex
        {
            get
            {
                int index = 0;
                for (int i = 0; def.stages != null && i < def.stages.Count; i++)
                    if (Severity >= def.stages[i].minSeverity) index = i;
                return index;
            }
        }

        public virtual TextureAndColor StateIcon => TextureAndColor.None;

        public virtual void PostMake() { }
        public virtual void PostTick() { }
        public virtual void Tended(float quality) { }

        public virtual void ExposeData()
        {
            var parts = pawn.RaceProps.body.AllParts;
            string defName = def.defName;
            int partIndex = parts.IndexOf(Part);
            float severity = Severity;
            Scribe_Values.Look(ref defName, "def");
            Scribe_Values.Look(ref partIndex, "part", -1);
            Scribe_Values.Look(ref severity, "severity");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                Part = partIndex < 0 ? null : parts[partIndex];
                Severity = severity;
            }
        }
    }

    public class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();

        private void InitializeComps()
        {
            comps = def.comps.Select(props =>
            {
                var comp = (HediffComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                return comp;
            }).ToList();
        }

        public override void PostMake()
        {
            InitializeComps();
            foreach (var comp in comps)
                comp.CompPostMake();
        }

        public override void PostTick()
        {
            float severityAdjustment = 0f;
            foreach (var comp in comps)
                comp.CompPostTick(ref severityAdjustment);
            Severity += severityAdjustment;
        }

        public override void Tended(float quality)
        {
            foreach (var comp in comps)
                comp.CompTended(quality);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                InitializeComps();
            foreach (var comp in comps)
                comp.CompExposeData();
        }
    }

    public class HediffCompProperties
    {
        public Type compClass = typeof(HediffComp);
    }

    public class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;

        public virtual void CompPostMake() { }
        public virtual void CompPostTick(ref float severityAdjustment) { }
        public virtual void CompTended(float quality) { }
        public virtual void CompExposeData() { }
    }

    public class HediffCompProperties_TendDuration : HediffCompProperties
    {
        public float baseTendDurationHours = 12f;

        public HediffCompProperties_TendDuration()
        {
            compClass = typeof(HediffComp_TendDuration);
        }
    }

    public class HediffComp_TendDuration : HediffComp
    {
        private int tendTicksLeft;

        public bool IsTended => tendTicksLeft > 0;

        /// <summary>
        /// The quality argument is ignored in this stub, while the game's comp keeps it as the tend
        /// quality. The duration is the def's hours times 2500 ticks per hour, so 12 hours gives
        /// 30000 ticks.
        /// </summary>
        public override void CompTended(float quality) =>
            tendTicksLeft = (int)(((HediffCompProperties_TendDuration)props).baseTendDurationHours * 2500);

        public override void CompPostTick(ref float severityAdjustment)
        {
            if (tendTicksLeft > 0) tendTicksLeft--;
        }

        public override void CompExposeData() => Scribe_Values.Look(ref tendTicksLeft, "tendTicksLeft");
    }

    public class HediffCompProperties_SeverityPerDay : HediffCompProperties
    {
        public float severityPerDay;

        public HediffCompProperties_SeverityPerDay()
        {
            compClass = typeof(HediffComp_SeverityPerDay);
        }
    }

    public class HediffComp_SeverityPerDay : HediffComp
    {
        /// <summary>
        /// This adds severityPerDay / 60000 on every tick, so one 60000-tick day adds exactly
        /// severityPerDay. The game instead applies the change in steps every 200 ticks.
        /// </summary>
        public override void CompPostTick(ref float severityAdjustment) =>
            severityAdjustment += ((HediffCompProperties_SeverityPerDay)props).severityPerDay / 60000f;
    }

    public static class HediffUtility
    {
        public static bool IsTended(this Hediff hediff) =>
            hediff is HediffWithComps withComps && withComps.comps.OfType<HediffComp_TendDuration>().Any(c => c.IsTended);
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Part = partRecord;
            hediff.Severity = def.initialSeverity;
            hediff.PostMake();
            return hediff;
        }
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);

        public bool HasHediff(HediffDef def) => GetFirstHediffOfDef(def) != null;

        public bool PartIsMissing(BodyPartRecord part)
        {
            for (var p = part; p != null; p = p.parent)
                if (hediffs.Any(h => h.def == HediffDefOf.MissingBodyPart && h.Part == p))
                    return true;
            return false;
        }
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public HediffSet hediffSet = new HediffSet();

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        /// <summary>
        /// This stub appends the hediff as given, unlike the game, which merges it into a matching
        /// hediff already on the pawn where it can and runs its post-add step.
        /// </summary>
        public void AddHediff(Hediff hediff, BodyPartRecord part = null)
        {
            if (part != null) hediff.Part = part;
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);

        public void HealthTick()
        {
            foreach (var hediff in hediffSet.hediffs.ToList())
                hediff.PostTick();
        }

        public void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                foreach (var hediff in hediffSet.hediffs)
                    Scribe.InNode(Scribe.AddNode("hediff"), hediff.ExposeData);
                return;
            }
            hediffSet.hediffs.Clear();
            foreach (var node in Scribe.curNode.Elements("hediff").ToList())
            {
                var def = DefDatabase<HediffDef>.GetNamed((string)node.Element("def"));
                var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
                hediff.def = def;
                hediff.pawn = pawn;
                Scribe.InNode(node, hediff.ExposeData);
                hediffSet.hediffs.Add(hediff);
            }
        }
    }

    public struct TextureAndColor
    {
        public readonly Texture2D Texture;
        public readonly Color Color;

        public TextureAndColor(Texture2D texture, Color color)
        {
            Texture = texture;
            Color = color;
        }

        public static TextureAndColor None => new TextureAndColor(null, Color.white);
    }
}
