/*
 * Surgery recipe tests and witness-thought tests. Operate makes a fresh map, which clears
 * messages, then seeds the roll and applies the recipe to the diseased part with a new unspawned
 * surgeon.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;
using static NecroticFever.Tests.World;

namespace NecroticFever.Tests
{
    public class SurgeryTests
    {
        /// <summary>
        /// Returns the offered part labels joined by commas, or an empty string if there are none.
        /// It also asserts that AvailableOnNow agrees with whether any part is offered.
        /// </summary>
        private static string Offer(Pawn pawn, string stage)
        {
            var recipe = Def<RecipeDef>("NecroticFever_Surgery_" + stage);
            var parts = recipe.Worker.GetPartsToApplyOn(pawn, recipe).Select(p => p.Label).ToList();
            Assert.Equal(parts.Any(), recipe.Worker.AvailableOnNow(pawn));
            return string.Join(",", parts);
        }

        /// <summary>
        /// The seed makes the first roll land in [min, max). Ingredients are passed in order.
        /// </summary>
        private static void Operate(Pawn patient, string stage, float min, float max, params Thing[] ingredients)
        {
            NewMap();
            Rand.Seed = SeedFor(min, max);
            Def<RecipeDef>("NecroticFever_Surgery_" + stage).Worker.ApplyOnPawn(patient, FeverOf(patient).Part, NewPawn(), ingredients.ToList(), null);
        }

        /// <summary>
        /// A thing whose def carries only a medical potency stat.
        /// </summary>
        private static Thing Potency(float potency) =>
            new Thing { def = new ThingDef { statBases = { new StatModifier { stat = StatDefOf.MedicalPotency, value = potency } } } };

        /// <summary>
        /// Labels of every MissingBodyPart hediff, joined by commas.
        /// </summary>
        private static string Missing(Pawn pawn) =>
            string.Join(",", pawn.health.hediffSet.hediffs.Where(h => h.def == HediffDefOf.MissingBodyPart).Select(h => h.Part.Label));

        [Fact]
        public void EachRecipeIsOfferedWithinItsSeverityBoundsOnTheDiseasedPartOrTheCore()
        {
            // Early is offered in [0, 0.45) and Mid in [0.45, 0.65). Neither is offered at 0.65.
            foreach (var (severity, early, mid) in new[] { (0f, "left hand", ""), (0.449f, "left hand", ""), (0.45f, "", "left hand"), (0.649f, "", "left hand"), (0.65f, "", "") })
            {
                var pawn = NewPawn();
                Infect(pawn, "left hand", severity);
                Assert.Equal((early, mid), (Offer(pawn, "Early"), Offer(pawn, "Mid")));
            }
            var wholeBody = NewPawn();
            // A whole-body case offers the torso, and an uninfected pawn gets no offer.
            Infect(wholeBody, null, 0.2f);
            Assert.Equal("torso", Offer(wholeBody, "Early"));
            Assert.Equal("", Offer(NewPawn(), "Early"));
        }

        [Fact]
        public void SuccessfulDebridementCutsOffTheHandAndEndsTheDisease()
        {
            var pawn = NewPawn();
            Infect(pawn, "left thumb", 0.3f);
            Operate(pawn, "Early", 0.7f, 0.75f, new Thing { def = Def<ThingDef>("MedicineIndustrial") });
            Assert.Null(FeverOf(pawn));
            Assert.Equal("left hand", Missing(pawn));
            var message = Assert.Single(Messages.received);
            Assert.Same(MessageTypeDefOf.PositiveEvent, message.def);
            Assert.StartsWith("The emergency debridement on Ada was successful. Left hand was removed", message.text);
        }

        [Fact]
        public void EarlyCutsOneLevelUpAndMidTwoButNeverTheCoreAndAWholeBodyCaseCutsNothing()
        {
            // Mid cuts thumb→hand→arm. From the arm it stops at the shoulder because the torso
            // above is the core. Early on a shoulder cuts the shoulder itself, and a whole-body
            // case cuts nothing.
            foreach (var (stage, diseased, cut) in new[] { ("Mid", "left thumb", "left arm"), ("Mid", "left arm", "left shoulder"), ("Early", "left shoulder", "left shoulder"), ("Mid", null, "") })
            {
                var pawn = NewPawn();
                Infect(pawn, diseased, 0.3f);
                Operate(pawn, stage, 0f, 0.01f);
                Assert.Equal(cut, Missing(pawn));
            }
        }

        [Fact]
        public void TheFirstMedicinesPotencySetsTheSuccessChance()
        {
            // The first thing has no potency and is passed over, so potency 1.5 sets 0.95. Potency
            // 0.9 gives 0.75, 0.6 gives 0.55, and 0.59 or no medicine gives 0.30.
            var cases = new[]
            {
                (0.95f, new[] { new Thing { def = new ThingDef() }, Potency(1.5f), Potency(0.9f) }),
                (0.75f, new[] { Potency(0.9f) }),
                (0.55f, new[] { Potency(0.6f) }),
                (0.30f, new[] { Potency(0.59f) }),
                (0.30f, new Thing[0]),
            };
            foreach (var (chance, ingredients) in cases)
                foreach (var success in new[] { true, false })
                {
                    var pawn = NewPawn();
                    Infect(pawn, "left thumb", 0.3f);
                    // A roll just below the chance succeeds and a roll at the chance fails.
                    Operate(pawn, "Early", success ? chance - 0.005f : chance, success ? chance : chance + 0.005f, ingredients);
                    Assert.Equal(success, FeverOf(pawn) == null);
                }
        }

        [Fact]
        public void FailureMovesTheDiseaseToTheCutPartsParentAndAddsSeverityCappedUnderLethal()
        {
            var pawn = NewPawn();
            Infect(pawn, "left thumb", 0.3f);
            // With no medicine, the chance is 0.30, so a roll in [0.5, 1) fails.
            Operate(pawn, "Early", 0.5f, 1f);
            // The hand is cut, the fever moves to its parent the arm, and severity goes from 0.3
            // to 0.5.
            Assert.Equal(("left arm", 0.5f), (FeverOf(pawn).Part.Label, FeverOf(pawn).Severity));
            var message = Assert.Single(Messages.received);
            Assert.Same(MessageTypeDefOf.NegativeHealthEvent, message.def);
            Assert.StartsWith("The emergency debridement on Ada failed. Left hand was removed", message.text);

            var nearCore = NewPawn();
            Infect(nearCore, "left hand", 0.9f);
            // Mid from the hand cuts the shoulder and moves the fever to the torso. Severity from
            // 0.9 is held at 0.99.
            Operate(nearCore, "Mid", 0.5f, 1f);
            Assert.Equal(("torso", 0.99f), (FeverOf(nearCore).Part.Label, FeverOf(nearCore).Severity));
        }
    }

    public class WitnessTests
    {
        /// <summary>
        /// Evaluates the witness thought for one pawn.
        /// </summary>
        private static ThoughtState Witness(Pawn pawn) => Def<ThoughtDef>("NecroticFeverWitness").Worker.CurrentState(pawn);

        [Fact]
        public void RoommateGetsTheThoughtAtTheHighestOtherStageUpToThree()
        {
            var map = NewMap();
            new Room(map, new IntVec3(0, 0), new IntVec3(4, 4));
            var witness = Spawn(map, 1, 1);
            Infect(witness, "left thumb", 0.9f);
            // The witness's own 0.9 fever is ignored, so a roommate at 0.2 gives stage 1. A second
            // roommate at 0.9 raises it to 3.
            Infect(Spawn(map, 2, 2), "left thumb", 0.2f);
            Assert.Equal((true, 1), (Witness(witness).Active, Witness(witness).StageIndex));
            Infect(Spawn(map, 3, 3), "left thumb", 0.9f);
            Assert.Equal(3, Witness(witness).StageIndex);
        }

        [Fact]
        public void NoThoughtWithNoOneAfflictedBehindAWallOutdoorsOrInAHugeRoom()
        {
            var map = NewMap();
            new Room(map, new IntVec3(0, 0), new IntVec3(4, 4));
            new Room(map, new IntVec3(6, 0), new IntVec3(9, 4));
            // The third room spans 41×31 cells.
            new Room(map, new IntVec3(0, 10), new IntVec3(40, 40));
            var witnesses = new[] { Spawn(map, 1, 1), Spawn(map, 50, 50), Spawn(map, 1, 11) };
            // A healthy roommate alone gives no thought.
            Spawn(map, 2, 1);
            Assert.False(Witness(witnesses[0]).Active);
            // The afflicted pawns sit in another room, beside the outdoor witness, and in the huge
            // room.
            foreach (var (x, z) in new[] { (7, 1), (51, 50), (2, 11) })
                Infect(Spawn(map, x, z), "left thumb", 0.5f);
            Assert.All(witnesses, w => Assert.False(Witness(w).Active));
        }
    }
}
