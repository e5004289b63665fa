/*
 * Tests for the fever hediff. Each test infects pawns at chosen severities, then either runs game
 * ticks or calls the spread comp's tick directly. It checks which parts are removed and when,
 * where filth lands, letters and messages, infection of nearby pawns, the save output, and the
 * status icon. Rand.Seed is set just before the tick that should roll, which forces the outcome
 * into a known range. Shared game state is reset through World.NewMap, and the def's spread delays
 * are put back by WithSpreadDelays.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;
using static NecroticFever.Tests.World;

namespace NecroticFever.Tests
{
    public class DiseaseTests
    {
        /// <summary>
        /// Properties of the def's last comp, held as dynamic so the delay fields can be read and
        /// written by name. The object is shared by every test, so any change must be undone
        /// afterwards.
        /// </summary>
        private static readonly dynamic SpreadProps = Fever.comps.Last();

        /// <summary>
        /// Ticks the spread comp directly, with no map or tick manager, until count additions are
        /// seen or maxTicks runs out. Each time the hediff list grows, it records the newest
        /// hediff's part label and the ticks since the previous growth. For example, growth at
        /// ticks 900 and 2000 gives gaps 900 and 1100.
        /// </summary>
        private static List<(string part, int ticks)> Removals(Hediff fever, int count, int maxTicks)
        {
            var comp = Spread(fever);
            var hediffs = fever.pawn.health.hediffSet.hediffs;
            var removed = new List<(string, int)>();
            // Passed by ref on every call and never read here.
            float severityAdjustment = 0f;
            for (int tick = 1, last = 0; tick <= maxTicks && removed.Count < count; tick++)
            {
                int before = hediffs.Count;
                comp.CompPostTick(ref severityAdjustment);
                if (hediffs.Count > before)
                {
                    removed.Add((hediffs.Last().Part.Label, tick - last));
                    last = tick;
                }
            }
            return removed;
        }

        /// <summary>
        /// Applies both delays, runs the test, and restores the old values in finally. A failing
        /// assertion therefore cannot leave altered delays for later tests.
        /// </summary>
        private static void WithSpreadDelays(float sameSide, float oppSide, System.Action run)
        {
            float oldSame = SpreadProps.mtbTicksSameSide, oldOpp = SpreadProps.mtbTicksOppSide;
            SpreadProps.mtbTicksSameSide = sameSide;
            SpreadProps.mtbTicksOppSide = oppSide;
            try { run(); }
            finally { (SpreadProps.mtbTicksSameSide, SpreadProps.mtbTicksOppSide) = (oldSame, oldOpp); }
        }

        /// <summary>
        /// The same-side delay is 1000 and the opposite-side delay is 100000.
        /// </summary>
        [Fact]
        public void SpreadRemovesTheQueueByTierAndSideWithTheDelayOfTheRemovedSide() => WithSpreadDelays(1000f, 100000f, () =>
        {
            var fever = Infect(NewPawn(), "left thumb", 0.5f);
            // Thirteen removals are asked for but only twelve are expected, so nothing past the
            // feet may be taken within 1,200,000 ticks at severity 0.5.
            var removed = Removals(fever, 13, 1200000);
            Assert.Equal(new[]
            {
                "left thumb", "left index finger", "left big toe", "left little toe", "left hand", "left foot",
                "right thumb", "right index finger", "right big toe", "right little toe", "right hand", "right foot",
            }, removed.Select(r => r.part));
            // The first seven gaps, including the one before the right thumb, follow the 1000
            // delay. That gap comes after the left foot was removed, so the delay follows the side
            // of the part just removed.
            Assert.All(removed.Take(7), r => Assert.InRange(r.ticks, 500, 1500));
            // After the first right-side removal, every gap follows the 100000 delay.
            Assert.All(removed.Skip(7), r => Assert.InRange(r.ticks, 50000, 150000));
        });

        [Fact]
        public void SpreadTimerIsFrozenBelowStageOneAndArmsAndLegsJoinFromStageThree() => WithSpreadDelays(1000f, 100000f, () =>
        {
            // Severity 0.1 is below stage one.
            var fever = Infect(NewPawn(), "left thumb", 0.1f);
            // A timer drawn from this huge delay during the frozen window would likely push the
            // first removal below past the 12,000-tick limit.
            SpreadProps.mtbTicksSameSide = 1000000f;
            Assert.Empty(Removals(fever, 1, 5000));
            SpreadProps.mtbTicksSameSide = 1000f;
            fever.Severity = 0.7f;
            // At 0.7 the arm and leg join after the hands and feet.
            Assert.Equal(
                new[] { "left thumb", "left index finger", "left big toe", "left little toe", "left hand", "left foot", "left arm", "left leg" },
                Removals(fever, 8, 12000).Select(r => r.part));
        });

        /// <summary>
        /// The mechanoid's severity of 0.9 is above the 0.82 that raises the stage-four letter for
        /// a human pawn in the next test. No letter proves that nothing else ran.
        /// </summary>
        [Fact]
        public void NonOrganicPawnLosesTheDiseaseOnItsNextTickAndNothingElseRuns()
        {
            var map = NewMap();
            var mech = Spawn(map, 1, 1, "Mechanoid");
            Infect(mech, "left thumb", 0.9f);
            Ticks(1);
            Assert.Null(FeverOf(mech));
            Assert.Empty(Find.LetterStack.letters);
        }

        [Fact]
        public void StageFourLetterNamesThePawnOnceAndNotAgainAfterALoad()
        {
            var map = NewMap();
            var pawn = Spawn(map, 1, 1);
            Infect(pawn, "left thumb", 0.81f);
            // At 0.81 one tick raises no letter, which bounds the threshold from below.
            Ticks(1);
            Assert.Empty(Find.LetterStack.letters);
            FeverOf(pawn).Severity = 0.82f;
            Ticks(2);
            var letter = Assert.Single(Find.LetterStack.letters);
            Assert.Same(LetterDefOf.ThreatBig, letter.def);
            Assert.Contains("Ada", letter.label);
            Assert.Contains("Ada", letter.text);
            var file = Path.GetTempFileName();
            // The round trip through a file must keep the fired flag, or the tick after loading
            // would raise a second letter.
            Scribe.SaveToFile(file, pawn.health.ExposeData);
            Scribe.LoadFromFile(file, pawn.health.ExposeData);
            Ticks(1);
            Assert.Single(Find.LetterStack.letters);
        }

        [Fact]
        public void FilthFallsAtTheStageIntervalAndNoneAtStageZero()
        {
            var map = NewMap();
            var patient = Spawn(map, 2, 2);
            Infect(patient, "left thumb", 0.5f);
            Infect(Spawn(map, 5, 5), "left thumb", 0.05f);
            // No filth falls during the first 5999 ticks.
            Ticks(5999);
            Assert.Empty(map.filth);
            // The roll on tick 6000 is forced into [0, 0.6), which yields insect blood on the
            // patient's cell.
            Rand.Seed = SeedFor(0f, 0.6f);
            Ticks(1);
            Assert.Equal((patient.Position, "Filth_InsectBlood"), (map.filth[0].cell, map.filth[0].def.defName));
            Ticks(2399);
            Assert.Single(map.filth);
            // Each remaining tick is reseeded into [0.6, 1) because other draws move the random
            // state. Reseeding makes whichever tick drops the second filth roll the blood type.
            int seed = SeedFor(0.6f, 1f);
            // The loop covers ticks 8400 to 9600, so the next drop must come between 2400 and 3600
            // ticks after the first.
            for (int i = 0; i < 1201 && map.filth.Count == 1; i++)
            {
                Rand.Seed = seed;
                Ticks(1);
            }
            Assert.Equal(2, map.filth.Count);
            Assert.Equal((patient.Position, "Filth_Blood"), (map.filth[1].cell, map.filth[1].def.defName));
            // The stage-zero pawn at (5,5) has been present all along and never drops filth.
            Ticks(3600);
            Assert.DoesNotContain(map.filth, f => f.cell.Equals(new IntVec3(5, 5)));
        }

        /// <summary>
        /// Builds a 10×10 room with the given cleanliness and a patient at (1,1). The patient
        /// carries a stage-zero fever tended at quality 1.
        /// </summary>
        private static (Map map, Pawn patient) Ward(float cleanliness)
        {
            var map = NewMap();
            new Room(map, new IntVec3(0, 0), new IntVec3(9, 9)).stats[RoomStatDefOf.Cleanliness] = cleanliness;
            var patient = Spawn(map, 1, 1);
            Infect(patient, "left thumb", 0.05f).Tended(1f);
            return (map, patient);
        }

        /// <summary>
        /// Named Bo so messages can be told apart from the patient Ada. A level-0 medic stands in
        /// as a non-medic in a later test.
        /// </summary>
        private static Pawn Medic(Map map, int x, int z, int level = 5)
        {
            var medic = Spawn(map, x, z);
            medic.name = "Bo";
            medic.IsColonist = true;
            medic.skills.GetSkill(SkillDefOf.Medicine).Level = level;
            return medic;
        }

        private static Pawn InMedicalBed(Map map, int x, int z)
        {
            var resting = Spawn(map, x, z);
            resting.bed = new Building_Bed { def = Def<ThingDef>("Bed"), Medical = true };
            return resting;
        }

        [Fact]
        public void TendedDiseaseInfectsTheMedicAndPawnsInMedicalBedsAtTheirRates()
        {
            // With cleanliness 0, a roll in [0.055, 0.06) infects the medic.
            var (map, patient) = Ward(0f);
            var medic = Medic(map, 3, 1);
            TickToRoll(0.055f, 0.06f);
            var caught = FeverOf(medic);
            // The caught fever starts at 0.05 on a finger or toe.
            Assert.Equal(0.05f, caught.Severity, 4);
            Assert.Contains(caught.Part.def.defName, new[] { "Finger", "Toe" });
            Assert.Contains(Messages.received, m => m.def == MessageTypeDefOf.NegativeHealthEvent && m.text.StartsWith("Bo has contracted"));

            // A roll of 0.02 infects a pawn in a medical bed and 0.024 does not, so the bed rate
            // lies between them.
            foreach (var (roll, infected) in new[] { (0.02f, true), (0.024f, false) })
            {
                var (bedMap, _) = Ward(0f);
                var resting = InMedicalBed(bedMap, 1, 4);
                TickToRoll(roll, roll + 0.004f);
                Assert.Equal(infected, FeverOf(resting) != null);
            }
        }

        [Fact]
        public void InfectionChanceFollowsTheRoomCleanlinessBands()
        {
            // For each band, a roll just below the chance infects and a roll at the chance does
            // not. For example, at −0.5 a roll in [0.116, 0.12) infects, while one in [0.12,
            // 0.124) does not.
            foreach (var (cleanliness, chance) in new[] { (-1.5f, 0.20f), (-0.5f, 0.12f), (0.5f, 0.03f), (0.9f, 0.01f) })
                foreach (var infected in new[] { true, false })
                {
                    var (map, _) = Ward(cleanliness);
                    var medic = Medic(map, 2, 1);
                    TickToRoll(infected ? chance - 0.004f : chance, infected ? chance : chance + 0.004f);
                    Assert.Equal(infected, FeverOf(medic) != null);
                }
        }

        [Fact]
        public void InfectionRollsOnMultiplesOf600AtMostOncePer1200OnTheNearestMedic()
        {
            var (map, _) = Ward(0f);
            // The medics stand 1, 2 and 3 cells from the patient at (1,1).
            var medics = new[] { Medic(map, 2, 1), Medic(map, 3, 1), Medic(map, 4, 1) };
            int sure = SeedFor(0f, 0.01f);
            var infectedAt = new List<int>();
            // Every tick is seeded to a sure roll, and a tick is recorded when the count of
            // infected medics outgrows the list.
            while (infectedAt.Count < 2 && Find.TickManager.TicksGame < 100000)
            {
                Rand.Seed = sure;
                Ticks(1);
                if (medics.Count(m => FeverOf(m) != null) > infectedAt.Count)
                    infectedAt.Add(Find.TickManager.TicksGame);
            }
            // The first infection lands on a multiple of 600 and the second exactly 1200 ticks
            // later. Only the two nearest medics catch it.
            Assert.Equal(0, infectedAt[0] % 600);
            Assert.Equal(1200, infectedAt[1] - infectedAt[0]);
            Assert.Equal(new[] { true, true, false }, medics.Select(m => FeverOf(m) != null));
        }

        [Fact]
        public void NoInfectionForNonMedicsOrMedicsOutOfSightOrRange()
        {
            var (map, patient) = Ward(-1.5f);
            // A level-0 pawn, one outside the room at (−2,1), and one five cells away. Even at the
            // dirtiest band with a roll below 0.01, none is infected and no message appears.
            var others = new[] { Medic(map, 2, 1, level: 0), Medic(map, -2, 1), Medic(map, 6, 1) };
            TickToRoll(0f, 0.01f);
            Assert.All(others, m => Assert.Null(FeverOf(m)));
            Assert.Empty(Messages.received);
        }

        [Fact]
        public void SaveAndLoadBringBackTheSpreadState()
        {
            var (map, patient) = Ward(0f);
            // This advances to the roll on tick 600. The following tick at 0.85 fires the
            // stage-four flag, so lastKnownTendTick is expected at TicksGame − 1.
            TickToRoll(0.5f, 1f);
            FeverOf(patient).Severity = 0.85f;
            Ticks(1);
            string first = Path.GetTempFileName(), second = Path.GetTempFileName();
            var before = FeverOf(patient);
            Scribe.SaveToFile(first, patient.health.ExposeData);
            // Loading builds a new hediff object. Saving it again must give identical text, so
            // each saved field survives the round trip.
            Scribe.LoadFromFile(first, patient.health.ExposeData);
            Assert.NotSame(before, FeverOf(patient));
            Scribe.SaveToFile(second, patient.health.ExposeData);
            string saved = File.ReadAllText(first);
            Assert.Equal(saved, File.ReadAllText(second));
            foreach (var value in new[] { "originPartDefName>Finger<", "originIsLeft>True<", "<ticksUntilNextSpread>", "<ticksUntilNextFilth>", $"lastKnownTendTick>{Find.TickManager.TicksGame - 1}<", "stage4AlertFired>True<" })
                Assert.Contains(value, saved);
        }

        [Fact]
        public void StatusIconIsTheModsTextureOrTheBaseIconWhereItIsMissing()
        {
            var fever = Infect(NewPawn(), "left thumb", 0.1f);
            // With no running mods the icon texture is null. Restoring the list in finally lets
            // the second assertion load the mod's PNG.
            var mods = LoadedModManager.RunningMods.ToList();
            LoadedModManager.RunningMods.Clear();
            try { Assert.Null(fever.StateIcon.Texture); }
            finally { LoadedModManager.RunningMods.AddRange(mods); }
            Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "Textures", "UI", "Icons", "NecroticFever.png")), fever.StateIcon.Texture.bytes);
        }
    }
}
