/*
 * Gives a pawn in an enclosed room a witness thought whose stage follows the most advanced disease
 * stage among other living pawns in that room; no one afflicted means no thought.
 */
using System;
using RimWorld;
using Verse;

namespace NecroticFever
{
    public class ThoughtWorker_NecroticFeverWitness : ThoughtWorker
    {
        private const string HediffDefName = "NecroticFever";

        protected override ThoughtState CurrentStateInternal(Pawn pawn)
        {
            if (pawn.Dead || !pawn.Spawned)
                return ThoughtState.Inactive;

            // Skip outdoors or shared spaces.
            var room = pawn.GetRoom(RegionType.Set_All);
            if (room == null || room.IsHuge)
                return ThoughtState.Inactive;

            var def = DefDatabase<HediffDef>.GetNamedSilentFail(HediffDefName);
            if (def == null)
                return ThoughtState.Inactive;

            // Find the highest stage among other afflicted pawns in the same room.
            int maxStage = -1;
            foreach (var other in room.Map.mapPawns.AllPawnsSpawned)
            {
                if (other == pawn || other.Dead || !other.Spawned) continue;
                // Each other pawn's room is compared by reference, so pawns on the other side of a
                // wall do not count.
                if (other.GetRoom(RegionType.Set_All) != room) continue;

                var hediff = other.health.hediffSet.GetFirstHediffOfDef(def);
                if (hediff == null) continue;

                // Example: roommates at stages 1 and 4 give 4, which is clamped to thought stage
                // 3.
                int stage = hediff.CurStageIndex;
                if (stage > maxStage) maxStage = stage;
            }

            if (maxStage < 0)
                return ThoughtState.Inactive;

            // Disease stage maps directly to thought stage,
            // clamped to the thought's max stage (3)
            return ThoughtState.ActiveAtStage(Math.Min(maxStage, 3));
        }
    }
}
