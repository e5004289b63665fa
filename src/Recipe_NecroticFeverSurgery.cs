/*
 * Implements the two emergency surgery recipes, told apart by recipe defName. Listing and
 * availability allow the early recipe below severity 0.45 and the mid recipe from 0.45 up to 0.65.
 * The recipe is offered on the disease's part, or on the core part for a whole-body case. When
 * performed, it amputates a part one or two levels above the diseased part, and a roll at a rate
 * set by the first medicine's potency decides the outcome. Success removes the disease; failure
 * moves it onto the amputated part's parent and adds 0.20 severity, capped just under lethal.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace NecroticFever
{
    // Emergency surgeries against the disease
    // Early (0-45%): debridement, removes the part one level up the parent chain
    // Mid (45-65%): amputation, removes the part two levels up the parent chain
    // Later stages have no surgery
    // On failure the disease moves to the removed part's parent and gains severity
    public class Recipe_NecroticFeverSurgery : Recipe_Surgery
    {
        /// <summary>
        /// GetSuccessChance picks one of these from the first medicine's potency: at least 1.5, at
        /// least 0.9, at least 0.6, or otherwise herbal.
        /// </summary>
        private const float ChanceHerbal = 0.30f;
        private const float ChanceRegular = 0.55f;
        private const float ChanceIndustrial = 0.75f;
        private const float ChanceGlitter = 0.95f;

        // Severity added on failure
        private const float FailureSeverityPenalty = 0.20f;

        // Disease hediff def name
        private const string HediffDefName = "NecroticFever";

        // The parts offered depend on the disease's stage

        public override IEnumerable<BodyPartRecord> GetPartsToApplyOn(Pawn pawn, RecipeDef recipe)
        {
            // Only the first disease hediff on the pawn is considered, so one part is offered at a
            // time.
            var hediff = FindHediff(pawn);
            if (hediff == null)
                yield break;

            float sev = hediff.Severity;

            // Valid per stage
            bool valid = false;
            // Any other recipe using this worker stays invalid, since valid remains false.
            if (recipe.defName == "NecroticFever_Surgery_Early")
                valid = sev >= 0.00f && sev < 0.45f;
            else if (recipe.defName == "NecroticFever_Surgery_Mid")
                valid = sev >= 0.45f && sev < 0.65f;

            if (!valid)
                yield break;

            // Always yield the Whole Body part or the lesion limb.
            if (hediff.Part != null)
                yield return hediff.Part;
            else
                yield return pawn.RaceProps.body.corePart;
        }

        // Same severity check as above
        public override bool AvailableOnNow(Thing thing, BodyPartRecord part = null)
        {
            // Uses the same bounds as GetPartsToApplyOn; a non-pawn, or a pawn without the
            // disease, makes the recipe unavailable.
            if (!(thing is Pawn pawn)) return false;
            var hediff = FindHediff(pawn);
            if (hediff == null) return false;
            float sev = hediff.Severity;

            if (recipe.defName == "NecroticFever_Surgery_Early")
                return sev >= 0.00f && sev < 0.45f;
            if (recipe.defName == "NecroticFever_Surgery_Mid")
                return sev >= 0.45f && sev < 0.65f;
            return false;
        }

        public override void ApplyOnPawn(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill)
        {
            var hediff = FindHediff(pawn);
            if (hediff == null) return;

            bool isEarlyStage = recipe.defName == "NecroticFever_Surgery_Early";

            // Chosen before the roll, so success and failure remove the same part.
            var limbToRemove = GetLimbToAmputate(pawn, hediff, isEarlyStage);

            // Example: industrial medicine gives 0.75, so a Rand.Value of 0.8 fails.
            bool success = Rand.Value < GetSuccessChance(ingredients);

            // On failure, relocate the disease off the amputated limb and onto its parent,
            // so amputating the limb doesn't cure the patient.
            if (!success)
            {
                // Migration needs a parent, the core included; a whole-body case keeps its
                // state and only gains severity in OnFailure.
                var newHome = limbToRemove?.parent;
                if (newHome != null)
                {
                    // Severity is read before removal and copied onto the new hediff, so only the
                    // part changes; the local is repointed so that OnFailure raises the migrated
                    // copy.
                    float sev = hediff.Severity;
                    pawn.health.RemoveHediff(hediff);
                    var migrated = HediffMaker.MakeHediff(hediff.def, pawn, newHome);
                    migrated.Severity = sev;
                    pawn.health.AddHediff(migrated, newHome);
                    hediff = migrated;
                }
            }

            // Remove the limb
            if (limbToRemove != null)
                AmputatePart(pawn, limbToRemove);

            if (success)
                OnSuccess(pawn, hediff, billDoer, limbToRemove, isEarlyStage);
            else
                OnFailure(pawn, hediff, billDoer, limbToRemove, isEarlyStage);
        }

        private static Hediff FindHediff(Pawn pawn)
        {
            var def = DefDatabase<HediffDef>.GetNamedSilentFail(HediffDefName);
            return def != null ? pawn.health.hediffSet.GetFirstHediffOfDef(def) : null;
        }

        private static BodyPartRecord GetLimbToAmputate(Pawn pawn, Hediff hediff, bool isEarlyStage)
        {
            // A whole-body case has no part to cut, so nothing is amputated and the outcome only
            // changes the hediff.
            var current = hediff.Part;
            if (current == null) return null;

            // Going up the limb tree
            int stepsUp = isEarlyStage ? 1 : 2;

            var target = current;
            // Climbs one step for early and two for mid, but never onto the core. For a chain P,
            // Q, R, early returns Q and mid returns R; if Q's parent is the core, mid stops at Q.
            // The target can equal the core only when the disease sits on the core itself, and
            // then the current part is returned.
            for (int i = 0; i < stepsUp; i++)
            {
                if (target.parent == null || target.parent == pawn.RaceProps.body.corePart)
                    break; // Hit the Whole Body part limit
                target = target.parent;
            }

            // If we ended up at the core, cut only the current part
            if (target == pawn.RaceProps.body.corePart)
                return current;

            return target;
        }

        private static void AmputatePart(Pawn pawn, BodyPartRecord part)
        {
            pawn.health.AddHediff(
                HediffMaker.MakeHediff(HediffDefOf.MissingBodyPart, pawn, part),
                part);
        }

        private static float GetSuccessChance(List<Thing> ingredients)
        {
            // The first medicine in the ingredients decides the chance
            foreach (var ingredient in ingredients)
            {
                // Ingredients that are not medicine are skipped; with no medicine at all, the
                // herbal 0.30 applies.
                if (ingredient.def.IsMedicine)
                {
                    // Example: a potency of 1.0 fails the 1.5 test and passes 0.9, giving 0.75.
                    float potency = ingredient.GetStatValue(StatDefOf.MedicalPotency);

                    // Glitterworld meds
                    if (potency >= 1.5f)
                        return ChanceGlitter;
                    // Industrial meds
                    if (potency >= 0.9f)
                        return ChanceIndustrial;
                    // Medicine
                    if (potency >= 0.6f)
                        return ChanceRegular;
                    // herbal med
                    return ChanceHerbal;
                }
            }
            return ChanceHerbal;
        }

        /// <summary>
        /// Removing the hediff ends the disease. The part label's first letter is capitalised
        /// because it starts a sentence, and generic wording is used when no doctor or part is
        /// known.
        /// </summary>
        private static void OnSuccess(Pawn pawn, Hediff hediff, Pawn billDoer, BodyPartRecord removedLimb, bool isEarly)
        {
            // Mitigate the disease
            pawn.health.RemoveHediff(hediff);

            string doctor = billDoer != null ? billDoer.LabelShort : "the surgeon";
            string limb = removedLimb != null ? removedLimb.Label : "the infected tissue";
            string procedure = isEarly ? "debridement" : "amputation";

            Messages.Message(
                $"The emergency {procedure} on {pawn.LabelShort} was successful. " +
                $"{char.ToUpper(limb[0]) + limb.Substring(1)} was removed and the necrotic fever has been halted. " +
                $"{doctor} saved their life.",
                pawn,
                MessageTypeDefOf.PositiveEvent,
                historical: false);
        }

        private static void OnFailure(Pawn pawn, Hediff hediff, Pawn billDoer, BodyPartRecord removedLimb, bool isEarly)
        {
            // Add to disease severity and display text for failure
            float maxSeverity = hediff.def.lethalSeverity > 0f
                ? hediff.def.lethalSeverity - 0.01f
                : 0.99f;
            // Example: severity 0.60 becomes 0.80; with lethalSeverity 1.0 the cap is 0.99, so the
            // penalty alone never reaches the lethal value. A def without a positive
            // lethalSeverity uses 0.99.
            hediff.Severity = Math.Min(hediff.Severity + FailureSeverityPenalty, maxSeverity);

            string limb = removedLimb != null ? removedLimb.Label : "the infected tissue";
            string procedure = isEarly ? "debridement" : "amputation";

            Messages.Message(
                $"The emergency {procedure} on {pawn.LabelShort} failed. " +
                $"{char.ToUpper(limb[0]) + limb.Substring(1)} was removed, but the necrosis had already spread further inward. " +
                $"The disease has accelerated.",
                pawn,
                MessageTypeDefOf.NegativeHealthEvent,
                historical: false);
        }
    }
}
