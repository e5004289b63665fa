/*
 * Loads the mod folder through World's static constructor. It checks that each def's class comes
 * from the single assembly named NecroticFever, that the stage-four translation keys insert their
 * argument, and that the icon texture resolves.
 */
using System;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;
using static NecroticFever.Tests.World;

namespace NecroticFever.Tests
{
    public class LoadTests
    {
        [Fact]
        public void ModFolderLoadsWithEachDefClassFromTheMod()
        {
            // The two recipe defs share one worker class, so that name appears twice below.
            var classes = new[]
            {
                Fever.hediffClass,
                Fever.comps.Last().compClass,
                Def<RecipeDef>("NecroticFever_Surgery_Early").Worker.GetType(),
                Def<RecipeDef>("NecroticFever_Surgery_Mid").Worker.GetType(),
                Def<ThoughtDef>("NecroticFeverWitness").Worker.GetType(),
            };
            Assert.Equal(
                new[] { "Hediff_NecroticFever", "HediffComp_NecroticSpread", "Recipe_NecroticFeverSurgery", "Recipe_NecroticFeverSurgery", "ThoughtWorker_NecroticFeverWitness" },
                classes.Select(t => t.Name));
            Assert.All(classes, t => Assert.Equal("NecroticFever", t.Assembly.GetName().Name));
            // The mod assembly must be loaded only once.
            Assert.Single(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "NecroticFever");
            Assert.Contains("Bo", "NecroticFever_Stage4_Label".Translate("Bo"));
            Assert.Contains("Bo", "NecroticFever_Stage4_Text".Translate("Bo"));
            Assert.NotNull(ContentFinder<Texture2D>.Get("UI/Icons/NecroticFever"));
        }
    }
}
