// Does the game's part with the stand-in in stubs/: loads the mod folder, makes a ward with a patient,
// a medic and a pawn in a medical bed, ticks, tends, asks for the witness thought,
// and offers and performs the surgery. Run from the repo root.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

LoadedModManager.LoadMods("stubs/Core", ".");
var human = DefDatabase<ThingDef>.GetNamed("Human");
var disease = DefDatabase<HediffDef>.GetNamed("NecroticFever");

var map = new Map();
Find.Maps.Add(map);
var ward = new Room(map, new IntVec3(0, 0), new IntVec3(6, 6));
ward.stats[RoomStatDefOf.Cleanliness] = 0f;

Pawn Spawn(string name, IntVec3 cell)
{
    var pawn = new Pawn { def = human, name = name };
    map.Spawn(pawn, cell);
    return pawn;
}

var patient = Spawn("Ada", new IntVec3(1, 1));
var medic = Spawn("Bo", new IntVec3(2, 1));
medic.IsColonist = true;
medic.skills.GetSkill(SkillDefOf.Medicine).Level = 8;
var resting = Spawn("Cy", new IntVec3(1, 3));
resting.bed = new Building_Bed { def = DefDatabase<ThingDef>.GetNamed("Bed"), Medical = true };

var finger = human.race.body.AllParts.First(p => p.customLabel == "left thumb");
var fever = HediffMaker.MakeHediff(disease, patient, finger);
patient.health.AddHediff(fever, finger);
fever.Tended(1f);
for (int i = 0; i < 60000; i++)
    Find.TickManager.DoSingleTick();
Console.WriteLine($"After a day: {disease.label} at {fever.Severity:0.000}, stage {fever.CurStageIndex}, tended {fever.IsTended()}");

var thought = DefDatabase<ThoughtDef>.GetNamed("NecroticFeverWitness").Worker.CurrentState(resting);
Console.WriteLine($"{resting.LabelShort}'s witness thought: active {thought.Active}, stage {thought.StageIndex}");

foreach (var recipe in new[] { "NecroticFever_Surgery_Early", "NecroticFever_Surgery_Mid" }.Select(DefDatabase<RecipeDef>.GetNamed))
{
    var parts = recipe.Worker.GetPartsToApplyOn(patient, recipe).ToList();
    Console.WriteLine($"{recipe.label}: offered on [{string.Join(", ", parts.Select(p => p.Label))}]");
    foreach (var part in parts)
        recipe.Worker.ApplyOnPawn(patient, part, medic, new List<Thing> { new Thing { def = DefDatabase<ThingDef>.GetNamed("MedicineIndustrial") } }, null);
}
