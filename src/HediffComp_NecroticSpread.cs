/*
 * Drives the disease on an infected pawn, tick by tick. When created, the comp records which side
 * of the body the infection started on. Once severity reaches 0.15 it counts down a random timer,
 * then amputates the first intact part in a queue ordered by severity tier and side; same-side
 * removals lead to a shorter next delay. It also sends a one-time letter at severity 0.82 and
 * drops blood filth at a stage-dependent interval. While the disease is tended, it rolls to infect
 * the nearest medically skilled colonist and pawns in nearby medical beds. Timers and flags are
 * saved, so a loaded game resumes mid-countdown.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace NecroticFever
{
    /// <summary>
    /// Both values are means that ScheduleNextSpread scales by a random factor between 0.5 and 1.5,
    /// and they can be set per hediff in XML.
    /// </summary>
    public class HediffCompProperties_NecroticSpread : HediffCompProperties
    {
        // Mean ticks between spread rolls at severity >= stage 1
        public float mtbTicksSameSide = 132000f; // 2.2 days
        public float mtbTicksOppSide = 264000f;  // 4.4 days

        public HediffCompProperties_NecroticSpread()
        {
            compClass = typeof(HediffComp_NecroticSpread);
        }
    }

    public class HediffComp_NecroticSpread : HediffComp
    {
        private string originPartDefName;
        /// <summary>
        /// True only when the origin part's label contains "left"; a right-side, unlabelled or
        /// whole-body origin leaves it false, which makes parts labelled "right" count as the same
        /// side.
        /// </summary>
        private bool originIsLeft;
        private int ticksUntilNextSpread;
        private int ticksUntilNextFilth;
        /// <summary>
        /// Game tick of the last infection roll; -1 means no roll yet, which keeps the debounce in
        /// TryInfectDoctor off.
        /// </summary>
        private int lastKnownTendTick = -1;
        /// <summary>
        /// Latches at severity 0.82 and is saved, so the letter is sent at most once per hediff,
        /// even across reloads.
        /// </summary>
        private bool stage4AlertFired;

        // Filth interval per stage (0 = none): stage0=none, stage1=slowest, stage4=fastest
        private static readonly int[] FilthIntervalByStage = { 0, 6000, 3000, 1500, 800 };

        public HediffCompProperties_NecroticSpread Props =>
            (HediffCompProperties_NecroticSpread)props;

        /// <summary>
        /// Runs once when the hediff is created, so the side and the first spread delay are set
        /// before CompPostTick starts counting down; the first filth check comes 6000 ticks later.
        /// </summary>
        public override void CompPostMake()
        {
            base.CompPostMake();
            RecordOrigin();
            ScheduleNextSpread(sameSide: true);
            ticksUntilNextFilth = 6000;
        }

        // Chance a caretaker catches the infection from the patient,
        // based on how clean the patient's room is.
        private static float GetDoctorInfectionChance(float cleanliness)
        {
            // Bounds are checked in rising order and the first one the value is under wins; a
            // patient with no room is passed -1, which is not below -1, so it gets the 0.12 rate.
            if (cleanliness < -1f)  return 0.20f;  // filthy
            if (cleanliness < -0.2f) return 0.12f;  // dirty
            if (cleanliness < 0.3f)  return 0.06f;  // standard room
            if (cleanliness < 0.7f)  return 0.03f;  // clean hospital
            return 0.01f;                           // pristine med lab
        }

        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);

            // Strip the hediff if the pawn is no longer organic
            var pawn = PawnOfHediff();
            // Returns at once after removal, so no spread, alert, filth or infection step runs on
            // that tick.
            if (pawn != null && !pawn.RaceProps.FleshType.isOrganic)
            {
                pawn.health.RemoveHediff(parent);
                return;
            }

            // Limb spread (from stage 1 on)
            if (parent.Severity >= 0.15f)
            {
                // The timer is frozen below 0.15, so a case started at 0.05 keeps its first
                // scheduled delay until severity climbs past that threshold.
                ticksUntilNextSpread--;
                if (ticksUntilNextSpread <= 0)
                    TrySpread();
            }

            // Alert if the patient reaches stage 4 before they can be fixed
            if (!stage4AlertFired && parent.Severity >= 0.82f)
            {
                // The flag is set before the letter is tried, so if the pawn is unspawned at that
                // moment the alert is not retried later.
                stage4AlertFired = true;
                TryFireStage4Alert(pawn);
            }

            // Filth generation
            TryGenerateFilth();

            // Doctor infection roll
            TryInfectDoctor();
        }

        public override void CompExposeData()
        {
            base.CompExposeData();
            Scribe_Values.Look(ref originPartDefName, "originPartDefName");
            Scribe_Values.Look(ref originIsLeft, "originIsLeft");
            Scribe_Values.Look(ref ticksUntilNextSpread, "ticksUntilNextSpread");
            Scribe_Values.Look(ref ticksUntilNextFilth, "ticksUntilNextFilth");
            Scribe_Values.Look(ref lastKnownTendTick, "lastKnownTendTick", -1);
            Scribe_Values.Look(ref stage4AlertFired, "stage4AlertFired");
        }

        // Record which limb we started on
        private void RecordOrigin()
        {
            // A null part means a whole-body hediff; the origin stays unset and originIsLeft stays
            // false.
            var part = parent.Part;
            if (part == null) return;
            originPartDefName = part.def.defName;
            string label = part.customLabel ?? part.def.label ?? "";
            originIsLeft = label.ToLowerInvariant().Contains("left");
        }

        // Amputate the next viable part in the spread queue
        private void TrySpread()
        {
            var pawn = PawnOfHediff();
            if (pawn == null) return;

            // Build a spread queue matching severity.
            var queue = BuildSpreadQueue(pawn, parent.Severity);

            // At most one part is removed per roll: the first entry that is not already missing,
            // which, given the queue order, is the lowest same-side tier before any opposite-side
            // one.
            foreach (var part in queue)
            {
                if (!PartIsViable(pawn, part)) continue;
                // Amputate the part
                RemovePart(pawn, part);
                ScheduleNextSpread(sameSide: !IsOppositeSide(part));
                return;
            }

            // Nothing left to remove, reschedule
            ScheduleNextSpread(sameSide: true);
        }

        // Build the ordered list of body parts to try per severity
        private List<BodyPartRecord> BuildSpreadQueue(Pawn pawn, float sev)
        {
            // Tiers are cumulative and all same-side tiers come first. Example at severity 0.5
            // with a left origin: fingers and toes matching the left side, then hands and feet
            // matching it, then right-side fingers, toes, hands and feet. Arms and legs join only
            // from 0.65.
            var queue = new List<BodyPartRecord>();
            var body = pawn.RaceProps.body;

            // Builds a severity tier for one lateral side.
            List<BodyPartRecord> TierParts(string defName, bool sameSide)
            {
                // Filters by exact defName, so parts under other defNames are never queued. A part
                // whose label has no side word passes both filters and can appear twice; this does
                // not matter, because TrySpread stops at the first removal.
                return body.AllParts
                    .Where(bp => bp.def.defName == defName && SideMatches(bp, sameSide))
                    .ToList();
            }

            // Stage 1 (0.15-0.45): fingers/toes, same side
            if (sev >= 0.15f)
            {
                queue.AddRange(TierParts("Finger", sameSide: true));
                queue.AddRange(TierParts("Toe", sameSide: true));
            }

            // Stage 2 (0.45-0.65): hands/feet, same side
            if (sev >= 0.45f)
            {
                queue.AddRange(TierParts("Hand", sameSide: true));
                queue.AddRange(TierParts("Foot", sameSide: true));
            }

            // Stage 3 (0.65-0.82): arms/legs, same side
            if (sev >= 0.65f)
            {
                queue.AddRange(TierParts("Arm", sameSide: true));
                queue.AddRange(TierParts("Leg", sameSide: true));
            }

            // opposite-side parts
            if (sev >= 0.15f)
            {
                queue.AddRange(TierParts("Finger", sameSide: false));
                queue.AddRange(TierParts("Toe", sameSide: false));
            }
            if (sev >= 0.45f)
            {
                queue.AddRange(TierParts("Hand", sameSide: false));
                queue.AddRange(TierParts("Foot", sameSide: false));
            }
            if (sev >= 0.65f)
            {
                queue.AddRange(TierParts("Arm", sameSide: false));
                queue.AddRange(TierParts("Leg", sameSide: false));
            }

            return queue;
        }

        // Uses customLabel, which is where Left/Right is stored
        private bool SideMatches(BodyPartRecord part, bool wantSameSide)
        {
            // Example: with a left origin, a part labelled "right hand" has partIsRight true and
            // partSameSide false, so it matches only the opposite-side query.
            string label = (part.customLabel ?? part.def.label ?? "").ToLowerInvariant();
            bool partIsLeft = label.Contains("left");
            bool partIsRight = label.Contains("right");
            if (!partIsLeft && !partIsRight) return true; // core

            bool partSameSide = (originIsLeft && partIsLeft) || (!originIsLeft && partIsRight);
            return wantSameSide ? partSameSide : !partSameSide;
        }

        private bool IsOppositeSide(BodyPartRecord part)
        {
            return !SideMatches(part, wantSameSide: true);
        }

        private static bool PartIsViable(Pawn pawn, BodyPartRecord part)
        {
            // Already removed (any cause) - skip
            return !pawn.health.hediffSet.PartIsMissing(part);
        }

        private static void RemovePart(Pawn pawn, BodyPartRecord part)
        {
            // Apply a MissingBodyPart hediff using the vanilla amputation path.
            pawn.health.AddHediff(
                HediffMaker.MakeHediff(HediffDefOf.MissingBodyPart, pawn, part),
                part);
        }

        // Critical alert
        private static void TryFireStage4Alert(Pawn pawn)
        {
            if (pawn == null || !pawn.Spawned) return;
            string name = pawn.LabelShort;
            Find.LetterStack.ReceiveLetter(
                "NecroticFever_Stage4_Label".Translate(name),
                "NecroticFever_Stage4_Text".Translate(name),
                LetterDefOf.ThreatBig,
                pawn);
        }

        // Doctor/caretaker infection. Every ~10s, if the patient is tended, roll for the closest doctor and nearby resting pawns.
        private void TryInfectDoctor()
        {
            // Little debounce
            if (lastKnownTendTick > 0 && Find.TickManager.TicksGame - lastKnownTendTick < 1200)
                return;
            // Together with the 1200-tick debounce, a tended patient rolls at most once per 1200
            // ticks. A roll at tick 6000 sets lastKnownTendTick; tick 6600 is skipped because 600
            // < 1200; tick 7200 rolls again.
            if (Find.TickManager.TicksGame % 600 != 0) return;
            if (!parent.IsTended()) return;

            var pawn = PawnOfHediff();
            if (pawn == null || !pawn.Spawned || pawn.Map == null) return;

            // Record tended this tick
            lastKnownTendTick = Find.TickManager.TicksGame;

            // Grab the disease def for applying to the doctor.
            var def = DefDatabase<HediffDef>.GetNamedSilentFail("NecroticFever");
            if (def == null) return;

            // Check the patient's room cleanliness to determine infection chance.
            var room = pawn.GetRoom(RegionType.Set_All);
            float roomCleanliness = room != null ? room.GetStat(RoomStatDefOf.Cleanliness) : -1f;

            // Find the closest doctor in range.
            Pawn closestDoctor = null;
            float closestDist = float.MaxValue;

            // Candidates are free spawned colonists without the disease, with Medicine above 0,
            // within 4 cells and in line of sight. Only the nearest gets a roll; on a tie the
            // first one found is kept.
            foreach (var doctor in pawn.Map.mapPawns.FreeColonistsSpawned)
            {
                if (doctor == pawn || doctor.Dead || !doctor.Spawned) continue;
                if (doctor.health.hediffSet.HasHediff(def)) continue;

                // Doctors only
                if (doctor.skills == null || doctor.skills.GetSkill(SkillDefOf.Medicine).Level <= 0) continue;

                // Distance check
                float dist = doctor.Position.DistanceTo(pawn.Position);
                if (dist > 4f) continue;

                // Line of sight check
                if (!GenSight.LineOfSight(doctor.Position, pawn.Position, pawn.Map)) continue;

                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestDoctor = doctor;
                }
            }

            if (closestDoctor != null && Rand.Chance(GetDoctorInfectionChance(roomCleanliness)))
                InfectPawn(closestDoctor, pawn, def, "while treating");

            // Second roll for anyone resting nearby.
            float restingChance = GetDoctorInfectionChance(roomCleanliness) * 0.4f;

            // Any spawned pawn, colonist or not, qualifies if it lies in a humanlike medical bed
            // within 4 cells with line of sight. Each gets its own roll at 0.4 times the room
            // rate, e.g. 0.024 at cleanliness 0. The nearest doctor is skipped here even if its
            // own roll failed.
            foreach (var resting in pawn.Map.mapPawns.AllPawnsSpawned)
            {
                if (resting == pawn || resting == closestDoctor || resting.Dead || !resting.Spawned) continue;
                if (resting.health.hediffSet.HasHediff(def)) continue;

                // Must be lying down
                if (!resting.InBed()) continue;

                // Must be in a medical bed
                var bed = resting.CurrentBed();
                if (bed == null || !bed.def.building.bed_humanlike || !bed.Medical) continue;

                // Must be close to the patient
                float dist = resting.Position.DistanceTo(pawn.Position);
                if (dist > 4f) continue;

                // Guarantee line of sight
                if (!GenSight.LineOfSight(resting.Position, pawn.Position, pawn.Map)) continue;

                if (Rand.Chance(restingChance))
                    InfectPawn(resting, pawn, def, "while recovering nearby");
            }
        }

        /// <summary>
        /// A target that is not organic, or has no intact finger or toe, is left untouched and no
        /// message is sent.
        /// </summary>
        private static void InfectPawn(Pawn target, Pawn source, HediffDef necroticDef, string circumstance)
        {
            // Pawn must be organic
            if (!target.RaceProps.FleshType.isOrganic) return;

            // Check pawn has fingers or toes
            var digit = GetRandomDigit(target);
            if (digit == null) return;

            // Apply at a tiny positive severity so we can work with it.
            var hediff = HediffMaker.MakeHediff(necroticDef, target, digit);
            // 0.05 is below the 0.15 spread threshold, so the new case removes no parts until its
            // severity rises.
            hediff.Severity = 0.05f;
            target.health.AddHediff(hediff, digit);

            Messages.Message(
                target.LabelShort + " has contracted necrotic fever " + circumstance + " " + source.LabelShort + ". " +
                "The infection has taken hold in their " + digit.Label + ".",
                target,
                MessageTypeDefOf.NegativeHealthEvent,
                historical: false);
        }

        private static BodyPartRecord GetRandomDigit(Pawn pawn)
        {
            var digits = new List<BodyPartRecord>();
            foreach (var part in pawn.RaceProps.body.AllParts)
            {
                if (part.def.defName == "Finger" || part.def.defName == "Toe")
                {
                    if (!pawn.health.hediffSet.PartIsMissing(part))
                        digits.Add(part);
                }
            }
            // Null when the body has no intact finger or toe left, which makes InfectPawn bail
            // out.
            return digits.Count > 0 ? digits.RandomElement() : null;
        }

        // Stage-scaled filth generation while stage >= 1.
        private void TryGenerateFilth()
        {
            // Counts down every tick whatever the severity; the stage only matters once the timer
            // reaches zero.
            ticksUntilNextFilth--;
            if (ticksUntilNextFilth > 0) return;

            var pawn = PawnOfHediff();
            if (pawn == null || !pawn.Spawned || pawn.Map == null)
            {
                ticksUntilNextFilth = 6000;
                return;
            }

            int stage = parent.CurStageIndex; // 0-based
            if (stage < 0 || stage >= FilthIntervalByStage.Length) { ticksUntilNextFilth = 6000; return; }

            // Stage 0 has a zero interval, so it makes no filth and rechecks every 3000 ticks
            // until the stage advances.
            int interval = FilthIntervalByStage[stage];
            if (interval <= 0) { ticksUntilNextFilth = 3000; return; }

            // Each spawn picks insect blood with probability 0.6 and ordinary blood otherwise. A
            // missing def skips the spawn, but the timer still resets; e.g. at stage 2 (interval
            // 3000) the next spawn comes 2400 to 3600 ticks later.
            const float insectBloodChance = 0.6f;
            var filthToSpawn = DefDatabase<ThingDef>.GetNamedSilentFail(
                Rand.Value < insectBloodChance ? "Filth_InsectBlood" : "Filth_Blood");

            if (filthToSpawn != null)
                FilthMaker.TryMakeFilth(pawn.Position, pawn.Map, filthToSpawn);

            // Schedule next spawn
            ticksUntilNextFilth = (int)(interval * Rand.Range(0.8f, 1.2f));
        }

        private void ScheduleNextSpread(bool sameSide)
        {
            float mtb = sameSide
                ? Props.mtbTicksSameSide
                : Props.mtbTicksOppSide;
            // Example: a same-side mean of 132000 gives 66000 to 198000 ticks; an opposite-side
            // mean of 264000 gives 132000 to 396000.
            ticksUntilNextSpread = (int)(mtb * Rand.Range(0.5f, 1.5f));
        }

        private Pawn PawnOfHediff() => parent?.pawn;
    }
}
